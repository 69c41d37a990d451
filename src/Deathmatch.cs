/*
 * Runs a free-for-all match. Update shows each client the timer and the local player's gap to the
 * leader, and it ends the match when the leader reaches the score limit. When useBarriers is set,
 * Start creates two barriers and FixedUpdate moves them inward from the map's sides as match time
 * passes. Impact events are rescaled by the size of the hit object, so with a positive
 * agarDamageScale larger targets take less damage.
 */
using Newtonsoft.Json;
using UnityEngine;

[RequireComponent(typeof(Match))]
[DisallowMultipleComponent]
public class Deathmatch : Modifiable
{
    [JsonProperty("UseBarriers")]
    public bool useBarriers = false;

    Match match;
    MapBarriers barriers;
    MatchEffects matchEffects;

    float lastCheck;

	/// <summary>
	/// Seconds added to the match length in the barrier factor, so the barriers stop short of
	/// meeting when time runs out.
	/// </summary>
	[JsonProperty("MinimumBarrierSpace")]
	public float minimumBarrierSpace = 20.0f;

    [JsonProperty("AgarDamageScale")]
    public float agarDamageScale = 2.0f;

	void Awake()
	{
		EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
		EventAggregator.AddListener(EventAggregator.Events.Impact, OnImpact);
    }

	void OnDestroy()
	{
		EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
		EventAggregator.RemoveListener(EventAggregator.Events.Impact, OnImpact);
    }

	void Start()
    {
        this.match = GetComponent<Match>();
        this.matchEffects = GetComponent<MatchEffects>();

        Map map = Map.instance;
        this.barriers = map.GetComponent<MapBarriers>();

        if(useBarriers)
        {
            // One barrier starts at the origin and one at the map's right bound, turned 180
            // degrees; UpdateBarriers writes their targets as index 0 and 1 in that order.
            this.barriers.AddBarrier(Vector2.zero, 0.0f);
            this.barriers.AddBarrier(new Vector2(map.bounds.max.x, 0.0f), 180.0f);
            UpdateBarriers();
        }

        // The top barrier is switched off whether or not the side barriers are used.
        barriers.topBarrier.SetActive(false);
    }

    void FixedUpdate()
    {
        // Barriers are updated at most once every 0.5 seconds of game time.
        if(Time.time-lastCheck > 0.5f)
        {
            UpdateBarriers();
            lastCheck = Time.time;
        }
    }


    void Update()
    {
        // A dedicated server skips all the HUD work below.
        if (Net.IsDedicated)
            return;

        if (Players.instance && Scoreboard.instance && Scoreboard.instance.sortedPlayers != null)
        {
            string text = Scoreboard.instance.timeText.text;

            if (match.state == MatchState.Ended && Scoreboard.instance.sortedPlayers.Count > 1)
            {
                Player firstPlace = Scoreboard.instance.sortedPlayers[0];
                Player secondPlace = Scoreboard.instance.sortedPlayers[1];

                // Rankings come from the scoreboard's sorted list, first place at index 0; equal
                // scores for the top two show a tie.
                if ((int)firstPlace.props["score"] == (int)secondPlace.props["score"])
                {
                    text = "IT'S A TIE!";
                }
                else
                {
                    text = firstPlace.nick + " WON THE GAME!";
                }
                HUD.instance.Notify(text, Color.yellow, match.endGameSecs);
            }
            else if (match.state == MatchState.InProgress && Scoreboard.instance.sortedPlayers.Count > 1)
            {
                text = Scoreboard.instance.timeText.text;
                text += "   ";

                Player localPlayer = Players.instance.GetLocalPlayer();

                Player firstPlace = Scoreboard.instance.sortedPlayers[0];
                Player secondPlace = Scoreboard.instance.sortedPlayers[1];

                int leaderScore = (int)firstPlace.props["score"];

                // Until the leader has scored, only the timer is shown.
                if (leaderScore > 0)
                {
                    // Example: leader 10, local player 7 and second place 8 give points 3 and "-3
                    // to lead". A local leader at 10 against 8 gets a gap of 2 and "+2 leading"; a
                    // leader tied with second place shows "tie for lead".
                    int points = leaderScore - (int)localPlayer.props["score"];
                    int secondPlaceGap = leaderScore - (int)secondPlace.props["score"];

                    if (points == 0)//Then must be leader
                    {
                        if (localPlayer == firstPlace && secondPlaceGap > 0)
                        {
                            text += "+" + secondPlaceGap;
                            text += " leading";
                        }
                        else
                        {
                            text += " tie for lead";
                        }
                    }
                    else
                    {
                        text += " -" + points + " to lead";
                    }

                    //End game
                    if (match.scoreLimit > 0)
                    {
                        // The end check uses exact equality, and a scoreLimit of 0 or less turns
                        // it off.
                        if (leaderScore == match.scoreLimit)
                        {
                            match.endCondition = true;
                            HUD.instance.Notify(firstPlace.nick + " WON THE GAME!", Color.yellow, match.endGameSecs);
                            // The Win sound plays only for the local player in first place.
                            matchEffects.endSound = (firstPlace.IsLocal()) ? "Orchestral:Win" : "Orchestral:Lose";
                        }
                    }
                }

                HUD.instance.Status(text);
            }
        }
    }

    void UpdateBarriers()
    {
        if(useBarriers)
        {
            // Outside play, or with a match length near zero, the barriers are turned off.
            if(match.state != MatchState.InProgress || match.matchSecs < 0.01f)
            {
                barriers.SetOn(false);
                return;
            }


            Vector2 target;

            float width = Map.instance.bounds.size.x * 1.0f;
            // Example: width 100, matchSecs 60 and space 20. At 40 s the factor is 40/80 = 0.5, so
            // targets sit at x 25 and x 75; at 60 s the factor is 0.75, giving x 37.5 and 62.5.
            float factor = match.GetSecsElapsed() / (match.matchSecs + minimumBarrierSpace);

            barriers.SetOn(true);

            target.x = (width / 2.0f) * factor;
            target.y = 0.0f;
            barriers.targets[0] = target;
            target.x = width - (width / 2.0f) * factor;
            target.y = 0.0f;
            barriers.targets[1] = target;
		}
    }

	void OnDied(IGameEvent e)
	{
		GlobalDieEvent ev = e as GlobalDieEvent;
		Controls controls = ev.Sender.GetComponent<Controls>();
	}

	void OnImpact(IGameEvent e)
	{
        if (this == null)
            return;

        // Size is read from the root transform of the hit object, so a hit on any child uses the
        // whole object's scale.
        GlobalImpactEvent ev = e as GlobalImpactEvent;

        // Damage is divided per axis by 1 + scale·(size − 1). A unit-size target takes full
        // damage; at scale 2 and size 1.5 on both axes the divisor is 2·2 = 4. Sizes below 1 raise
        // damage, and a size of 0.5 at scale 2 makes a factor zero.
        // A factor that is not positive leaves the damage unscaled.
        float factorX = 1.0f + agarDamageScale * (ev.Data.hit.transform.root.localScale.x - 1.0f);
        float factorY = 1.0f + agarDamageScale * (ev.Data.hit.transform.root.localScale.y - 1.0f);
        if (factorX > 0.0f && factorY > 0.0f)
            ev.Data.damage /= factorX * factorY;
	}
}
