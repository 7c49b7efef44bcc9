/*
 * Declares an empty component with no behaviour, usable only as a marker.
 */
using UnityEngine;

public sealed class VrtNoLightProxy : MonoBehaviour { }
