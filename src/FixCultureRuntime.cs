/*
 * Before the first scene loads, sets the current thread's culture to en-GB, which governs
 * culture-sensitive number and date formatting.
 */
using System.Threading;
using UnityEngine;

public static class FixCultureRuntime
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void FixCulture()
    {
        // Change the Culture to en-GB
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
    }
}
