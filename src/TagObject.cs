/*
 * Unity component attaching one arbitrary object reference to a GameObject.
 */
using UnityEngine;
using TMPro;

public class TagObject : MonoBehaviour {
    /// <summary>
    /// Typed as object, so readers must cast it back.
    /// </summary>
    public object tagObject;
}
