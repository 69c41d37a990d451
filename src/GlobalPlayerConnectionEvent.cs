/*
 * Event payload that carries a connecting player's id, nick and account together with a team
 * number; both properties are set once by the public constructor and are read-only afterward.
 */
using UnityEngine;

public struct ConnectionProps {
    public ushort id;
    public string nick;
    public string account;
    public ConnectionProps(ushort id, string nick, string account) {
        this.id = id;
        this.nick = nick;
        this.account = account;
    }
}

public class GlobalPlayerConnectionEvent : BaseGameEvent {
    public ConnectionProps Props { get; private set; }
    public int Team { get; private set; }
    public GlobalPlayerConnectionEvent(GameObject sender, ConnectionProps props, int team) : base(sender) {
        Props = props; Team = team;
    }
    private GlobalPlayerConnectionEvent() : base() { }
}
