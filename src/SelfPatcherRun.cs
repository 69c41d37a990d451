/// <summary>
/// Tells whether this process is the self-patcher that SelfPatching starts to replace the game's files.
/// </summary>
public static class SelfPatcherRun {
    public static bool IsSelfPatcher() {
        return SystemFunctions.GetExeNameWithoutPath() == "SelfPatcher";
    }
}
