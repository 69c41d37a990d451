/*
 * Runs the connection handshake on both ends. When a client connects, the server checks kicks and
 * the player limit, then sends the level. It then greets the client with a random key stored in a
 * SecurityData entry. The client must send that key back in three ordered messages: greet reply
 * (ticket, game name, version), file checksums, then detector flags and assembly names. CheckKey
 * matches each one to the key and the expected previous step. Once validated, a coroutine streams
 * game state one step per ConfirmData and finally adds the player. The securities dictionary and
 * the shared Pump.temp buffer are the common state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Beebyte.Obfuscator;
using CodeStage.AntiCheat.Detectors;
using DarkRift;
using DarkRift.Server;
using MEC;
using PlayFab.Json;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;

[DisallowMultipleComponent]
public class NewConnection : MonoBehaviour
{
    /// <summary>
    /// Server-side record for one client in the middle of the handshake. It lives in securities
    /// from Master_Greet until SendOK, a disconnect or a timeout removes it.
    /// </summary>
    public class SecurityData
    {
        public int key;
        public ushort id;
        public float timeConnected;
        /// <summary>
        /// Last handshake message accepted from this client. CheckKey requires it to equal the step
        /// that must come before the one being received.
        /// </summary>
        public Net.Events lastEvent;
        public string nick;
        public string sessionticket;
        /// <summary>
        /// Counts ConfirmData messages. SendGameData waits for it to move past its own step counter
        /// before it sends the next block.
        /// </summary>
        public int gameDataState;
        /// <summary>
        /// Validation result set by OnClientValidateResult. SendOK reads PlayFabId, TitleInfo and
        /// SteamInfo from it.
        /// </summary>
        public JsonObject userData;
        /// <summary>
        /// Set when validation returns, or right away for exempt localhost clients. It releases the
        /// wait loop at the start of SendGameData.
        /// </summary>
        public bool validated;
        public IClient client;
    }

    [Config]
    public static float MaxWaitTimeForReplySecs = 15f; //After that drop client without the reply

    /// <summary>
    /// Duration passed with every kick issued through Master_Kick.
    /// </summary>
    [Config]
    public static float BadAuthKickedSecs = 60f;

    /// <summary>
    /// Pause between handshake steps, used by DelayGreet (twice), Client_GreetReply, the
    /// SecurityReply handler and SendGameData.
    /// </summary>
    [Config]
    public static float ConnectionDelaySecs = 0.05f;

    /// <summary>
    /// Team index passed to the connecting event and to Master_AddPlayer for each joining player.
    /// </summary>
    public static int joinTeam = 0;
    /// <summary>
    /// Start forces this to false unless Global.NetDebug is set. While it is false, localhost
    /// clients skip validation and Master_Kick refuses to kick them.
    /// </summary>
    public static bool ValidateLocalhostClients = false; //used for localhost testing control

    /// <summary>
    /// Key handed to Security when it reads back the downloaded checksum files.
    /// </summary>
    static readonly string checksum_key = "CHECKSUM_KEY_PLACEHOLDER";

    /// <summary>
    /// Client side: the key received in Greet. It is written first in every handshake message the
    /// client sends.
    /// </summary>
    private int myKey;
    private int gameDataState;
    /// <summary>
    /// Keyed by client id, with at most one entry per client. Master_Greet ignores a second greet
    /// for an id that is already present.
    /// </summary>
    private Dictionary<ushort, SecurityData> securities;
    /// <summary>
    /// On a dedicated server the three per-OS lists hold the expected checksums, filled from
    /// downloads. mySystemFilesMD5 is the list a client sends about itself.
    /// </summary>
    private List<Security.MD5Tuple> windowsFilesMD5,
        linuxFilesMD5,
        macFilesMD5,
        mySystemFilesMD5;

    /// <summary>
    /// Upper bound on the file count and the assembly count a client may report. Larger counts lead
    /// to a kick before the entries are read.
    /// </summary>
    public int maxFilesToCheck = 190;
    private Kicking kicking;
    private GamesCycle cycle;
    private Authenticator auth;

    protected byte state;
    /// <summary>
    /// Byte read from the most recent Ping packet by GetPing. The server echoes it back.
    /// </summary>
    protected byte lastGotState;
    /// <summary>
    /// Client side: send time per ping byte, so GetPing can work out the round trip.
    /// </summary>
    protected Dictionary<byte, float> stateTimes = new Dictionary<byte, float>();

    void Start()
    {
        // All three components must already exist when Start runs, because later handlers use them
        // without null checks.
        kicking = this.GetComponent<Kicking>();
        cycle = this.GetComponentInParent<GamesCycle>();

        securities = new Dictionary<ushort, SecurityData>();

        auth = this.GetComponent<Authenticator>();
        // CheckTimeouts is called by its name string, once per second after a one-second delay.
        InvokeRepeating("CheckTimeouts", 1, 1);

        windowsFilesMD5 = new List<Security.MD5Tuple>();
        linuxFilesMD5 = new List<Security.MD5Tuple>();
        macFilesMD5 = new List<Security.MD5Tuple>();
        mySystemFilesMD5 = new List<Security.MD5Tuple>();

        GameServer.instance.ClientConnected.AddListener(OnClientConnected);
        GameServer.instance.ClientDisconnected.AddListener(OnClientDisconnected);
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
        GameServer.instance.Messaged.AddListener(OnMessageFromClient);
        // The AppDomain outlives this component, so OnDestroy removes this handler.
        AppDomain.CurrentDomain.AssemblyLoad += OnNewAssemblyLoaded;

        if (Net.IsDedicated)
        {
            // Only dedicated servers build the expected checksum lists at start.
            CalcChecksums();
        }

        if (!Global.NetDebug)
        {
            ValidateLocalhostClients = false;
        }
    }

    /// <summary>
    /// Unhooks the assembly-load handler so the domain no longer calls into a destroyed component.
    /// </summary>
    void OnDestroy()
    {
        AppDomain.CurrentDomain.AssemblyLoad -= OnNewAssemblyLoaded;
    }

    /// <summary>
    /// Server only. The timer starts at greet time and covers the whole handshake, including
    /// game-data streaming, because the entry is removed only after SendOK. Example: timeConnected
    /// 10.0 and now 25.5 gives 15.5 &gt; 15, so the client is kicked with code 13.
    /// </summary>
    [SkipRename]
    private void CheckTimeouts()
    {
        if (!Net.IsServer)
            return;

        float timePassed;

        // Remove any securities that haven't sent a reply in time
        foreach (KeyValuePair<ushort, SecurityData> k in securities)
        {
            timePassed = Time.realtimeSinceStartup - k.Value.timeConnected;

            if (timePassed > MaxWaitTimeForReplySecs)
            {
                Debug.Log("NC: Never received reply. Dropping after " + timePassed + "s");
                // The method returns right after this removal because the dictionary changed
                // during enumeration. Other late clients are caught on later ticks, one per
                // second.
                securities.Remove(k.Key);
                Master_Kick(k.Key, 13);
                return;
            }
        }
    }

    /// <summary>
    /// Returns true when the handshake should stop, either because the client is already gone or
    /// because one of its endpoint IPs is on the kick list. In that case the kick is issued again
    /// with the remaining time so it also covers this new id.
    /// </summary>
    private bool Ban(ushort id)
    {
        IClient client = GameServer.instance.GetClient(id);
        if (client == null)
        {
            Debug.LogWarning("Client not found on connected " + id);
            return true;
        }

        // Kick if any ip is found 
        foreach (IPEndPoint ip in client.RemoteEndPoints)
        {
            string IPAddress = ip.Address.ToString();

            if (kicking.IsKicked(IPAddress))
            {
                // The stored remaining time is reused, so reconnecting does not restart or shorten
                // the kick.
                kicking.Master_Kick(
                    IPAddress,
                    Kicking.Reason.Kicked,
                    (byte)Kicking.By.Master,
                    kicking.GetRemainingKickedTime(IPAddress),
                    id
                );
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Strict greater-than, so a count equal to GameServer.MaxPlayers still passes. Only a count
    /// above it kicks the newcomer with reason MaxPlayers.
    /// </summary>
    private bool MaxPlayers(ushort id)
    {
        if (GameServer.instance.sv.Server.ClientManager.Count > GameServer.MaxPlayers)
        {
            kicking.Master_Kick("", Kicking.Reason.MaxPlayers, (byte)Kicking.By.Server, 0, id);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Entry point for each new connection on the server. A localhost host skips every check.
    /// Remote clients pass Ban and MaxPlayers, receive the level and are then greeted after a
    /// delay.
    /// </summary>
    private void OnClientConnected(ushort id)
    {
        Debug.Log("NC: OnClientConnected " + id);

        // Automatically put the localhost straight into the first team
        if (Net.IsLocalhost)
        {
            // Key 0 makes SendOK skip validation checks. No securities entry is created, so the
            // timeout never applies.
            SendOK(0, new SecurityData
            {
                id = id,
                nick = MainMenuPlayer.PlayerName,
                sessionticket = ""
            });
            return;
        }

        if (Ban(id))
        {
            return;
        }

        if (MaxPlayers(id))
        {
            return;
        }

        // Game is running so send the level first
        cycle.Master_SendLevel(cycle.game, id);

        // Runs on the FixedUpdate segment, so the greet happens at least two delays after the
        // level is sent.
        Timing.RunCoroutine(DelayGreet(ConnectionDelaySecs, id), Segment.FixedUpdate);
    }

    /// <summary>
    /// Removing the entry also ends any SendGameData wait loop for this id, since each loop checks
    /// ContainsKey.
    /// </summary>
    private void OnClientDisconnected(ushort id)
    {
        //consequences of rudeness
        securities.Remove(id);
    }

    /// <summary>
    /// Announces the player as connecting with a placeholder name first. The greet follows one more
    /// delay later, so by default the key goes out about 0.1 s after the event.
    /// </summary>
    IEnumerator<float> DelayGreet(float secs, ushort playerId)
    {
        yield return Timing.WaitForSeconds(secs);
        EventAggregator.Publish(
            EventAggregator.Events.NET_PlayerConnecting,
            new GlobalPlayerConnectionEvent(
                gameObject,
                new ConnectionProps(playerId, "_Unknown_", ""),
                joinTeam
            )
        );
        yield return Timing.WaitForSeconds(secs);
        Master_Greet(playerId);
    }

    /// <summary>
    /// Returns whether a kick was really issued. Callers use `if (Master_Kick(...)) return;`, so
    /// when kicking is off (security checks disabled, an exempt localhost client, or the editor)
    /// the message goes on being processed. The code is passed as the kick's source byte.
    /// </summary>
    public bool Master_Kick(ushort senderId, byte code)
    {
        Net.Log("KICK " + senderId + " CODE " + code);

        if (!Global.Security_Checks)
        {
            Debug.Log("KICK DISABLED - Security_Checks disabled");
            return false;
        }

        IClient client = GameServer.instance.GetClient(senderId);
        if (
            !ValidateLocalhostClients
            && GameServer.instance.IsClientLocalhost(client)
        )
        {
            Debug.Log("KICK DISABLED - Localhost");
            return false;
        }

        // In editor, for obvious reasons, don't kick the client since it is sending bogus data so that it will be always crashed
        if (Application.isEditor)
        {
            Debug.Log("EDITOR MODE - KICK DISABLED");
            return false;
        }

        // Uses the first remote endpoint's IP, or an empty address if the client has already gone.
        kicking.Master_Kick(client != null ? client.RemoteEndPoints.First().Address.ToString() : "", Kicking.Reason.BadAuth, code, BadAuthKickedSecs, senderId);
        return true;
    }

    /********************* Server Features *********************/
    private void Master_Greet(ushort playerId)
    {
        if (!Net.IsServer)
        {
            return;
        }

        // A duplicate greet leaves the existing key and timer untouched.
        if (securities.ContainsKey(playerId))
        {
            //double greet - client disconnected without kicking
            Debug.Log("NC: double greet - client not disconnected properly");
            return;
        }

        try
        {
            // The client can drop out during the DelayGreet waits. Both a null result and an
            // exception are treated as that case.
            IClient client = GameServer.instance.GetClient(playerId);

            if (client == null)
            {
                Debug.Log("Client disconnected before greet");
                return;
            }

            // lastEvent starts at None, which is what CheckKey expects for the first reply
            // (GreetReply).
            int rand = Maths.Random(100000);
            //save data about newly connected client
            securities.Add(
                playerId,
                new SecurityData
                {
                    id = playerId,
                    key = rand,
                    timeConnected = Time.realtimeSinceStartup,
                    lastEvent = Net.Events.None,
                    nick = "_Unknown_" + playerId,
                    sessionticket = "",
                    client = client
                }
            );

            //send back to client the key that he needs to know to communicate back
            Debug.Log("NC: new client key " + rand + " playerId " + playerId);
            // Pump.temp is one shared buffer for every message in this class. Each writer clears
            // it first, and each reader unpacks into it, replacing its content.
            Pump.temp.Clear();
            Pump.temp.WriteInt(rand);
            GameServer.instance.Send(
                Net.Events.Greet,
                Pump.temp.Pack(),
                playerId, //to
                Net.SendFlags.Reliable | Net.SendFlags.Secure
            );
        }
        catch (Exception e)
        {
            Debug.Log("Client disconnected before greet " + playerId + " Ex: " + e.Message);
        }
    }

    /********************* Client Features *********************/
    private void Client_GreetReply() // cs to client 2
    {
        Debug.Log("NC: sending key " + myKey);
        Pump.temp.Clear();
        Pump.temp.WriteInt(myKey);
        Pump.temp.WriteStringUTF8(MainMenuPlayer.GetPlayerName(MainMenuPlayer.PlayerName));
        Pump.temp.WriteStringASCII(auth.login != null ? auth.login.SessionTicket : "");
        Pump.temp.WriteStringASCII(SystemFunctions.GetGameName());
        Pump.temp.WriteStringASCII(SystemFunctions.GetVersion());

        GameClient.instance.Send(
            Net.Events.GreetReply,
            Pump.temp.Pack(),
            Net.SendFlags.Reliable | Net.SendFlags.Secure
        );

        //remove modifier to make sure levels can be broken correctly before connection is secured
        ObjectSerializer[] objs = FindObjectsOfType<ObjectSerializer>();
        foreach (ObjectSerializer os in objs)
        {
            os.modifier = null;
        }

        // The checksum message is scheduled on a timer rather than sent after a server reply. It
        // must arrive after GreetReply has set lastEvent, or CheckKey rejects it.
        Timing.CallDelayed(ConnectionDelaySecs, Client_CheckSecurity);
    }

    /// <summary>
    /// Sends the key, the entry count, then for each file its OS as an int, its name and its MD5 as
    /// a long. The server reads the OS from the first entry to pick the list to compare against.
    /// </summary>
    private void Client_CheckSecurity()
    {
        Net.Log("CheckSecurity: sending key " + myKey);
        Pump.temp.Clear();
        Pump.temp.WriteInt(myKey);
        Pump.temp.WriteInt(mySystemFilesMD5.Count);
        for (int i = 0; i < mySystemFilesMD5.Count; i++)
        {
            Security.MD5Tuple t = mySystemFilesMD5[i];
            Pump.temp.WriteInt((int)t.system);
            Pump.temp.WriteStringASCII(t.file);
            Pump.temp.WriteLong(t.MD5);
        }
        GameClient.instance.Send(
            Net.Events.Security,
            Pump.temp.Pack(),
            Net.SendFlags.Reliable | Net.SendFlags.Secure
        );
    }

    /********************* Server Features *********************/
    private void Master_ReplyCheckSecurity(int key, ushort playerId)
    {
        Net.Log("Master_ReplyCheckSecurity " + key);
        Pump.temp.Clear();
        Pump.temp.WriteInt(key);
        GameServer.instance.Send(
            Net.Events.SecurityReply,
            Pump.temp.Pack(),
            playerId, //to
            Net.SendFlags.Reliable | Net.SendFlags.Secure
        );
    }

    /********************* Client Features *********************/
    private void Client_CheckSecurity2()
    {
        List<string> assemblies = Security.GetAssembliesList();
        Net.Log("CheckSecurity2: sending key " + myKey);
        Pump.temp.Clear();
        Pump.temp.WriteInt(myKey);
        Pump.temp.WriteInt(InjectionDetector.Instance ? 1 : 0);
        Pump.temp.WriteInt(SpeedHackDetector.Instance ? 1 : 0);
        Pump.temp.WriteInt(ObscuredCheatingDetector.Instance ? 1 : 0);

        Pump.temp.WriteInt(assemblies.Count);
        for (int i = 0; i < assemblies.Count; i++)
        {
            Pump.temp.WriteStringASCII(assemblies[i]);
        }

        GameClient.instance.Send(
            Net.Events.Security2,
            Pump.temp.Pack(),
            Net.SendFlags.Reliable | Net.SendFlags.Secure
        );
    }

    /// <summary>
    /// Final security step on the server. It starts game-data streaming after the usual delay.
    /// </summary>
    private void Master_ReplyCheckSecurity2(bool passedSecurity, int key, ushort id)
    {
        Net.Log("Master_ReplyCheckSecurity2 " + key + " " + id);
        Timing.RunCoroutine(SendGameData(ConnectionDelaySecs, key, id), Segment.FixedUpdate);
    }

    //This function sends level etc. to the client if the security checking passed
    //game shouldn't run, if there are wrong scripts in the game
    private IEnumerator<float> SendGameData(float waitBetweenSecs, int key, ushort id)
    {
        SecurityData sd = securities[id];

        yield return Timing.WaitForSeconds(waitBetweenSecs);

        // validation can take some time, so wait if needed
        Net.Log("Waiting for Playfab verification... " + id);
        float time = Time.realtimeSinceStartup;
        // Yielding NegativeInfinity resumes on the next frame. The loop ends on validation,
        // removal of the entry, or after MaxWaitTimeForReplySecs.
        while (
            sd != null
            && securities.ContainsKey(id)
            && !sd.validated
            && Time.realtimeSinceStartup - time < MaxWaitTimeForReplySecs
        )
        {
            yield return Single.NegativeInfinity;
        }

        if (sd != null && securities.ContainsKey(id))
        {
            // A localhost client is exempt when ValidateLocalhostClients is false. It is already
            // marked validated in the GreetReply handler, so its userData can stay null.
            if (
                sd.userData == null
                && (ValidateLocalhostClients || !GameServer.instance.IsClientLocalhost(sd.client))
            )
            {
                Net.Log("SendGameData: Couldn't validate client. " + sd.sessionticket);
                // If the kick is refused, streaming continues without user data.
                if (Master_Kick(id, 14))
                    yield break;
            }
            else
            {
                Net.Log("Client " + id + " validated");
            }
        }

        //let the client know about caches first so he can reply
        int state = -1;

        if (Caches.instance.Master_Sync(id))
        {
            if (sd == null || !securities.ContainsKey(id))
            {
                yield break;
            }
            Net.Log("sent caches to " + id);
            state++;
            while (securities.ContainsKey(id) && sd != null && sd.gameDataState == state)
            {
                yield return Single.NegativeInfinity;
            }
        }

        //sync to the mod objects first - client will recieve some event and will init their
        //dictionaries, so when he recieved a proper event notification he can sync them together
        if (Modifiers.instance.Master_SyncObjects(id))
        {
            Net.Log("sent modifiers to " + id);
            state++;
            while (securities.ContainsKey(id) && sd != null && sd.gameDataState == state)
            {
                yield return Single.NegativeInfinity;
            }

            if (sd == null || !securities.ContainsKey(id))
            {
                yield break;
            }
        }

        //Send state of the game, timesince that started etc.
        if (cycle.Master_SyncObjects(id))
        {
            Net.Log("sent games cycle to " + id);
            state++;
            while (securities.ContainsKey(id) && sd != null && sd.gameDataState == state)
            {
                yield return Single.NegativeInfinity;
            }

            if (sd == null || !securities.ContainsKey(id))
            {
                yield break;
            }
        }

        //Object settings are all the other settings that have custom names
        if (ObjectSettings.instance.Master_SyncObjects(id))
        {
            Net.Log("sent object settings to " + id);
            state++;
            while (securities.ContainsKey(id) && sd != null && sd.gameDataState == state)
            {
                yield return Single.NegativeInfinity;
            }

            if (sd == null || !securities.ContainsKey(id))
            {
                yield break;
            }
        }

        if (RulesSettings.instance.Master_SyncObjects(id))
        {
            Net.Log("sent rules to " + id);
            state++;
            while (securities.ContainsKey(id) && sd != null && sd.gameDataState == state)
            {
                yield return Single.NegativeInfinity;
            }

            if (sd == null || !securities.ContainsKey(id))
            {
                yield break;
            }
        }

        // all set now
        SendOK(key, securities[id]);
        securities.Remove(id);
    }

    //Level loaded send ID to master so it know that he is alright
    private void Client_ConfirmData()
    {
        GameClient.instance.Send(
            Net.Events.ConfirmData,
            null,
            Net.SendFlags.Reliable | Net.SendFlags.Secure
        );
    }

    //send SEND_OK first to add yourself to the maps of speeds, health etc.
    private void SendOK(int key, SecurityData sd)
    {
        // we are connected and the game is playing, so add the player and send all join messages to all to other clients
        string PlayFabId = "";
        if (key != 0 && !Net.IsLocalhost)
        {
            if (
                ValidateLocalhostClients
                || !GameServer.instance.IsClientLocalhost(sd.client)
            )
            {
                PlayFabId = Helper.NullToString(UserInfo.GetInfo(sd.userData,"PlayFabId"));

                if (string.IsNullOrEmpty(PlayFabId))
                {
                    Debug.LogError("Client not validated. UserInfo not found" + sd.sessionticket);
                    return;
                }

                // The value is cast with `as bool?`, so a missing or non-boolean value counts as
                // not banned.
                bool? PlayerIsBanned = UserInfo.GetValue(UserInfo.GetInfo(sd.userData, "TitleInfo"), "isBanned") as bool?;
                if (PlayerIsBanned != null && (bool)PlayerIsBanned)
                {
                    Debug.Log("Client is PlayFab banned " + PlayFabId);
                    // Ban only kicks when the client's IP is already on the kick list. The return
                    // that follows still stops the player from being added.
                    Ban(sd.id);
                    return;
                }

                if (UserInfo.GetInfo(sd.userData, "SteamInfo") == null)
                {
                    Debug.Log("Client not linked with Steam " + PlayFabId);
                    Master_Kick(sd.id, 77);
                    return;
                }
            }
        }

        Players.instance.Master_AddPlayer(key, sd.nick, sd.id, PlayFabId, joinTeam);
        // send sync to just this player
        Players.instance.Master_SyncAllPlayers(sd.id);
    }

    private void OnNewAssemblyLoaded(object sender, AssemblyLoadEventArgs args)
    {
        if (!Net.IsClient)
            return;
    }

    /// <summary>
    /// Callback for ticket validation. It stores the result on the first entry whose ticket
    /// matches. If the client has left and its entry is gone, the result is dropped.
    /// </summary>
    void OnClientValidateResult(JsonObject result, string sessionticket)
    {
        Net.Log("Recieved client validation from Playfab");
        SecurityData sd = securities.FirstOrDefault(q => q.Value.sessionticket == sessionticket).Value;
        if (sd != null)
        {
            sd.userData = result;
            sd.validated = true;
        }
    }

    /// <summary>
    /// Accepts a message only if the sender has an entry, the key matches, and the recorded
    /// lastEvent equals the step expected before this one. Example: for Security the expected
    /// previous step is GreetReply.
    /// </summary>
    private bool CheckKey(int key, ushort senderId, Net.Events lastEvent)
    {
        if (!securities.ContainsKey(senderId))
        {
            Debug.Log("NC" + lastEvent + ": Client never connected properly. Dropping.");
            return false;
        }

        SecurityData sd = securities[senderId];
        if (sd.key != key)
        {
            Debug.Log("NC " + lastEvent + ": Client has wrong key. Dropping. " + key);
            return false;
        }

        if (sd.lastEvent != lastEvent)
        {
            Debug.Log(
                "NC " + lastEvent + ": Client has wrong last event. Dropping. " + sd.lastEvent
            );
            return false;
        }

        return true;
    }

    /// <summary>
    /// Client side. Handles the greet key, the security reply, player-add broadcasts, pings and
    /// caches. Every sync event that SendGameData waits on is answered with ConfirmData.
    /// </summary>
    private void OnMessageFromServer(Net.Events eventCode, byte[] data)
    {
        if (eventCode == Net.Events.Greet)
        {
            Pump.temp.Unpack(data, data.Length);
            //we've got the key, so now we know that server understands us and can send manually
            myKey = Pump.temp.ReadInt();
            //sending back name to the master just to let him know that we are alright with the key
            Client_GreetReply();

            // Sent right after the greet reply. Later pings are sent again on each Ping received.
            ClientSendPing();
        }
        else if (eventCode == Net.Events.SecurityReply)
        {
            try
            {
                Net.Log("NC2: SecurityReply");
                Pump.temp.Unpack(data, data.Length);

                int rcvKey = Pump.temp.ReadInt();
                if (rcvKey == myKey)
                {
                    Timing.CallDelayed(ConnectionDelaySecs, Client_CheckSecurity2);
                }
                else
                {
                    Net.Log("NC2: Wrong key from master.");
                }
            }
            catch { }
        }
        else if (eventCode == Net.Events.Add_Player)
        {
            Pump.temp.Unpack(data, data.Length);
            // Field order (key, sender id, nick, ticket, team byte) must match what the server
            // writes for Add_Player. The local joinTeam hides the static field.
            int key = Pump.temp.ReadInt();
            ushort sender = Pump.temp.ReadUShort();
            string nick = Pump.temp.ReadStringUTF8();
            string sessionticket = Pump.temp.ReadStringUTF8();
            byte joinTeam = (byte)Pump.temp.ReadByte();
            EventAggregator.Publish(
                EventAggregator.Events.NET_GlobalPlayerConnection,
                new GlobalPlayerConnectionEvent(
                    this.gameObject,
                    new ConnectionProps(sender, nick, sessionticket),
                    joinTeam
                )
            );
        }
        else if (eventCode == Net.Events.Ping)
        {
            Pump.temp.Unpack(data, data.Length);
            int ping = GetPing(Pump.temp);
            Debug.Log(ping);

            ClientSendPing();
        }
        else if (eventCode == Net.Events.Caches)
        {
            Pump.temp.Unpack(data, data.Length);
            Caches.instance.Receive_Sync(Pump.temp);

            //ask master for more if there is any.
            Client_ConfirmData();
        }
        else if (eventCode == Modifiers.instance.e.networkEvent)
        {
            Client_ConfirmData();
        }
        else if (eventCode == cycle.e.networkEvent)
        {
            Client_ConfirmData();
        }
        else if (eventCode == ObjectSettings.instance.e.networkEvent)
        {
            Client_ConfirmData();
        }
        else if (eventCode == RulesSettings.instance.e.networkEvent)
        {
            Client_ConfirmData();
        }
        else if (eventCode == LevelSettings.instance.e.networkEvent)
        {
            Client_ConfirmData();
        }
    }

    //Master side - client sending messages
    private void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
    {
        if (Kicking.IsPlayerKicked(senderId))
        {
            Debug.Log("kicked already dropping message");
            return;
        }

        if (eventCode == Net.Events.GreetReply)
        {
            try
            {
                Net.Log("NC2: GreetReply");
                Pump.temp.Unpack(data, data.Length);
                int rcvKey = Pump.temp.ReadInt();
                // The key and nick are read before CheckKey because they come first in the packet.
                // The remaining fields are read only after the key passes.
                string rcvNick = Pump.temp.ReadStringUTF8();

                if (!CheckKey(rcvKey, senderId, Net.Events.None))
                    if (Master_Kick(senderId, 2))
                        return;

                // update client info
                string ticket = Pump.temp.ReadStringASCII();

                // Tickets shorter than 5 characters are rejected. That includes the empty ticket
                // the client sends when it has no login.
                if (ticket.Length < 5)
                    if (Master_Kick(senderId, 25))
                        return;

                if (Pump.temp.ReadStringASCII() != SystemFunctions.GetGameName())
                    if (Master_Kick(senderId, 26))
                        return;

                if (Pump.temp.ReadStringASCII() != SystemFunctions.GetVersion())
                    if (Master_Kick(senderId, 27))
                        return;

                // This indexer runs only when the entry exists, or when a kick was refused after
                // CheckKey failed.
                SecurityData sd = securities[senderId];
                sd.nick = rcvNick;
                sd.sessionticket = ticket;
                // Recording GreetReply here is what lets the following Security message pass
                // CheckKey.
                sd.lastEvent = eventCode;

                if (!ValidateLocalhostClients && GameServer.instance.IsClientLocalhost(sd.client))
                {
                    sd.validated = true;
                }
                else
                {
                    if (sd.sessionticket.Length < 4)
                    {
                        Debug.Log("NC: Clients Session Ticket is wrong " + sd.sessionticket);
                        if (Master_Kick(senderId, 28))
                            return;
                    }
                    else
                    {
                        // Validation is asynchronous. OnClientValidateResult sets validated later,
                        // and SendGameData waits for it.
                        FindObjectOfType<DedicatedServerRegister>()
                            .ValidateClient(ticket, OnClientValidateResult);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Log(
                    "NC: Exception caught. Packet corrupted? Dropping."
                );
                Debug.LogWarning(ex.Message ?? "");
                Master_Kick(senderId, 3);
            }
        }
        else if (eventCode == Net.Events.Security)
        {
            try
            {
                Net.Log("NC2: Security");
                Pump.temp.Unpack(data, data.Length);
                int rcvKey = Pump.temp.ReadInt();

                if (!CheckKey(rcvKey, senderId, Net.Events.GreetReply))
                    if (Master_Kick(senderId, 4))
                        return;

                // security check
                List<Security.MD5Tuple> rcvFilesMd5 = new List<Security.MD5Tuple>();
                int rcvCountFilesMd5 = Pump.temp.ReadInt();
                // Valid counts are 1 to maxFilesToCheck (190 by default). A count of 0 or 191 is
                // kicked with code 6.
                if (rcvCountFilesMd5 < 1 || rcvCountFilesMd5 > maxFilesToCheck)
                {
                    Debug.Log(
                        "NC: Too many or too few project files to check. Dropping. "
                            + rcvCountFilesMd5
                    );
                    if (Master_Kick(senderId, 6))
                        return;
                }

                // readd files
                for (int i = 0; i < rcvCountFilesMd5; i++)
                {
                    Security.MD5Tuple t = new Security.MD5Tuple();
                    // The OS travels as an int and is narrowed to a byte before the enum cast.
                    t.system = (Security.OS)(byte)Pump.temp.ReadInt();
                    t.file = Pump.temp.ReadStringASCII();
                    t.MD5 = Pump.temp.ReadLong();
                    rcvFilesMd5.Add(t);
                }

                List<Security.MD5Tuple> masterList = null;
                //client tells what system he is using, so we decode the data
                Security.OS rcvSystem =
                    rcvFilesMd5.Count > 0 ? rcvFilesMd5[0].system : Security.OS.Count;
                switch (rcvSystem)
                {
                    case Security.OS.Windows:
                        masterList = windowsFilesMD5;
                        break;
                    case Security.OS.Linux:
                        masterList = linuxFilesMD5;
                        break;
                    default:
                        masterList = macFilesMD5;
                        break;
                }

                if (!Security.HasMD5ListSameElements(masterList, rcvFilesMd5))
                {
                    Debug.Log(
                        "NC: Client has different project files. Dropping. "
                            + rcvCountFilesMd5
                            + " system "
                            + rcvSystem
                    );
                    if (Master_Kick(senderId, 7))
                        return;
                }

                // Recording Security here is what lets Security2 pass CheckKey.
                securities[senderId].lastEvent = eventCode;
                Master_ReplyCheckSecurity(rcvKey, senderId);
            }
            catch (Exception ex)
            {
                Debug.Log(
                    "NC2: Exception caught. Packet corrupted? Dropping."
                );
                Debug.LogWarning(ex.Message ?? "");
                Master_Kick(senderId, 8);
            }
        }
        else if (eventCode == Net.Events.Security2)
        {
            try
            {
                Debug.Log("NC3: Security2");
                Pump.temp.Unpack(data, data.Length);

                int rcvKey = Pump.temp.ReadInt();
                if (!CheckKey(rcvKey, senderId, Net.Events.Security))
                    if (Master_Kick(senderId, 9))
                        return;

                int rcvInjection = Pump.temp.ReadInt();
                int rcvSpeedHack = Pump.temp.ReadInt();
                int rcvCheating = Pump.temp.ReadInt();
                // The three detector flags are read in the same order the client writes them.
                int rcvDetectorsCount = rcvInjection + rcvSpeedHack + rcvCheating;
                List<string> assemblies = Security.GetAssembliesList();
                List<string> rcvAssemblies = new List<string>();
                int rcvCountAssemblies = Pump.temp.ReadInt();
                // Only the upper bound is checked here. Zero assemblies reads nothing and is then
                // compared with the server's list.
                if (rcvCountAssemblies > maxFilesToCheck)
                {
                    Net.Log(
                        "NC3: Too many assemblies to check. Dropping. " + rcvCountAssemblies
                    );
                    if (Master_Kick(senderId, 11))
                        return;
                }
                for (int i = 0; i < rcvCountAssemblies; i++)
                {
                    rcvAssemblies.Add(Pump.temp.ReadStringASCII());
                }
                if (!Security.IsStringListSame(rcvAssemblies, assemblies))
                {
                    Net.Log("NC3: Client has an unknown assembly. Dropping.");
                    if (Master_Kick(senderId, 12))
                        return;
                }
                Master_ReplyCheckSecurity2(true, rcvKey, senderId);
            }
            catch (Exception ex)
            {
                Debug.Log(
                    "NC3: Exception caught. Packet corrupted? Dropping."
                );
                Debug.LogWarning(ex.Message ?? "");
                Master_Kick(senderId, 15);
            }
        }
        else if (eventCode == Net.Events.Ping)
        {
            // Reads the ping byte into lastGotState and sends it straight back.
            Pump.temp.Unpack(data, data.Length);
            GetPing(Pump.temp);
            ServerSendPing(lastGotState);
        }
        else if (eventCode == Net.Events.ConfirmData)
        {
            // Confirmations from clients without an entry (already added, or not yet greeted) are
            // ignored.
            if (securities.ContainsKey(senderId))
            {
                securities[senderId].gameDataState++;
                Debug.Log("gameDataState " + securities[senderId].gameDataState);
            }
        }
    }

    private void ClientSendPing()
    {
    }

    /// <summary>
    /// Writes the single state byte and sends it unreliably, with SendFlags.None.
    /// </summary>
    private void ServerSendPing(byte s)
    {
        //for all generating states send pongs back
        Pump.temp.Clear();
        Pump.temp.WriteByte(s);

        GameServer.instance.Send(Net.Events.Ping, Pump.temp.Pack(), Net.SendFlags.None);
    }

    /// <summary>
    /// Always reads the byte into lastGotState. The server returns 0. A client returns the round
    /// trip in milliseconds from stateTimes and removes the entry so it is measured once. Example:
    /// sent at 12.300 s and received at 12.345 s gives 45.
    /// </summary>
    private int GetPing(BitPacker state)
    {
        //store the last Event packet we got

        lastGotState = state.ReadByte();
        if (Net.IsServer)
            return 0;

        float time;

        if (stateTimes.TryGetValue(lastGotState, out time))
        {
            stateTimes.Remove(lastGotState);

            //clients get pings in return to their ping
            return (int)Mathf.Round((Time.realtimeSinceStartup - time) * 1000);
        }

        // A byte with no recorded send time gives a warning and 0.
        Debug.LogWarning("GetPing: State not found " + lastGotState);

        return 0;
    }

    /// <summary>
    /// Does nothing with security checks off or on localhost. The lists are cleared first, so a
    /// repeated call does not duplicate entries.
    /// </summary>
    public void CalcChecksums()
    {
        if (!Global.Security_Checks || Net.IsLocalhost)
            return;

        Security.OS system = Security.GetSystem();

        mySystemFilesMD5.Clear();
        windowsFilesMD5.Clear();
        linuxFilesMD5.Clear();
        macFilesMD5.Clear();

        if (!Net.IsDedicated)
        {
            // A non-dedicated instance computes its own list for the client message and copies it
            // into the list for the OS it is running on.
            mySystemFilesMD5.AddRange(Security.GetProjectFilesMD5List(Security.OS.Windows));
            if (system == Security.OS.Windows)
            {
                windowsFilesMD5.AddRange(mySystemFilesMD5);
            }
            else if (system == Security.OS.Linux)
            {
                linuxFilesMD5.AddRange(mySystemFilesMD5);
            }
            else if (system == Security.OS.Mac)
            {
                macFilesMD5.AddRange(mySystemFilesMD5);
            }
        }
        else
        {
            // A dedicated server downloads one checksum file per OS for its own version and
            // test/release channel. Each list stays empty until its callback runs.
            if (Net.IsEditor)
                return;

            Update u = FindObjectOfType<Update>();
            string url =
                "http://update.example/soldat2/md5/"
                + (Global.Test ? "test" : "release")
                + "/"
                + SystemFunctions.GetVersion()
                + "/files_";
            u.GetDataFromWWW(url + Security.GetSystemName(Security.OS.Windows) + ".md5", GetWindowsFiles);
            u.GetDataFromWWW(url + Security.GetSystemName(Security.OS.Linux) + ".md5", GetLinuxFiles);
            u.GetDataFromWWW(url + Security.GetSystemName(Security.OS.Mac) + ".md5", GetMacFiles);
        }
    }

    /// <summary>
    /// Saves the downloaded Windows data to the checksums file, then appends the entries read back
    /// with checksum_key into windowsFilesMD5.
    /// </summary>
    private void GetWindowsFiles(byte[] data)
    {
        Security.WriteChecksumsFileFromData(Security.OS.Windows, data);
        Security.AppendEncryptedMD5sFromFile(windowsFilesMD5, Security.OS.Windows, checksum_key);
    }

    /// <summary>
    /// Same as GetWindowsFiles, for Linux and linuxFilesMD5.
    /// </summary>
    private void GetLinuxFiles(byte[] data)
    {
        Security.WriteChecksumsFileFromData(Security.OS.Linux, data);
        Security.AppendEncryptedMD5sFromFile(linuxFilesMD5, Security.OS.Linux, checksum_key);
    }

    /// <summary>
    /// Same as GetWindowsFiles, for Mac and macFilesMD5.
    /// </summary>
    private void GetMacFiles(byte[] data)
    {
        Security.WriteChecksumsFileFromData(Security.OS.Mac, data);
        Security.AppendEncryptedMD5sFromFile(macFilesMD5, Security.OS.Mac, checksum_key);
    }
}
