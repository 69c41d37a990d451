/*
 * Gives each bot announced by a BotAssigned event a HumanBrain configured with the serialized
 * decision list. Its aim dispersion and reaction time are scaled by global settings and by
 * difficulty.
 */
using UnityEngine;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class BotsModifier : Modifiable
{
    [JsonProperty("BotDecisions")]
    public string[] botDecisions = new string[] { "CaptureBase", "EngageGun", "Danger", "GrabPowerup", "Cover", "ThrowGrenade" };

    void Awake()
	{
        EventAggregator.AddListener(EventAggregator.Events.BotAssigned, OnBotAssigned);
    }

    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.BotAssigned, OnBotAssigned);
    }

    void OnBotAssigned(IGameEvent e)
    {
		if (this == null)
			return;

		HumanBrain h = e.Sender.AddComponent<HumanBrain>();
        if (h)
        {
            h.decisions = botDecisions;

            float bonus = 1f;

			// The multiplier is 2 at difficulty 0, 1 at 1, 0.5 at 2, 0 from 3 up, and stays 1 for
			// negatives. With dispersion 4, scale 1 and difficulty 2, dispersion becomes 2.
			if (Bots.instance.difficulty == 0)
				 bonus = 2f;
            else if (Bots.instance.difficulty == 1)
                bonus = 1;
            else if (Bots.instance.difficulty == 2)
                bonus = 0.5f;
            else if (Bots.instance.difficulty >= 3)
                bonus = 00.0f;

            h.aimDispersion *= GameplaySettings.instance.botsAimDispersionScale * bonus;
			h.reactionTimeSecs *= GameplaySettings.instance.botsReactionTimeScale * bonus;
        }
    }
}
