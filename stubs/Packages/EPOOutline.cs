// Stand-in for the EPO Outline asset (namespace EPOOutline): the Outlinable component, whose enabled state turns
// the outline of its object on and off. Nothing is drawn.
using UnityEngine;

namespace EPOOutline
{
    public class Outlinable : MonoBehaviour
    {
    }
}
