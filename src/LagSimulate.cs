/*
 * Config-driven settings for simulating a bad network, plus helpers that turn them into a
 * randomized delay in seconds and a per-packet drop decision. Simulation counts as active only
 * while net debugging is on and at least one setting is above zero.
 */
using UnityEngine;

[Beebyte.Obfuscator.SkipRenameAttribute]
public static class LagSimulate {
    [Config]
    public static int Ping;
    [Config]
    public static int PingFluctuatePercent;
    [Config]
    public static float DropPercent;
    [Config]
    public static float TamperPercent;

    public static bool IsSimulating() {
        return Global.NetDebug && (Ping > 0 || DropPercent > 0 || TamperPercent > 0 || PingFluctuatePercent > 0);
    }
    /// <summary>
    /// Ping is in milliseconds and the fluctuation is a percent of it. With Ping 200 and
    /// PingFluctuatePercent 25, ping is 0.2 and fluctuate 0.25, so a draw of -0.25 gives 0.15 s and
    /// a draw of 0.25 gives 0.25 s. Mathf.Max keeps the result from going negative.
    /// </summary>
    public static float GetRandomPing() {
        float ping = Ping / 1000f;
        float fluctuate = PingFluctuatePercent / 100f;
        return Mathf.Max(0, ping + Maths.RandomRange(-fluctuate, fluctuate) * ping);
    }
    /// <summary>
    /// DropPercent is a percent, so 5 becomes 0.05, and the call returns true when the draw falls
    /// below that.
    /// </summary>
    public static bool Drop() {
        return Maths.RandomRange(0, 1.0f) < DropPercent / 100f;
    }
}
