/*
 * Holds a rule set's JSON-loaded name, description, level prefixes and bot-management flag, and
 * publishes RULES_PLAYED when started in the editor.
 */
using Newtonsoft.Json;
using UnityEngine;

public class RulesSetup : Modifiable
{
    [JsonProperty("Name")]
    public string rulesName;

    [JsonProperty("Description")]
    public string description;

    [JsonProperty("LevelsPrefixes")]
    public string[] levelsPrefixes;

    [JsonProperty("CanManageBots")]
    public bool canManageBots = true;

    public Sprite icon;

    void Start()
    {
        if (Net.IsEditor)
            EventAggregator.Publish(EventAggregator.Events.RULES_PLAYED, new BaseGameEvent(gameObject));
    }
}
