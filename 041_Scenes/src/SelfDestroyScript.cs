/*
 * Removes its own GameObject three seconds after it starts.
 */
using UnityEngine;

public class SelfDestroyScript : MonoBehaviour
{
    void Start()
    {
        Destroy(gameObject, 3f);
    }
}
