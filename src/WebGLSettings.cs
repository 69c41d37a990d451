/*
 * Declares a component whose Start method does nothing at all.
 */
using UnityEngine;

public class WebGLSettings : MonoBehaviour
{
    void Start()
    {
    }
}
