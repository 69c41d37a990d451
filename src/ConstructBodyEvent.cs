/*
 * A serializable UnityEvent that passes a ConstructBody to its listeners.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class ConstructBodyEvent : UnityEvent<ConstructBody>
{
}
