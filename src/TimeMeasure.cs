using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Start/End pairs (they may nest) that log how long the work between them took.
/// </summary>
public static class TimeMeasure {
    static readonly Stack<Stopwatch> running = new Stack<Stopwatch>();

    public static void Start() {
        running.Push(Stopwatch.StartNew());
    }

    public static void End(string label) {
        double ms = running.Count > 0 ? running.Pop().Elapsed.TotalMilliseconds : 0;
        UnityEngine.Debug.Log(label.TrimEnd() + " " + ms.ToString("0.0") + " ms");
    }
}
