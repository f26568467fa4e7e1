/*
 * Declares an empty Unity component that has no members.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UObj = UnityEngine.Object;

namespace BelviFen.PS5
{
    public class PSNOnScreenLog : MonoBehaviour
    {
    }
}
