// Stand-in for TextMesh Pro's TMPro text components so the library runs outside Unity; not TextMesh
// Pro. Written from the call sites in src/Replay/UI/CommandReplayUI.cs (see GAPS.md A.6). The
// components only keep the text set on them.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
