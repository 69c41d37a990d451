// Stand-in for SimplePatchTool (SimplePatchToolCore, SimplePatchToolSecurity, SimplePatchToolUnity):
// stand-in patcher that downloads nothing and always finds the game up to date; signatures never verify.
using System;
using System.IO;
using UnityEngine;

namespace SimplePatchToolCore {
    public enum PatchResult { Failed, Success, AlreadyUpToDate }
    public enum PatchOperation { None, CheckingForUpdates, Patching }

    public delegate bool XMLVerifier(ref string xml);

    public class VersionCode {
        readonly string version;
        public VersionCode(string version) { this.version = version ?? ""; }
        public override string ToString() { return version; }
    }

    public class SimplePatchTool {
        public bool IsRunning { get; private set; }
        public PatchOperation Operation { get; private set; }
        public PatchResult Result { get; private set; }
        public string FailDetails { get; private set; }
        public VersionCode NewVersion { get; private set; }

        public SimplePatchTool(string rootPath, string versionInfoURL) { }

        /// <summary>
        /// Verifiers and the patch-type options are ignored here, while SimplePatchTool uses them
        /// when checking and patching.
        /// </summary>
        public SimplePatchTool UseVersionInfoVerifier(XMLVerifier verifier) { return this; }
        public SimplePatchTool UsePatchInfoVerifier(XMLVerifier verifier) { return this; }
        public SimplePatchTool UseIncrementalPatch(bool value) { return this; }
        public SimplePatchTool UseInstallerPatch(bool value) { return this; }
        public SimplePatchTool UseRepairPatch(bool value) { return this; }

        // Starts (and here at once finishes) a check: no newer version is ever found.
        public bool CheckForUpdates(bool checkVersionOnly = true) {
            // IsRunning is never set here, so this never refuses; in SimplePatchTool the check
            // runs in the background while IsRunning is true, and Result comes later.
            if (IsRunning) return false;
            Operation = PatchOperation.CheckingForUpdates;
            Result = PatchResult.AlreadyUpToDate;
            FailDetails = null;
            NewVersion = null;
            return true;
        }

        // There is never a patch to apply.
        public bool Run(bool selfPatching) {
            if (IsRunning) return false;
            Operation = PatchOperation.Patching;
            Result = PatchResult.Failed;
            FailDetails = "No patch available";
            return false;
        }
    }

    public static class PatchUtils {
        public static string GetCurrentExecutablePath() {
            return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Game");
        }

        // Writes <directory>/<projectName>_vers.sptv holding the version.
        public static void SetVersion(string directory, string projectName, VersionCode version) {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, projectName + "_vers.sptv"), version.ToString());
        }
    }
}

namespace SimplePatchToolSecurity {
    public static class XMLSigner {
        // No signature check passes here.
        public static bool VerifyXMLContents(string xml, string rsaPublicKey) {
            // Always false, unlike SimplePatchTool, which checks the XML's RSA signature against
            // the key.
            return false;
        }
    }
}

namespace SimplePatchToolUnity {
    public static class SPTUtils {
        public static SimplePatchToolCore.SimplePatchTool CreatePatcher(string rootPath, string versionInfoURL) {
            return new SimplePatchToolCore.SimplePatchTool(rootPath, versionInfoURL);
        }
    }

    public class PatcherUI : MonoBehaviour {
        public SimplePatchToolCore.SimplePatchTool Patcher { get; private set; }

        public void Initialize(SimplePatchToolCore.SimplePatchTool patcher, string selfPatcherExecutable) {
            Patcher = patcher;
        }
    }
}
