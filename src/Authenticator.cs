/*
 * Wraps PlayFab client login, registration, account recovery, display-name updates and
 * cloud-script calls behind one MonoBehaviour, logging through a "[PlayFab]" prefix. Each instance
 * entry point (Authenticate, ExternalAuthenticate, CreateAccount, SendRecoveryEmail) first stores
 * the caller's callbacks in shared fields and then issues an asynchronous PlayFab request. The
 * result handlers read those fields when the response arrives, so a newer call replaces the
 * callbacks an earlier unfinished request will use. Static helpers check login state through
 * PlayFabClientAPI and only log their failures. A successful login stores the LoginResult and runs
 * the per-call callback before the OnAuthenticated event.
 */
using System;
using System.Text;

using JetBrains.Annotations;

using PlayFab;
using PlayFab.ClientModels;

using UnityEngine;
using UnityEngine.Events;

public class Authenticator : MonoBehaviour
{
    /// <summary>
    /// When true, Authenticate treats a null or empty email as a guest login keyed on a
    /// device-derived custom ID.
    /// </summary>
    public bool allowGuests = true;
    /// <summary>
    /// Raised after every successful login, following any per-call success callback.
    /// </summary>
    [NonSerialized] public UnityEvent OnAuthenticated = new UnityEvent();
    [NonSerialized] public UnityEvent OnAccountCreated = new UnityEvent();
    public static Authenticator instance;

    /// <summary>
    /// Sent as FunctionParameter by the event-code overload of ExecuteCloudScript, so its two field
    /// names are what the cloud function receives.
    /// </summary>
    private struct ExecuteScriptParameter
    {
        [UsedImplicitly, Beebyte.Obfuscator.SkipRename] public int EvCode;
        [UsedImplicitly, Beebyte.Obfuscator.SkipRename] public object[] Data;
    }

    public static bool IsAuthenticated
    {
        get { return PlayFabClientAPI.IsClientLoggedIn(); }
    }

    /// <summary>
    /// Combines the static guest flag with PlayFab's own login state, so it stays false until some
    /// login has completed.
    /// </summary>
    public static bool IsAuthenticatedAsGuest
    {
        get { return loggedInAsGuest && PlayFabClientAPI.IsClientLoggedIn(); }
    }

    private void Awake()
    {
        // Publishes this object as the static instance only when it is the sole Authenticator in
        // the scene; with two or more present, instance is left unchanged.
        if (FindObjectsOfType<Authenticator>().Length == 1) instance = this;

        // In a dedicated editor instance with localhost client validation, logs in at once; no
        // per-call callbacks are stored yet, so success only records the result and raises
        // OnAuthenticated.
        if (Net.IsDedicatedInEditor && NewConnection.ValidateLocalhostClients)
        {
            PlayFabClientAPI.LoginWithCustomID(
                new LoginWithCustomIDRequest()
                {
                    CreateAccount = true, CustomId = GetUniqueIdentifier(), TitleId = PlayFabSettings.TitleId
                }, OnPlayFabSuccess, OnPlayFabError);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static string playFabId;

    public void Authenticate(string email, string password, Action OnSuccess, Action<string> OnFailure,
        Action<string> OnLog)
    {
        this.OnSuccess = OnSuccess;
        this.OnFailure = OnFailure;
        this.OnLog = OnLog;
        // A missing email selects the guest path only while allowGuests is true; otherwise it goes
        // to the email login unchanged.
        if (allowGuests && string.IsNullOrEmpty(email))
        {
            LogMessage("PlayFab authenticating as guest: " + GetUniqueIdentifier() + "." +
                       PlayFabSettings.DeviceUniqueIdentifier);
            // The guest flag is set before the request completes and is not reset if the login
            // fails.
            loggedInAsGuest = true;
            PlayFabClientAPI.LoginWithCustomID(
                new LoginWithCustomIDRequest()
                {
                    CreateAccount = true, CustomId = GetUniqueIdentifier(), TitleId = PlayFabSettings.TitleId
                }, OnPlayFabSuccess, OnPlayFabError);
        }
        else
        {
            LogMessage("PlayFab authenticating using email: " + email);
            loggedInAsGuest = false;
            PlayFabClientAPI.LoginWithEmailAddress(
                new LoginWithEmailAddressRequest() { Email = email, Password = password, TitleId = PlayFabSettings.TitleId },
                OnPlayFabSuccess, OnPlayFabError);
        }
    }

    /// <summary>
    /// Stores the callbacks before running authFunc, so a login call inside it that reports to
    /// OnPlayFabSuccess or OnPlayFabError reaches this caller; the guest flag is left untouched.
    /// </summary>
    public void ExternalAuthenticate(Action OnSuccess, Action<string> OnFailure,
        Action<string> OnLog, Action authFunc)
    {
        this.OnSuccess = OnSuccess;
        this.OnFailure = OnFailure;
        this.OnLog = OnLog;
        authFunc.Invoke();
    }

    [NonSerialized] public LoginResult login;
    private static bool loggedInAsGuest;
    /// <summary>
    /// Shared by every request: each public entry point overwrites them, and the handlers use
    /// whatever is stored when the response arrives.
    /// </summary>
    private Action OnSuccess;
    private Action<string> OnFailure;
    private Action<string> OnLog;

    public void OnPlayFabSuccess(LoginResult result)
    {
        LogMessage("Logged in ID " + result.PlayFabId);
        this.login = result;
        if (this.OnSuccess != null)
            OnSuccess.Invoke();
        if (this.OnAuthenticated != null)
            OnAuthenticated.Invoke();
    }

    public void CreateAccount(string email, string password, Action OnSuccess, Action<string> OnFailure)
    {
        LogMessage("PlayFab creating account for " + email + "...");
        this.OnSuccess = OnSuccess;
        this.OnFailure = OnFailure;
        PlayFabClientAPI.RegisterPlayFabUser(
            new RegisterPlayFabUserRequest()
            {
                Email = email, Password = password, RequireBothUsernameAndEmail = false,
                TitleId = PlayFabSettings.TitleId
            }, AccountCreated, OnPlayFabError);
    }

    /// <summary>
    /// Runs the success callback stored by CreateAccount, then OnAccountCreated; registration alone
    /// does not run OnPlayFabSuccess or raise OnAuthenticated.
    /// </summary>
    private void AccountCreated(RegisterPlayFabUserResult result)
    {
        LogMessage("PlayFab succesfully created an account " + result.Username);
        OnSuccess();
        OnAccountCreated.Invoke();
    }

    public void SendRecoveryEmail(string email, Action OnSuccess, Action<string> OnFailure)
    {
        LogMessage("Sending recovery email for " + email);
        this.OnSuccess = OnSuccess;
        this.OnFailure = OnFailure;
        PlayFabClientAPI.SendAccountRecoveryEmail(
            new SendAccountRecoveryEmailRequest() { Email = email, TitleId = PlayFabSettings.TitleId }, RecoveryEmailSent,
            OnPlayFabError);
    }

    private void RecoveryEmailSent(SendAccountRecoveryEmailResult result)
    {
        LogMessage("Recovery email sent");
        OnSuccess();
    }

    public static void ChangeDisplayName(string name)
    {
        // Ignored for empty names, when nobody is logged in, and during guest sessions.
        if (string.IsNullOrEmpty(name) || !IsAuthenticated || IsAuthenticatedAsGuest) return;

        // Names of one or two characters get the result of Maths.Random(10) appended before being
        // sent.
        if (name.Length < 3)
        {
            name += Maths.Random(10);
        }

        PlayFabClientAPI.UpdateUserTitleDisplayName(
            new UpdateUserTitleDisplayNameRequest() { DisplayName = name }, null, OnStaticPlayFabError);
    }

    /// <summary>
    /// Without a result handler the response goes to OnCloudScriptResult, which only logs it;
    /// without a login the request is dropped with a warning.
    /// </summary>
    public static void ExecuteCloudScript(string functionName, object data, Action<ExecuteCloudScriptResult> cloudScriptResult = null)
    {
        if (!IsAuthenticated)
        {
            Debug.LogWarning("Can't execute cloud script without logging in");
            return;
        }

        PlayFabClientAPI.ExecuteCloudScript(
            new ExecuteCloudScriptRequest() { FunctionName = functionName, FunctionParameter = data, GeneratePlayStreamEvent = true },
            cloudScriptResult != null ? cloudScriptResult: OnCloudScriptResult, OnStaticPlayFabError);
    }

    public static void ExecuteCloudScript(string functionName, int eventCode, object[] data)
    {
        if (!IsAuthenticated)
        {
            Debug.LogWarning("Can't execute cloud script without logging in");
            return;
        }

        // Wraps the event code and data in ExecuteScriptParameter, so the cloud function receives
        // an object with EvCode and Data members.
        PlayFabClientAPI.ExecuteCloudScript(
            new ExecuteCloudScriptRequest()
            {
                FunctionName = functionName, FunctionParameter = new ExecuteScriptParameter() { EvCode = eventCode, Data = data },
                GeneratePlayStreamEvent = true
            }, OnCloudScriptResult, OnStaticPlayFabError);
    }

    public static void OnCloudScriptResult(ExecuteCloudScriptResult result)
    {
        if (result == null)
        {
            Debug.LogError("OnCloudScriptResult null");
            return;
        }


        // A script error is logged as its name, message and stack trace, and the script's own log
        // entries are still printed afterwards.
        if (result.Error != null)
        {
            LogMessage(result.Error.Error);

            LogMessage(result.Error.Message);
            LogError(result.Error.StackTrace);
        }

        foreach (var log in result.Logs)
        {
            // Entries whose Level is exactly "Error" go to the error log; any attached Data is
            // appended on a new line.
            if (log.Level == "Error") LogError(log.Message + (log.Data != null ? "\n" + log.Data : ""));
            else { LogMessage(log.Message + (log.Data != null ? "\n" + log.Data : "")); }
        }
    }

    /// <summary>
    /// Serves the login, registration and recovery requests: logs PlayFab's full report, then
    /// passes the caller a shorter message.
    /// </summary>
    public void OnPlayFabError(PlayFabError obj)
    {
        LogError(obj.GenerateErrorReport());
        if (OnFailure != null)
            OnFailure(GenerateFriendlyErrorReport(obj));
    }

    public static void LogMessage(string message)
    {
        Debug.Log("[PlayFab] " + message);
    }

    public static void LogError(string message)
    {
        Debug.LogError("[PlayFab] " + message);
    }

    public static void OnStaticPlayFabError(PlayFabError obj)
    {
        LogError(obj.GenerateErrorReport());
    }

    /// <summary>
    /// ThreadStatic gives each thread its own builder, so reuse between calls does not mix text
    /// from different threads.
    /// </summary>
    [ThreadStatic]
    private static StringBuilder _tempSb;

    public static string GenerateFriendlyErrorReport(PlayFabError obj)
    {
        if (_tempSb == null) _tempSb = new StringBuilder();
        _tempSb.Length = 0;

        _tempSb.Append(obj.ErrorMessage);
        // Example: ErrorMessage "Invalid input" with details {Email: ["bad format"]} yields
        // "Invalid input\nbad format".
        if (obj.ErrorDetails != null)
        {
            foreach (var kvp in obj.ErrorDetails)
                foreach (var eachMsg in kvp.Value)
                    _tempSb.Append("\n").Append(eachMsg);
        }

        return _tempSb.ToString();
    }

    public static string GetUniqueIdentifier()
    {
        // Device identifiers of 11 or more characters are reused as-is; a shorter or empty one is
        // replaced by a new GUID on every call, so two calls then return different values.
        if (!string.IsNullOrEmpty(PlayFabSettings.DeviceUniqueIdentifier) && PlayFabSettings.DeviceUniqueIdentifier.Length > 10) return PlayFabSettings.DeviceUniqueIdentifier;

        return Guid.NewGuid().ToString();
    }
}
