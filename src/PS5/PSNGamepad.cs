/*
 * Declares an empty Unity component that has no behaviour of its own.
 */
using UnityEngine;

namespace BelviFen.PS5
{
    public class PSNGamepad : MonoBehaviour { }
}
