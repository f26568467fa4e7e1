/*
 * Runs a Unity panel for loading a replay and stepping through it. Start looks up the load and
 * replay handlers on one GameObject, wires the buttons and shows the load group. The load button
 * passes the typed path on, swaps to the playback group and starts a coroutine that waits for the
 * replay manager to be ready. Update then works as a state machine: Ready shows the frame count
 * and enables stepping, while Advancing moves toward a typed target one chunk per rendered frame
 * until it is reached or cancelled. Snapshots are written as timestamped files under the
 * application data path.
 */
using System.Collections;
using System.IO;
using BelviFen.Replay;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BelviFen.Replay.UI {

public class CommandReplayUI : MonoBehaviour {

    public GameObject       replayHandlerGameObject;
    public CanvasGroup      loadReplayGroup;
    public TMP_InputField   pathInputField;
    public Button           loadButton;
    public CanvasGroup      playbackGroup;
    public Button           nextFrameButton;
    public Button           goToFrameButton;
    public TMP_InputField   frameInputField;
    public Button           cancelAdvanceButton;
    public Button           saveSnapshotButton;
    public Toggle           enableChecksumTracingToggle;
    public TMP_Text         enableChecksumTracingText;
    public TextMeshProUGUI  infoDisplay;
    public TextMeshProUGUI  infoDisplay2;
    public EventSystem      eventSystem;
    /// <summary>
    /// When false, Start disables this panel in the editor and destroys the event system.
    /// </summary>
    public bool             enableInEditor;

    private ICommandReplayHandler   _replayHandler;
    private ILoadReplayFromFileHandler _replayLoadHandler;

    enum State {
        None,
        WaitingForReplay,
        Loading,
        Ready,
        Advancing
    }
    
    /// <summary>
    /// Stays None until Start sets WaitingForReplay. Update's checks on this value drive every
    /// display and button change.
    /// </summary>
    private State       _state;
    private int         _targetFrame;
    
    // Use this for initialization
    void Start () {

        // Returns before the handlers are looked up or the buttons are wired. The object also
        // becomes inactive, so Update does not run.
        if (Application.isEditor && !enableInEditor) {
            Destroy(eventSystem.gameObject);
            this.gameObject.SetActive(false);
            return;
        }
        
        _replayHandler     = replayHandlerGameObject.GetComponent<ICommandReplayHandler>();
        _replayLoadHandler = replayHandlerGameObject.GetComponent<ILoadReplayFromFileHandler>();

        _state     = State.WaitingForReplay;
        
        loadReplayGroup.gameObject.SetActive(true);
        playbackGroup.gameObject.SetActive(false);
        
        
        //wire up button press events
        loadButton.onClick.AddListener( StartLoadReplay );
        nextFrameButton.onClick.AddListener( OnNextFramePressed );
        goToFrameButton.onClick.AddListener( OnGoToFramePressed );
        cancelAdvanceButton.onClick.AddListener( OnCancelAdvancePressed );
        saveSnapshotButton.onClick.AddListener( OnSaveSnapshotPressed );


        //setup checksum tracing
        enableChecksumTracingToggle.isOn = false;
        enableChecksumTracingToggle.interactable = false;
        enableChecksumTracingText.text = "chksumtrace predef disabled";

    }

    /// <summary>
    /// Ignored outside WaitingForReplay, so a second press cannot start another load. The event
    /// system is destroyed once the load has been requested.
    /// </summary>
    void StartLoadReplay() {

        if (_state != State.WaitingForReplay) {
            return;
        }
        
        _replayLoadHandler.StartLoadReplay( pathInputField.text );
        
        loadReplayGroup.gameObject.SetActive(false);
        playbackGroup.gameObject.SetActive(true);
        Destroy( eventSystem.gameObject );

        StartCoroutine( AllowPlaybackWhenReplayReady() );
    }
    
    /// <summary>
    /// StartCoroutine runs this up to the first yield at once, so the state is Loading before
    /// StartLoadReplay returns. It then polls each rendered frame until a replay manager exists and
    /// reports ready.
    /// </summary>
    private IEnumerator AllowPlaybackWhenReplayReady() {
        
        _state = State.Loading;
        
        while (_replayHandler.replayManager == null || !_replayHandler.replayManager.isReady) {
            yield return null;
        }
        
        _state = State.Ready;
    }

    private const int FAST_FORWARD_CHUNK_SIZE = 30;
    
    /// <summary>
    /// Advances at most 30 frames per call. From frame 100 toward 175, three calls reach 130, 160
    /// and 175, and the fourth sees the target reached and switches to Ready. A target at or below
    /// the current frame switches to Ready at once.
    /// </summary>
    void AdvanceToTargetFrame() {
        
        //advance in chunks so the UI doesn't freeze
        if (_replayHandler.currentFrame < _targetFrame) {
            int chunkTarget = Mathf.Min( _replayHandler.currentFrame + FAST_FORWARD_CHUNK_SIZE, _targetFrame );
            _replayHandler.replayManager.AdvanceCompleteFrame(chunkTarget);
        }
        else {
            _state = State.Ready;
        }


    }
    
    
    // Update is called once per frame
    void Update () {
        
        if (_state == State.WaitingForReplay) {

            infoDisplay.text = "Enter the path of a replay to load";

        } else if (_state == State.Loading) {

            infoDisplay.text = "Replay is loading...";
            playbackGroup.interactable = false;

        } else if (_state == State.Ready) {

            playbackGroup.interactable = true;
            
            CommandReplayRecord replayRecord = _replayHandler.replayManager.record;
            infoDisplay.text = string.Format("Frame: {0} / {1}", _replayHandler.currentFrame, replayRecord.finalFrame);
            
            nextFrameButton.interactable = true;
            goToFrameButton.interactable = true;
            frameInputField.interactable = true;
            cancelAdvanceButton.interactable = false;

        } else if (_state == State.Advancing) {

            // The text is set before advancing, so it shows the frame reached by the previous
            // chunk.
            CommandReplayRecord replayRecord = _replayHandler.replayManager.record;
            infoDisplay.text = string.Format("Frame: {0} / {1} (Advancing to {2})", _replayHandler.currentFrame, replayRecord.finalFrame, _targetFrame);

            AdvanceToTargetFrame();
            
            nextFrameButton.interactable = false;
            goToFrameButton.interactable = false;
            frameInputField.interactable = false;
            cancelAdvanceButton.interactable = true;
            
        }
        
    }
    
    /// <summary>
    /// Advances exactly one frame synchronously. At the final frame, AdvanceCompleteFrame leaves
    /// the frame unchanged.
    /// </summary>
    void OnNextFramePressed() {
        _replayHandler.replayManager.AdvanceCompleteFrame( _replayHandler.currentFrame + 1 );
    }

    void OnGoToFramePressed() {

        int target;
        // Input that is not an integer is ignored, and the state is left unchanged.
        if (int.TryParse( frameInputField.text, out target)) {
            _targetFrame = target;
            _state = State.Advancing;
        }
        
        
    }

    /// <summary>
    /// Setting the target to the current frame makes the next AdvanceToTargetFrame call switch back
    /// to Ready.
    /// </summary>
    void OnCancelAdvancePressed() {
        _targetFrame = _replayHandler.currentFrame;
    }
    
    void OnSaveSnapshotPressed() {
        
        byte[] snapshotBytes = _replayHandler.replayManager.GetSnapshotAtCurrentFrame();
        
        string replayDirectory = Application.dataPath + NetGlobal.DEFAULT_RECORD_PATH;
        
        if ( !Directory.Exists(replayDirectory) ) {
            Directory.CreateDirectory(replayDirectory);
        }

        // The directory string is joined straight to the file name, so it needs a trailing
        // separator. At frame 250 the name is snapshot-250 followed by the local time to the
        // second, so a second save at the same frame within the same second replaces the first.
        string replayPath = string.Format("{0}snapshot-{1}-{2:yyyy-MM-dd-HH-mm-ss}.replay", replayDirectory, _replayHandler.replayManager.frame, System.DateTime.Now);
        File.WriteAllBytes( replayPath, snapshotBytes );
        
        infoDisplay2.text = "Snapshot successfully saved to " + replayPath;
        
    }

    /// <summary>
    /// Forwards the toggle value to the replay handler's checksum tracing setting.
    /// </summary>
    void OnChecksumTracingValueChanged( bool value ) {
        _replayHandler.SetChecksumTracingOn(value);
    }
    
}

}
