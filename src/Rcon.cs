/*
 * Adds remote console commands: the local console gains rcon with zero to three words, which a
 * privileged client sends to the server as one UTF-8 string. The server checks the sender's
 * security level against its own player list, runs the text through DevConsole and sends back the
 * returned command text, which the client prints with an [rcon] prefix.
 */
using Beebyte.Obfuscator;
using SickDev.CommandSystem;
using SickDev.DevConsole;
using UnityEngine;

public class Rcon : MonoBehaviour
{
    void Start()
    {
        // Four overloads let the console accept the command with no, one, two or three arguments;
        // extra words are joined with single spaces before sending.
        DevConsole.singleton.AddCommand(new ActionCommand(rcon));
        DevConsole.singleton.AddCommand(new ActionCommand<string>(rcon));
        DevConsole.singleton.AddCommand(new ActionCommand<string, string>(rcon));
        DevConsole.singleton.AddCommand(new ActionCommand<string, string, string>(rcon));

        GameServer.instance.Messaged.AddListener(OnMessageFromClient);
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }

    [SkipRename]
    void rcon()
    {
        Debug.Log("Usage 'rcon [server command]'");
    }

    [SkipRename]
    void rcon(string cmd)
    {
        if (Net.IsClient)
        {
            Player plr = Players.instance.GetLocalPlayer();
            // Any security level other than Regular may send; a missing local player or a Regular
            // one falls through to the refusal message.
            if (plr && (Player.Seclev)plr.props["seclev"] != Player.Seclev.Regular)
            {
                Pump.temp.Clear();
                Pump.temp.WriteStringUTF8(cmd);
                GameClient.instance.Send(Net.Events.Rcon, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Secure);
                return;
            }
        }
        Debug.Log("Rcon: You are not privileged");
    }

    [SkipRename]
    void rcon(string cmd, string param)
    {
        rcon(cmd + " " + param);
    }

    [SkipRename]
    void rcon(string cmd, string param, string param2)
    {
        rcon(cmd + " " + param + " " + param2);
    }

    void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
    {
        switch (eventCode)
        {
            case Net.Events.Rcon:
                {
                    if (!IsPrivileged(senderId))
                    {
                        Debug.LogWarning("Rcon: Player " + senderId + " is not privileged");
                        break;
                    }
                    // Pump.temp is one shared buffer, so it is filled from the request and read,
                    // then cleared before the reply is written into it.
                    Pump.temp.Unpack(data, data.Length);
                    string cmd = Pump.temp.ReadStringUTF8();
                    string executedCommand = DevConsole.singleton.ExecuteIfCommand(cmd);
                    Pump.temp.Clear();
                    Pump.temp.WriteStringUTF8(executedCommand);
                    GameServer.instance.Send(Net.Events.Rcon, Pump.temp.Pack(), Net.SendFlags.Reliable);
                }
                break;
        }
    }

    /// <summary>
    /// Finds the player by id and grants access unless their seclev is Regular; an id not in the
    /// list is refused.
    /// </summary>
    private static bool IsPrivileged(ushort playerId)
    {
        foreach (Player plr in Players.instance.players)
        {
            if (plr != null && plr.id == playerId)
            {
                return (Player.Seclev)plr.props["seclev"] != Player.Seclev.Regular;
            }
        }
        return false;
    }

    void OnMessageFromServer(Net.Events eventCode, byte[] data)
    {
        switch (eventCode)
        {
            case Net.Events.Rcon:
                {
                    Pump.temp.Unpack(data, data.Length);
                    string message = Pump.temp.ReadStringUTF8();
                    Debug.Log("[rcon] " + message);
                }
                break;
        }
    }
}
