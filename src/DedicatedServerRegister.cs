/*
 * Keeps a dedicated game server listed in a lobby through PlayFab cloud script calls. Awake
 * disables the component unless the process is dedicated. Update then runs a check every 30
 * seconds of real time: the first check registers the server and stores the returned lobby id, and
 * later checks send a heartbeat and refresh the tags. The lobby id is the shared state. Its
 * presence chooses register or update, and it goes with every heartbeat, tag and deregister call.
 * Quitting deregisters when an id is held. Two helpers validate session tickets and fetch account
 * info for callers.
 */
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using UnityEngine;
using UnityEngine.Events;

public class DedicatedServerRegister : MonoBehaviour
{
    /// <summary>
    /// Empty until a register call returns an id; any non-empty value counts as registered.
    /// </summary>
    [ReadOnly]
    public string LobbyId;
    /// <summary>
    /// Static, so it is shared by all instances; it is set to address:port once registration
    /// succeeds.
    /// </summary>
    public static string PublicAddress = "127.0.0.1";

    /// <summary>
    /// Compared against realtimeSinceStartup, so the interval keeps running even when the time
    /// scale is zero.
    /// </summary>
    readonly float heartbeatFrequencySecs = 30f;

    GamesCycle cycle;
    private float lastHeartbeatTime;

    void Awake()
    {
        if (!Net.IsDedicated)
        {
            // A disabled component gets no Update calls, so non-dedicated processes never register
            // or send heartbeats.
            this.enabled = false;
        }
        cycle = FindObjectOfType<GamesCycle>();
        // Starting the timer here means the first registration happens only after one full
        // interval, not at startup.
        lastHeartbeatTime = Time.realtimeSinceStartup;
    }

    private void OnApplicationQuit()
    {
        if (IsRegistered())
        {
            Deregister();
        }
    }

    void Update()
    {
        // For example, if the last check was at 10 seconds, the next runs on the first frame past
        // 40 seconds.
        if (Time.realtimeSinceStartup - lastHeartbeatTime > heartbeatFrequencySecs)
        {
            lastHeartbeatTime = Time.realtimeSinceStartup;
            UpdateHeartbeat();
        }
    }

    void UpdateHeartbeat()
    {
        // While the server is hidden or not authenticated nothing is sent, and the check waits
        // another interval.
        if (GameServer.VisibleInGamesList && Authenticator.IsAuthenticated)
        {
            if (!IsRegistered())
            {
                RegisterOrUpdate(false);
            }
            else
            {
                // The heartbeat and tag update go out back to back; a failed heartbeat makes its
                // callback register again.
                Heartbeat();
                RegisterOrUpdate(true);
            }
        }
    }

    public bool IsRegistered()
    {
        return !string.IsNullOrEmpty(LobbyId);
    }

    void RegisterOrUpdate(bool update)
    {
        GameServer gs = GameServer.instance;

        Global.DebugLog(update ? "Updating server info..." : "Registering server...");

        // Without a current game there are no tags to build, so nothing is sent and the next
        // interval retries.
        if (cycle.game == null)
        {
            Debug.LogWarning("RegisterOrUpdate: CYCLE GAME NOT FOUND");
            return;
        }

        // Modifiers are joined with no separator, so ["A","B"] becomes "AB"; Mods and Ping are
        // sent empty.
        Dictionary<string, string> tags = new Dictionary<string, string>()
        {
            { "Build", SystemFunctions.GetVersion() },
            { "Name", GameServer.Name },
            { "Level", cycle.game.level },
            { "Rules", cycle.game.rules },
            { "Modifiers", String.Join("", cycle.game.modifiers.ToArray() ) },
            { "Mods", "" },
            { "MaxPlayers", GameServer.MaxPlayers.ToString() },
            { "Ping", "" },
        };

        // Some server providers require you to give your server IP explicitly
        if (update)
        {
            UpdateTags(tags);
        }
        else
        {
            string serverIPAddress = GameServer.Address != "0.0.0.0" ? GameServer.Address : GetPublicIP(GameServer.UseIPv6);
            // Only the address field for the active IP family is filled and the other is empty; no
            // DNS name is given.
            Register(!GameServer.UseIPv6 ? serverIPAddress : "", GameServer.UseIPv6 ? serverIPAddress : "", gs.sv.Port, "", tags);
        }
    }

    void Register(string ServerIPV4Address, string ServerIPV6Address, int ServerPort, string ServerPublicDNSName, object Tags)
    {
        string endpoint = "server_register";
        // The request sends "0" when no id is held, and the region is always Singapore.
        Authenticator.ExecuteCloudScript(endpoint, new Dictionary<string, object>()
        {
            { "Build", "default" },
            { "GameMode", "default" },
            { "LobbyId", string.IsNullOrEmpty(LobbyId) ? "0" : LobbyId },
            { "Region", Region.Singapore },
            { "ServerIPV4Address", ServerIPV4Address },
            { "ServerIPV6Address", ServerIPV6Address },
            { "ServerPort", ServerPort },
            { "ServerPublicDNSName", ServerPublicDNSName },
            { "Tags", Tags }

        }, (result) =>
        {
            if (Global.Debug)
            {
                Authenticator.OnCloudScriptResult(result);
            }
            JsonObject r = GetResult(result);
            // Only a result that carries LobbyId marks the server as registered. Otherwise LobbyId
            // keeps its old value, so an unregistered server tries again next interval.
            if (r != null && r.TryGetValue("LobbyId", out object lobby))
            {
                LobbyId = (string)lobby;
                // The address for the active IP family is joined to the port, giving host:port.
                PublicAddress = (GameServer.UseIPv6 ? ServerIPV6Address : ServerIPV4Address) + ":" + ServerPort;
                Debug.Log("   JOIN THIS SERVER AT " + PublicAddress);
                Debug.Log("(" + LobbyId + ")");
            }
            else
            {
                Debug.LogError("Server register error (res " + r);
            }
        });
    }

    void UpdateTags(object Tags)
    {
        string endpoint = "server_settags";
        Authenticator.ExecuteCloudScript(endpoint, new Dictionary<string, object>()
        {
            { "LobbyId", string.IsNullOrEmpty(LobbyId) ? "0" : LobbyId },
            { "Tags", Tags }

        }, (result) =>
        {
            if (Global.Debug)
            {
                Authenticator.OnCloudScriptResult(result);
            }

            JsonObject r = GetResult(result);
            // Only a null result counts as failure; the returned object's content is not checked.
            if (r == null)
            {
                Debug.LogError("Server register error");
            }
        });
    }

    public void Deregister()
    {
        string endpoint = "server_deregister";
        Authenticator.ExecuteCloudScript(endpoint, new Dictionary<string, object>()
        {
            { "LobbyId", LobbyId }

        }, (result) =>
        {
            // Errors are always reported, but successful results are reported only in debug mode.
            if (Global.Debug)
            {
                Authenticator.OnCloudScriptResult(result);
            }
            else if (result.Error != null)
            {
                Authenticator.OnCloudScriptResult(result);
            }

            if (result.Error == null)
            {
                Debug.Log("Deregistered server at lobby");
            }
        });
    }

    void Heartbeat()
    {
        string endpoint = "server_heartbeat";
        Authenticator.ExecuteCloudScript(endpoint, new Dictionary<string, object>()
        {
            { "LobbyId", LobbyId }

        }, (result) =>
        {
            // On failure the server registers again, and Register passes the lobby id it still
            // holds.
            if (result != null && result.Error == null)
            {
                Global.DebugLog("Heartbeat sent ");

                if (Global.Debug) // Output heartbeat response
                {
                    Authenticator.OnCloudScriptResult(result);
                }
            }
            else
            {
                Debug.Log("Heartbreat error returned");
                Authenticator.OnCloudScriptResult(result);
                RegisterOrUpdate(false);
            }
        });
    }

    public void ValidateClient(string sessionticket, Action<PlayFab.Json.JsonObject, string> callback)
    {
        string endpoint = "server_validate";
        Authenticator.ExecuteCloudScript(endpoint, new Dictionary<string, object>()
        {
            { "SessionTicket", sessionticket }
        }, (result) =>
        {
            // The callback runs only when GetResult produces a JSON object, so on any failure the
            // caller is never called back.
            if (result != null)
            {                
                if (Global.Debug)
                {
                    Authenticator.OnCloudScriptResult(result);
                }

                JsonObject r = GetResult(result);
                if (r != null)
                {
                    callback.Invoke(r, sessionticket);
                }
            }
            else
            {
                Debug.LogError("ValidateClient error");
            }
        });
    }

    public void GetUserAccountInfo(string playFabId, Action<PlayFab.Json.JsonObject, string> callback)
    {
        string endpoint = "server_getuseraccountinfo";
        Authenticator.ExecuteCloudScript(endpoint, new Dictionary<string, object>()
        {
            { "PlayFabId", playFabId }
        }, (result) =>
        {
            // As in ValidateClient, the callback fires only for a successful object result and
            // receives the id that was asked for.
            if (result != null)
            {
                if (Global.Debug)
                {
                    Authenticator.OnCloudScriptResult(result);
                }

                JsonObject r = GetResult(result);

                if (r != null)
                {
                    callback.Invoke(r, playFabId);
                }
            }
            else
            {
                Debug.LogError("GetUserAccountInfo error");
            }
        });
    }

    /// <summary>
    /// Returns FunctionResult only when there is no error and it is a JsonObject. Errors are
    /// reported through OnCloudScriptResult, while a non-object result returns null without a log.
    /// </summary>
    private static PlayFab.Json.JsonObject GetResult(ExecuteCloudScriptResult result)
    {
        if (result == null)
        {
            Debug.LogError("ExecuteCloudScriptResult GetResult null");
            return null;
        }

        if (result != null && result.Error == null)
        {
            PlayFab.Json.JsonObject r = result.FunctionResult as PlayFab.Json.JsonObject;
            if (r != null)
            {
                return r;
            }
        }
        else
        {
            Authenticator.OnCloudScriptResult(result);
        }
        return null;
    }

    /// <summary>
    /// Blocks until the response arrives and returns its body with whitespace trimmed; GetResponse
    /// throws on network failure, and the exception passes up to the caller.
    /// </summary>
    public static string GetPublicIP(bool IP6 = false)
    {
        string url = IP6 ? "https://api6.ipify.org " : "https://api.ipify.org";
        WebRequest request = WebRequest.Create(url);
        WebResponse response = request.GetResponse();
        StreamReader reader = new StreamReader(response.GetResponseStream());
        return reader.ReadToEnd().Trim();
    }
}
