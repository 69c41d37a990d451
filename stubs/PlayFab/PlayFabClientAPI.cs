// Stand-in for the PlayFab client API and its backend (PlayFab.PlayFabClientAPI): stand-in that answers from the
// service's state (accounts, sessions, display names, statistics, the games list of registered servers with the
// players they validated, and the cloud script functions the game calls), one backend for every program on this
// machine: a JSON file in the system's temp folder, read and written under a lock file. No network. Callbacks come
// on a later frame on the main thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using PlayFab.ClientModels;
using PlayFab.Json;
using UnityEngine;

namespace PlayFab {
    public static class PlayFabClientAPI {
        class Account {
            public string PlayFabId, CustomId, Email, Password, Username, DisplayName;
            public bool Banned;
            public Dictionary<string, int> Statistics = new Dictionary<string, int>();
        }

        // What the service holds. A session lasts a day; a game leaves the list when its server has sent no
        // heartbeat, registration or tags for three of its heartbeats (30 s each).
        class State {
            public int LastId, LastLobby;
            public List<Account> Accounts = new List<Account>();
            public Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
            public Dictionary<string, Registration> Lobbies = new Dictionary<string, Registration>();
        }

        class Session {
            public string PlayFabId;
            public DateTime Since;
        }

        class Registration {
            public GameInfo Game;
            public string Owner;
            public DateTime Beat;
            public Dictionary<string, string> Players = new Dictionary<string, string>();   // by player id, the session each joined with
        }

        class Fault : Exception {
            public readonly PlayFabError error;
            /// <summary>
            /// Sets only the code, message and details (Answer adds the endpoint); the SDK's errors
            /// also carry the HTTP code and status of the response.
            /// </summary>
            public Fault(PlayFabErrorCode code, string message, Dictionary<string, List<string>> details = null) {
                error = new PlayFabError {
                    Error = code, ErrorMessage = message, ErrorDetails = details
                };
            }
        }

        static readonly string file = Path.Combine(Path.GetTempPath(), "playfab-standin.json");
        static readonly JsonSerializerSettings json = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
        static State state;   // as read for the call under way
        static List<Account> accounts => state.Accounts;
        static Dictionary<string, Registration> lobbies => state.Lobbies;
        static string current;   // this program's signed-in account
        static string registered;   // the game this program registered as a server

        public static bool IsClientLoggedIn() {
            return current != null;
        }

        // Forgets this client's session (sign out).
        public static void ForgetAllCredentials() {
            current = null;
        }

        public static void LoginWithCustomID(LoginWithCustomIDRequest request, Action<LoginResult> resultCallback,
            Action<PlayFabError> errorCallback) {
            // request.TitleId is never read, in this or any other call here; the SDK needs a title
            // id, from the request or its settings, and fails without one.
            Answer("/Client/LoginWithCustomID", () => {
                if (string.IsNullOrEmpty(request.CustomId)) throw Invalid("CustomId", "CustomId is required.");
                Account account = accounts.Find(a => a.CustomId == request.CustomId);
                bool created = account == null;
                if (created) {
                    if (request.CreateAccount != true)
                        throw new Fault(PlayFabErrorCode.AccountNotFound, "User not found");
                    account = NewAccount();
                    account.CustomId = request.CustomId;
                }
                return new LoginResult { PlayFabId = account.PlayFabId, SessionTicket = SignIn(account) };
            }, resultCallback, errorCallback);
        }

        public static void LoginWithEmailAddress(LoginWithEmailAddressRequest request, Action<LoginResult> resultCallback,
            Action<PlayFabError> errorCallback) {
            Answer("/Client/LoginWithEmailAddress", () => {
                Account account = FindEmail(request.Email);
                if (account == null) throw new Fault(PlayFabErrorCode.AccountNotFound, "User not found");
                if (account.Password != request.Password)
                    throw new Fault(PlayFabErrorCode.InvalidEmailOrPassword, "Invalid email address or password");
                return new LoginResult { PlayFabId = account.PlayFabId, SessionTicket = SignIn(account) };
            }, resultCallback, errorCallback);
        }

        public static void RegisterPlayFabUser(RegisterPlayFabUserRequest request, Action<RegisterPlayFabUserResult> resultCallback,
            Action<PlayFabError> errorCallback) {
            Answer("/Client/RegisterPlayFabUser", () => {
                string email = request.Email, username = request.Username;
                if (string.IsNullOrEmpty(email) || !email.Contains('@') || email.StartsWith("@") || email.EndsWith("@"))
                    throw Invalid("Email", "Email address is not valid.");
                if (request.Password == null || request.Password.Length < 6 || request.Password.Length > 100)
                    throw Invalid("Password", "Password must be between 6 and 100 characters.");
                if (string.IsNullOrEmpty(username) && request.RequireBothUsernameAndEmail == true)
                    throw Invalid("Username", "Username is required.");
                if (!string.IsNullOrEmpty(username) && (username.Length < 3 || username.Length > 20))
                    throw Invalid("Username", "Username must be between 3 and 20 characters.");
                if (FindEmail(email) != null)
                    throw new Fault(PlayFabErrorCode.EmailAddressNotAvailable, "Email address not available");
                if (!string.IsNullOrEmpty(username) && accounts.Exists(a => Same(a.Username, username)))
                    throw new Fault(PlayFabErrorCode.UsernameNotAvailable, "Username not available");
                Account account = NewAccount();
                account.Email = email;
                account.Password = request.Password;
                account.Username = string.IsNullOrEmpty(username) ? null : username;
                return new RegisterPlayFabUserResult {
                    PlayFabId = account.PlayFabId, SessionTicket = SignIn(account), Username = account.Username
                };
            }, resultCallback, errorCallback);
        }

        public static void SendAccountRecoveryEmail(SendAccountRecoveryEmailRequest request,
            Action<SendAccountRecoveryEmailResult> resultCallback, Action<PlayFabError> errorCallback) {
            // Only checks that the address belongs to an account; no email is sent, whereas the
            // service mails a recovery link to it.
            Answer("/Client/SendAccountRecoveryEmail", () => {
                if (FindEmail(request.Email) == null) throw new Fault(PlayFabErrorCode.AccountNotFound, "User not found");
                return new SendAccountRecoveryEmailResult();
            }, resultCallback, errorCallback);
        }

        public static void UpdateUserTitleDisplayName(UpdateUserTitleDisplayNameRequest request,
            Action<UpdateUserTitleDisplayNameResult> resultCallback, Action<PlayFabError> errorCallback) {
            Answer("/Client/UpdateUserTitleDisplayName", () => {
                Account account = Current();
                string name = request.DisplayName;
                if (string.IsNullOrEmpty(name) || name.Length < 3 || name.Length > 25)
                    throw Invalid("DisplayName", "DisplayName must be between 3 and 25 characters.");
                if (accounts.Exists(a => a != account && Same(a.DisplayName, name)))
                    throw new Fault(PlayFabErrorCode.NameNotAvailable, "Name not available");
                account.DisplayName = name;
                return new UpdateUserTitleDisplayNameResult { DisplayName = name };
            }, resultCallback, errorCallback);
        }

        public static void UpdatePlayerStatistics(UpdatePlayerStatisticsRequest request,
            Action<UpdatePlayerStatisticsResult> resultCallback, Action<PlayFabError> errorCallback) {
            Answer("/Client/UpdatePlayerStatistics", () => {
                Account account = Current();
                if (request.Statistics == null || request.Statistics.Count == 0) throw Invalid("Statistics", "Statistics are required.");
                // Each value replaces the stored one, for any statistic name; the service applies
                // each statistic's configured aggregation and accepts client updates only when the
                // title allows them.
                foreach (StatisticUpdate update in request.Statistics) account.Statistics[update.StatisticName] = update.Value;
                return new UpdatePlayerStatisticsResult();
            }, resultCallback, errorCallback);
        }

        public static void GetLeaderboard(GetLeaderboardRequest request, Action<GetLeaderboardResult> resultCallback,
            Action<PlayFabError> errorCallback) {
            Answer("/Client/GetLeaderboard", () => {
                Current();
                // Any count is honoured here; the service returns at most 100 entries per call.
                int count = request.MaxResultsCount ?? 10;
                List<PlayerLeaderboardEntry> board = accounts.Where(a => a.Statistics.ContainsKey(request.StatisticName))
                    .OrderByDescending(a => a.Statistics[request.StatisticName])
                    .Select((a, i) => new PlayerLeaderboardEntry {
                        PlayFabId = a.PlayFabId, DisplayName = a.DisplayName, StatValue = a.Statistics[request.StatisticName], Position = i
                    }).Take(count).ToList();
                return new GetLeaderboardResult { Leaderboard = board };
            }, resultCallback, errorCallback);
        }

        public static void GetCurrentGames(CurrentGamesRequest request, Action<CurrentGamesResult> resultCallback,
            Action<PlayFabError> errorCallback) {
            Answer("/Client/GetCurrentGames", () => {
                Current();
                List<GameInfo> games = lobbies.Values.Select(Copy).Where(g =>
                    (string.IsNullOrEmpty(request.BuildVersion) || g.BuildVersion == request.BuildVersion)
                    && (string.IsNullOrEmpty(request.GameMode) || g.GameMode == request.GameMode)
                    && (request.Region == null || g.Region == request.Region)
                    && (request.TagFilter?.Includes == null || request.TagFilter.Includes.All(f => HasTags(g, f)))
                    && (request.TagFilter?.Excludes == null || !request.TagFilter.Excludes.Any(f => HasTags(g, f)))).ToList();
                return new CurrentGamesResult { Games = games, GameCount = games.Count, PlayerCount = games.Sum(g => g.PlayerUserIds.Count) };
            }, resultCallback, errorCallback);
        }

        public static void ExecuteCloudScript(ExecuteCloudScriptRequest request, Action<ExecuteCloudScriptResult> resultCallback,
            Action<PlayFabError> errorCallback) {
            Answer("/Client/ExecuteCloudScript", () => {
                Account caller = Current();
                ExecuteCloudScriptResult result = new ExecuteCloudScriptResult { FunctionName = request.FunctionName };
                try {
                    result.FunctionResult = Run(request.FunctionName, ToJsonObject(request.FunctionParameter), caller);
                } catch (Fault f) {
                    // The script error keeps only the message, with an empty stack trace and no
                    // logs, where the service reports the JavaScript error's own trace.
                    result.Error = new ScriptExecutionError { Error = "JavascriptException", Message = f.error.ErrorMessage, StackTrace = "" };
                }
                return result;
            }, resultCallback, errorCallback);
        }

        // The cloud script functions the game calls, run as the calling account.
        static JsonObject Run(string function, JsonObject args, Account caller) {
            // Plain C# cases take the place of the title's uploaded JavaScript functions that the
            // service would run; any other name ends in the Fault below, which ExecuteCloudScript
            // turns into a result error rather than an API error.
            switch (function) {
                case "server_register": {
                    GameInfo game = new GameInfo {
                        BuildVersion = Text(args, "Build"), GameMode = Text(args, "GameMode"),
                        Region = Enum.TryParse(Text(args, "Region"), out Region region) ? region : (Region?)null,
                        ServerIPV4Address = Text(args, "ServerIPV4Address"), ServerIPV6Address = Text(args, "ServerIPV6Address"),
                        ServerPort = args.TryGetValue("ServerPort", out object port) && port != null
                            ? Convert.ToInt32(port, CultureInfo.InvariantCulture) : throw new Fault(PlayFabErrorCode.InvalidParams, "ServerPort is required"),
                        Tags = Tags(args)
                    };
                    string id = Text(args, "LobbyId");
                    if (!lobbies.ContainsKey(id ?? "") || lobbies[id].Owner != caller.PlayFabId) id = (++state.LastLobby).ToString(CultureInfo.InvariantCulture);
                    lobbies[id] = new Registration { Game = game, Owner = caller.PlayFabId, Beat = DateTime.UtcNow };
                    registered = id;
                    return new JsonObject { { "LobbyId", id } };
                }
                case "server_settags":
                    Lobby(args, caller).Game.Tags = Tags(args);
                    return new JsonObject { { "LobbyId", Text(args, "LobbyId") } };
                case "server_heartbeat":
                    Lobby(args, caller);
                    return new JsonObject { { "LobbyId", Text(args, "LobbyId") } };
                case "server_deregister":
                    Lobby(args, caller);
                    lobbies.Remove(Text(args, "LobbyId"));
                    return new JsonObject();
                case "server_validate": {
                    string ticket = Text(args, "SessionTicket");
                    Account account = ticket != null && state.Sessions.TryGetValue(ticket, out Session session)
                        ? accounts.Find(a => a.PlayFabId == session.PlayFabId) : null;
                    if (account == null) throw new Fault(PlayFabErrorCode.InvalidSessionTicket, "Invalid session ticket");
                    // The player counts on the calling server's game alone, while this session lives.
                    foreach (Registration lobby in lobbies.Values) lobby.Players.Remove(account.PlayFabId);
                    if (registered != null && lobbies.TryGetValue(registered, out Registration own) && own.Owner == caller.PlayFabId)
                        own.Players[account.PlayFabId] = ticket;
                    return new JsonObject { { "UserInfo", UserInfo(account) } };
                }
                case "server_getuseraccountinfo": {
                    Account account = accounts.Find(a => a.PlayFabId == Text(args, "PlayFabId"));
                    if (account == null) throw new Fault(PlayFabErrorCode.AccountNotFound, "User not found");
                    return new JsonObject { { "UserInfo", UserInfo(account) } };
                }
            }
            throw new Fault(PlayFabErrorCode.Unknown, "No function named " + function + " was found to execute");
        }

        static JsonObject UserInfo(Account account) {
            JsonObject info = new JsonObject { { "PlayFabId", account.PlayFabId } };
            if (account.Username != null) info["Username"] = account.Username;
            info["TitleInfo"] = new JsonObject { { "DisplayName", account.DisplayName }, { "isBanned", account.Banned } };
            return info;
        }

        static Registration Lobby(JsonObject args, Account caller) {
            string id = Text(args, "LobbyId");
            if (id == null || !lobbies.TryGetValue(id, out Registration lobby) || lobby.Owner != caller.PlayFabId)
                throw new Fault(PlayFabErrorCode.InvalidParams, "Lobby " + id + " not found");
            lobby.Beat = DateTime.UtcNow;
            return lobby;
        }

        static Dictionary<string, string> Tags(JsonObject args) {
            Dictionary<string, string> tags = new Dictionary<string, string>();
            if (args.TryGetValue("Tags", out object value) && value is JsonObject given)
                foreach (KeyValuePair<string, object> tag in given) tags[tag.Key] = Convert.ToString(tag.Value, CultureInfo.InvariantCulture);
            return tags;
        }

        static string Text(JsonObject args, string key) {
            return args.TryGetValue(key, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        static bool HasTags(GameInfo game, Container_Dictionary_String_String filter) {
            return filter?.Data == null || filter.Data.All(t => game.Tags.TryGetValue(t.Key, out string v) && v == t.Value);
        }

        static GameInfo Copy(Registration lobby) {
            GameInfo g = lobby.Game;
            return new GameInfo {
                BuildVersion = g.BuildVersion, GameMode = g.GameMode, Region = g.Region,
                ServerIPV4Address = g.ServerIPV4Address, ServerIPV6Address = g.ServerIPV6Address, ServerPort = g.ServerPort,
                Tags = new Dictionary<string, string>(g.Tags),
                PlayerUserIds = lobby.Players.Where(p => state.Sessions.ContainsKey(p.Value)).Select(p => p.Key).ToList()
            };
        }

        // The parameter travels as JSON, as it would to the service.
        static JsonObject ToJsonObject(object parameter) {
            if (parameter == null) return new JsonObject();
            JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings {
                Converters = { new StringEnumConverter() }, ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });
            return FromToken(JToken.FromObject(parameter, serializer)) as JsonObject ?? new JsonObject();
        }

        static object FromToken(JToken token) {
            switch (token) {
                case JObject o:
                    JsonObject result = new JsonObject();
                    foreach (JProperty p in o.Properties()) result[p.Name] = FromToken(p.Value);
                    return result;
                case JArray a:
                    return a.Select(FromToken).ToList();
                case JValue v:
                    return v.Type == JTokenType.Integer ? Convert.ToInt64(v.Value, CultureInfo.InvariantCulture)
                        : v.Type == JTokenType.Float ? Convert.ToDouble(v.Value, CultureInfo.InvariantCulture)
                        : v.Type == JTokenType.Boolean || v.Type == JTokenType.Null ? v.Value
                        : Convert.ToString(v.Value, CultureInfo.InvariantCulture);
            }
            return null;
        }

        static Account NewAccount() {
            Account account = new Account { PlayFabId = (0x4A3C0000000000L + ++state.LastId).ToString("X", CultureInfo.InvariantCulture) };
            accounts.Add(account);
            return account;
        }

        static string SignIn(Account account) {
            string ticket = account.PlayFabId + "-" + Guid.NewGuid().ToString("N");
            state.Sessions[ticket] = new Session { PlayFabId = account.PlayFabId, Since = DateTime.UtcNow };
            current = account.PlayFabId;
            return ticket;
        }

        static Account Current() {
            Account account = current == null ? null : accounts.Find(a => a.PlayFabId == current);
            // Reported through the error callback on a later frame here; the SDK throws a
            // PlayFabException at the call itself when no client is logged in.
            if (account == null) throw new Fault(PlayFabErrorCode.NotAuthenticated, "Must be logged in to call this method");
            return account;
        }

        static Account FindEmail(string email) {
            return string.IsNullOrEmpty(email) ? null : accounts.Find(a => Same(a.Email, email));
        }

        static bool Same(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static Fault Invalid(string field, string message) {
            return new Fault(PlayFabErrorCode.InvalidParams, "Invalid input parameters",
                new Dictionary<string, List<string>> { { field, new List<string> { message } } });
        }

        // Holds the lock file while it reads the state, does the work and writes the state back whole (a new file
        // moved over the old one), so that programs on this machine take their turns.
        static T Shared<T>(Func<T> work) {
            FileStream held = null;
            while (held == null) {
                try {
                    held = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) {
                    System.Threading.Thread.Sleep(2);
                }
            }
            using (held) {
                state = (File.Exists(file) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(file), json) : null) ?? new State();
                foreach (var s in state.Sessions.Where(s => DateTime.UtcNow - s.Value.Since > TimeSpan.FromDays(1)).ToList()) state.Sessions.Remove(s.Key);
                foreach (var l in lobbies.Where(l => DateTime.UtcNow - l.Value.Beat > TimeSpan.FromSeconds(90)).ToList()) lobbies.Remove(l.Key);
                T result = work();
                string temp = file + "." + Environment.ProcessId + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(state, json));
                File.Move(temp, file, true);
                return result;
            }
        }

        // Does the work now on the shared state and answers on a later frame with the result or the error.
        static void Answer<T>(string endpoint, Func<T> work, Action<T> resultCallback, Action<PlayFabError> errorCallback) {
            T result = default(T);
            PlayFabError error = null;
            try {
                result = Shared(work);
            } catch (Fault f) {
                error = f.error;
                error.ApiEndpoint = endpoint;
            }
            PlayFabCallbacks.Later(() => {
                if (error == null) resultCallback?.Invoke(result);
                else errorCallback?.Invoke(error);
            });
        }
    }

    // Hidden host that runs queued callbacks on a later frame from its Update.
    class PlayFabCallbacks : MonoBehaviour {
        static PlayFabCallbacks host;
        static readonly List<KeyValuePair<int, Action>> queue = new List<KeyValuePair<int, Action>>();

        internal static void Later(Action callback) {
            if (host == null) {
                GameObject go = new GameObject("PlayFabCallbacks");
                DontDestroyOnLoad(go);
                host = go.AddComponent<PlayFabCallbacks>();
            }
            queue.Add(new KeyValuePair<int, Action>(Time.frameCount, callback));
        }

        // Destroyed only when the engine is reset: pending answers belong to the old run.
        void OnDestroy() {
            if (host == this) queue.Clear();
        }

        void Update() {
            List<KeyValuePair<int, Action>> due = queue.FindAll(q => q.Key < Time.frameCount);
            queue.RemoveAll(q => q.Key < Time.frameCount);
            foreach (KeyValuePair<int, Action> q in due) {
                try {
                    q.Value();
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }
        }
    }
}
