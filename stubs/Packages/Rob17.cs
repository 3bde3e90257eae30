// Stand-in for the robot asset's controller (global namespace): Rob17Ctrl opens and closes the robot through its
// closed flag (public here; the asset keeps it a serialized field). No model is animated.
using UnityEngine;

public class Rob17Ctrl : MonoBehaviour
{
    public bool closed;
}
