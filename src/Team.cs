/*
 * Holds a team number for a networked object and applies its visual side. When the number's parity
 * changes, listed transforms are rescaled by mirrorScale and team materials are swapped. The
 * number arrives through creation data or from the assigned player's "team" property, and can be
 * copied down to child Team components. Team comparisons and colors depend on a Teams object,
 * taken from Players at Awake and replaced when rules reload.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;

[Serializable]
public class TeamEvent : UnityEvent<Team> { }

public class Team : Modifiable
{
    [NonSerialized]
    public TeamEvent OnTeamChanged = new TeamEvent();
    [SerializeField]
    private int number;
    public bool applyToChildren;
    public Transform[] mirrored;
    public Vector3 mirrorScale;
    public Material[] teamsMaterials;
    [NonSerialized]
    public bool teamsGame;
    [NonSerialized]
    public Teams teams;
    public int Number
    {
        get { return number; }
        // Mirror and ChangeMaterials compare against the old number, so both must run before it is
        // assigned. GetComponentsInChildren includes this component, so it is skipped. The child
        // setters return on an equal value, which ends the spread.
        set
        {
            if (number == value) return;
            ChangeMaterials(value);
            Mirror(value);
            number = value;
            OnTeamChanged.Invoke(this);

            if (applyToChildren)
            {
                Team[] teams = GetComponentsInChildren<Team>();
                for (int i = 0; i < teams.Length; i++)
                {
                    if (teams[i] != this)
                        teams[i].Number = value;
                }
            }
        }
    }

    Controls controls;
    private void Awake()
    {
        teams = Players.instance ? Players.instance.teams : null;
        EventAggregator.AddListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);
        NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData); // must be first
        controls = GetComponent<Controls>();
        if (controls)
            controls.Assigned.AddListener(OnPlayerAssigned);
    }

    private void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);
    }

    private void OnRulesLoaded(IGameEvent e) {
        if (this == null) return;

        teams = e.Sender.GetComponent<Teams>();
    }

    /// <summary>
    /// Indexes the Teams list by number; when the number is out of range or there is no Teams, the
    /// color is white.
    /// </summary>
    public Color GetColor()
    {
        if (teams && Number.IsBetween(0, teams.teams.Count - 1))
            return teams.teams[Number].color;
        else
            return Color.white;
    }

    /// <summary>
    /// Always false outside a teams game; otherwise looks for a Team on obj or its parents.
    /// </summary>
    public bool IsSameTeamAs(GameObject obj)
    {
        if (IsTeamsGame())
        {
            Team nt = obj.GetComponentInParent<Team>();
            if (nt) {
                return nt.number == number;
            }
            return false;
        }

        return false;
    }

    public bool IsSameTeamAs(Team t)
    {
        return IsTeamsGame() && t.number == number;
    }

    public bool IsTeamsGame()
    {
        return teams && teams.IsTeamsGame();
    }

    void OnPlayerAssigned(Player player)
    {
        Number = (int)player.props["team"];
    }


    /// <summary>
    /// Only a parity change rescales: going from 0 to 3 multiplies each scale by mirrorScale, while
    /// 1 to 3 does nothing. Two changes multiply by it twice, so a mirrorScale of (-1, 1, 1)
    /// restores the original scale.
    /// </summary>
    void Mirror(int newNumber)
    {
        if (newNumber % 2 != number % 2)
        {
            foreach (Transform mir in mirrored)
            {
                Vector3 scale = mir.localScale;
                scale.Scale(mirrorScale);
                mir.localScale = scale;
            }
        }
    }

    void ChangeMaterials(int newNumber)
    {
        // Needs at least two materials. The parity of newNumber selects the entry in
        // teamsMaterials.
        if (teamsMaterials == null ||  teamsMaterials.Length < 2 || newNumber % 2 == number % 2) return;
        MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();

        foreach (MeshRenderer rd in renderers)
        {
            // The whole array is rebuilt and assigned because sharedMaterials returns a copy. The
            // loop re-reads it, so later slots see the replaced material.
            for (int i = 0; i < rd.sharedMaterials.Length; i++)
            {
                if (rd.sharedMaterials[i] == teamsMaterials[0] || rd.sharedMaterials[i] == teamsMaterials[1])
                {
                    System.Collections.Generic.List<Material> list = new System.Collections.Generic.List<Material>();
                    for (int j = 0; j < rd.sharedMaterials.Length; j++)
                        list.Add(rd.sharedMaterials[j]);
                    list[i] = teamsMaterials[newNumber % 2];
                    rd.sharedMaterials = list.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Numbers are sent as one byte, so only 0 to 255 survive the trip.
    /// </summary>
    public void WriteCreateData(BitPacker cd){
        cd.WriteByte((byte)number);
    }

    /// <summary>
    /// The assigned player's team property wins over the number that was sent.
    /// </summary>
    public void ReadCreateData(BitPacker cd){
        int pl = cd.ReadByte();

        Number = (controls && controls.player) ? (int)controls.player.props["team"] : pl;
    }

}
