/*
 * Runs a self-update check when asked. StartPatcher builds a version-info address from the game,
 * build type and OS, makes sure a local version file exists, then creates a patcher and starts an
 * update check. A coroutine waits for that check to finish, then either shows the update panel or
 * sets allDone. The panel's buttons either run the patch through a patcher UI prefab (falling back
 * to a manual download page) or dismiss the panel. Callers can poll allDone: while the panel is
 * showing, only Dismiss sets it.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.IO;
using sptv = SimplePatchToolCore.VersionCode;
using System;

namespace SimplePatchToolUnity
{
    [HelpURL("https://github.com/yasirkula/UnitySimplePatchTool")]
    public class SelfPatching : MonoBehaviour
    {
        [Config]
        public static bool UseBuiltInPatching = true;

        #region Variables
        [Header("Patcher Parameters")]
		[SerializeField]
		private string versionInfoURL;
		[SerializeField]
		[Tooltip("While checking for updates:\ntrue: only version number is checked (faster)\nfalse: hashes and sizes of the files are checked (verifies file integrity)")]
		private bool checkVersionOnly = true;

		[Header("XML Verifier Keys (Optional)")]
		[SerializeField, TextArea, Tooltip("Public RSA key that will be used to verify downloaded VersionInfo'es")]
		private string versionInfoRSA;
		[SerializeField, TextArea, Tooltip("Public RSA key that will be used to verify downloaded PatchInfo'es")]
		private string patchInfoRSA;

		[Header("Other Variables")]
		[SerializeField]
		private PatcherUI patcherUiPrefab;
		[SerializeField, Tooltip("Name of the self patcher executable")]
		private string selfPatcherExecutable = "SelfPatcher.exe";

		[Header("Internal Variables")]
		[SerializeField]
		private GameObject updatePanel;
		[SerializeField]
		private Button updateButton;
		[SerializeField]
		private Button dismissButton;
		[SerializeField]
		private Text updateText;

		private SimplePatchToolCore.SimplePatchTool patcher;
		[NonSerialized]
		public bool allDone = false;
		private static bool executed = false;
		private Update update;
		#endregion

		#region Unity Functions
		void Awake()
		{
			// Looked up once here; StartPatcher reads its updateWebsite, so an Update object must
			// exist in the scene before StartPatcher runs.
			update = FindObjectOfType<Update>();
		}

		private void Start()
		{
			// Hidden at start; only the coroutine shows it, and only after an update is found.
			updatePanel.SetActive(false);
		}
		#endregion

		#region Initialize
		public void StartPatcher()
		{
			if(!UseBuiltInPatching)
			{
				Global.Use_Patcher = false;
			}

            if (Global.Use_Patcher)
            {
                // A check still in flight is left alone rather than replaced.
                if (patcher != null && patcher.IsRunning)
                {
                    Debug.LogWarning("Patcher not done yet. Won't create new.");
                    return;
                }

                allDone = false;

                // For a test build, the address is the update site followed by
                // /game/test/system/VersionInfo.info, with the game and system names lower-cased.
                versionInfoURL = update.updateWebsite + "/" + SystemFunctions.GetGameName().ToLower() + "/" + BuildType() + "/" + Security.GetSystemName().ToLower() + "/VersionInfo.info";
                Global.DebugLog("Starting patcher " + versionInfoURL);

                // Seeds the local version file with the running build's version when none exists,
                // so the check has a local version to compare against.
                if (!File.Exists(Helper.GetFilenameInDataPath(SystemFunctions.GetGameName().ToLower() + "_vers.sptv")))
                {
                    Debug.Log("Creating version file " + SystemFunctions.GetVersion());
                    SimplePatchToolCore.PatchUtils.SetVersion(Helper.GetDataPath(), SystemFunctions.GetGameName().ToLower(),
                        new SimplePatchToolCore.VersionCode(SystemFunctions.GetVersion()));
                }

                executed = true;
                selfPatcherExecutable = Helper.GetFilenameInBasePath(selfPatcherExecutable);
                InitializePatcher();

                // Removing the handlers before adding them keeps repeated StartPatcher calls from
                // stacking duplicate click handlers.
                updateButton.onClick.RemoveListener(UpdateButtonClicked);
                dismissButton.onClick.RemoveListener(DismissButtonClicked);
                updateButton.onClick.AddListener(UpdateButtonClicked);
                dismissButton.onClick.AddListener(DismissButtonClicked);
            }
            else
            {
                allDone = true;
            }
        }

		void InitializePatcher()
		{
			// The patch root is the folder that holds the running executable.
			patcher = SPTUtils.CreatePatcher(Path.GetDirectoryName(SimplePatchToolCore.PatchUtils.GetCurrentExecutablePath()), versionInfoURL);

			if(!string.IsNullOrEmpty(versionInfoRSA))
			{
				patcher.UseVersionInfoVerifier(new SimplePatchToolCore.XMLVerifier(VerifyVersionInfo));
			}

			if(!string.IsNullOrEmpty(patchInfoRSA))
			{
				patcher.UsePatchInfoVerifier(new SimplePatchToolCore.XMLVerifier(VerifyPatchInfo));
			}

			// Allows all three patch kinds.
			patcher.UseIncrementalPatch(true);
			patcher.UseInstallerPatch(true);
			patcher.UseRepairPatch(true);

			// An exception from CheckForUpdates is logged as a warning. No coroutine starts,
			// so allDone is set here.
			try
			{
				// When the check does not start, only an error is logged and allDone keeps its
				// value.
				if(patcher.CheckForUpdates(checkVersionOnly))
				{
					StartCoroutine(CheckForUpdatesCoroutine());
				}
				else
				{
					Debug.LogError("Patcher: Something went wrong");
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("Couldn't auto-update " + e.Message);
				allDone = true;
			}
		}

        /// <summary>
        /// The ref signature matches XMLVerifier; the xml is passed on unchanged together with the
        /// configured key.
        /// </summary>
        bool VerifyVersionInfo(ref string xml)
        {
            return SimplePatchToolSecurity.XMLSigner.VerifyXMLContents(xml, versionInfoRSA);
        }

        bool VerifyPatchInfo(ref string xml)
        {
            return SimplePatchToolSecurity.XMLSigner.VerifyXMLContents(xml, patchInfoRSA);
        }
        #endregion

        #region Events
        IEnumerator CheckForUpdatesCoroutine()
		{
			// Polls once per frame until the background check ends.
			while(patcher.IsRunning)
			{
				yield return null;
			}

			// Success here means a newer version was found; the panel then waits for a button, and
			// allDone stays false.
			if (patcher.Result == SimplePatchToolCore.PatchResult.Success)
			{
                updateText.text = "New Update Available: " + patcher.NewVersion;
                Debug.Log(updateText.text);
                updatePanel.SetActive(true);
			}
			else if (patcher.Result == SimplePatchToolCore.PatchResult.AlreadyUpToDate)
			{
                Global.DebugLog("Patcher: Up to date");
                allDone = true;
            }
			else
			{
                // Any other result is logged along with the address that was used, and the flow
                // ends.
                Debug.LogWarning("PATCHER ERROR: " + patcher.FailDetails + "\nURL: " + versionInfoURL);

				allDone = true;
			}
		}

		void UpdateButtonClicked()
		{
			bool isHandledInternally = false;

            // On a dedicated server, the register component is deregistered and disabled before
            // patching, whether or not the patch then runs.
            if(Net.IsDedicated)
            {
                DedicatedServerRegister r = FindObjectOfType<DedicatedServerRegister>();

                if(r)
                {
                    if(r.IsRegistered())
                    {
                        r.Deregister();
                    }

                    r.enabled = false;
                }
            }

            // The patch runs only when the last finished operation was a successful update check;
            // otherwise, or if Run returns false, the manual download page opens instead.
            if (patcher != null && !patcher.IsRunning && patcher.Operation == SimplePatchToolCore.PatchOperation.CheckingForUpdates && patcher.Result == SimplePatchToolCore.PatchResult.Success)
			{
				if(patcher.Run(true))
				{
					// The new UI receives the running patcher and the resolved executable path.
					Instantiate(patcherUiPrefab).Initialize(patcher, selfPatcherExecutable);
					isHandledInternally = true;
				}
				else
				{
					Debug.LogError("Patcher: Something went wrong");
				}
			}

			if(!isHandledInternally)
			{
                DownloadManually();
			}

			// The panel hides in every case, but allDone is not set here.
			updatePanel.SetActive(false);
		}

		void DismissButtonClicked()
		{
			updatePanel.SetActive(false);
			allDone = true;
		}

        [Beebyte.Obfuscator.SkipRenameAttribute]
        public void DownloadManually()
        {
            // The link is built from the lower-case product name, an OS tag, the build type and an
            // archive extension, so a Windows release build ends in -windows-release.zip. An OS
            // other than these three gets no tag and the .tar.gz extension.
            string url = "https://downloads.example/" + Application.productName.ToLower();

            if (Security.GetSystem() == Security.OS.Windows)
            {
                url += "-windows-";
            }
            else if (Security.GetSystem() == Security.OS.Linux)
            {
                url += "-linux-";
            }
            else if (Security.GetSystem() == Security.OS.Mac)
            {
                url += "-osx-";
            }

            url += BuildType();

            if (Security.GetSystem() == Security.OS.Windows)
            {
                url += ".zip";
            }
            else
            {
                url += ".tar.gz";
            }

            Helper.OpenURL(url);
        }

        public string BuildType()
        {
            // Test wins over Demo, and neither gives release; the same word appears in both the
            // version-info path and the download name.
            return Global.Test ? "test" : Global.Demo ? "demo" : "release";
        }
        #endregion
    }
}
