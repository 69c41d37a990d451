using UnityEngine;

/// <summary>
/// Rich presence on Discord. No Discord client is reached from here; the dedicated server switches it off.
/// </summary>
public class DiscordIntegration : MonoBehaviour {
}
