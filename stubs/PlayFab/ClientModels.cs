// Stand-in for the PlayFab client SDK's request and result models (PlayFab.ClientModels): stand-in, plain holders
// with the properties the game reads and writes.
using System;
using System.Collections.Generic;

namespace PlayFab.ClientModels {
    public enum Region { USCentral, USEast, EUWest, Singapore, Japan, Brazil, Australia }

    public class LoginWithCustomIDRequest {
        public bool? CreateAccount { get; set; }
        public string CustomId { get; set; }
        public string TitleId { get; set; }
    }

    public class LoginWithEmailAddressRequest {
        public string Email { get; set; }
        public string Password { get; set; }
        public string TitleId { get; set; }
    }

    /// <summary>
    /// Holds only the id and ticket; the SDK's LoginResult also carries fields such as NewlyCreated
    /// and LastLoginTime, which do not exist here.
    /// </summary>
    public class LoginResult {
        public string PlayFabId { get; set; }
        public string SessionTicket { get; set; }
    }

    public class RegisterPlayFabUserRequest {
        public string Email { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        public bool? RequireBothUsernameAndEmail { get; set; }
        public string TitleId { get; set; }
    }

    public class RegisterPlayFabUserResult {
        public string PlayFabId { get; set; }
        public string SessionTicket { get; set; }
        public string Username { get; set; }
    }

    public class SendAccountRecoveryEmailRequest {
        public string Email { get; set; }
        public string TitleId { get; set; }
    }

    public class SendAccountRecoveryEmailResult { }

    public class UpdateUserTitleDisplayNameRequest {
        public string DisplayName { get; set; }
    }

    public class UpdateUserTitleDisplayNameResult {
        public string DisplayName { get; set; }
    }

    public class ExecuteCloudScriptRequest {
        public string FunctionName { get; set; }
        public object FunctionParameter { get; set; }
        public bool? GeneratePlayStreamEvent { get; set; }
    }

    public class ExecuteCloudScriptResult {
        public string FunctionName { get; set; }
        public object FunctionResult { get; set; }
        public ScriptExecutionError Error { get; set; }
        /// <summary>
        /// Starts as an empty list here, where the SDK's model leaves Logs null until a response
        /// fills it; no answer in this program adds to it.
        /// </summary>
        public List<LogStatement> Logs { get; set; } = new List<LogStatement>();
    }

    public class ScriptExecutionError {
        public string Error { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }

    public class LogStatement {
        public string Level { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }

    public class CurrentGamesRequest {
        public string BuildVersion { get; set; }
        public string GameMode { get; set; }
        public Region? Region { get; set; }
        public CollectionFilter TagFilter { get; set; }
    }

    public class CollectionFilter {
        public List<Container_Dictionary_String_String> Includes { get; set; }
        public List<Container_Dictionary_String_String> Excludes { get; set; }
    }

    public class Container_Dictionary_String_String {
        public Dictionary<string, string> Data { get; set; }
    }

    public class CurrentGamesResult {
        public List<GameInfo> Games { get; set; }
        public int GameCount { get; set; }
        public int PlayerCount { get; set; }
    }

    public class GameInfo {
        public string BuildVersion { get; set; }
        public string GameMode { get; set; }
        public Region? Region { get; set; }
        public string ServerIPV4Address { get; set; }
        public string ServerIPV6Address { get; set; }
        public int? ServerPort { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public List<string> PlayerUserIds { get; set; }
    }

    public class GetLeaderboardRequest {
        public string StatisticName { get; set; }
        public int? MaxResultsCount { get; set; }
    }

    public class GetLeaderboardResult {
        public List<PlayerLeaderboardEntry> Leaderboard { get; set; }
    }

    public class PlayerLeaderboardEntry {
        public string PlayFabId { get; set; }
        public string DisplayName { get; set; }
        public int StatValue { get; set; }
        public int Position { get; set; }
    }

    public class UpdatePlayerStatisticsRequest {
        public List<StatisticUpdate> Statistics { get; set; }
    }

    public class StatisticUpdate {
        public string StatisticName { get; set; }
        public int Value { get; set; }
    }

    public class UpdatePlayerStatisticsResult { }

    // Named by the game's unused handlers (MainMenuStart.cs:171,176).
    public class StartGameResult { }
    public class UpdateSharedGroupDataResult { }
}
