/*
 * Serializable record that pairs a window, a button label and a click callback for one settings
 * entry.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ExternalSetting
{
    public GameObject window;
    public string buttonText;
    public UnityAction onClick;
}
