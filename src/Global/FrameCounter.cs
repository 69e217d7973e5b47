/*
 * Declares an empty component with no fields or behaviour.
 */
using UnityEngine;

public class FrameCounter : MonoBehaviour
{
    
}
