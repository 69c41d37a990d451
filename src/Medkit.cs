/*
 * A health pickup. On the server, a target below maxHealth times its default health triggers an
 * RPC with its new health. Each client applies that value, shows the healed amount on the health
 * bar and flashes green for the local player.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UnityEngine;

public class Medkit : Powerup
{
	[JsonProperty("HealAmount")] public ObscuredFloat healAmount = 1f;
	[JsonProperty("MaxHealth")] public ObscuredFloat maxHealth = 2f;

	[JsonProperty("HealSound")] public string healSound = "Medkit:Pickup:Big";
	[JsonProperty("SpawnSound")] public string spawnSound = "Medkit:Spawn";

	void Start()
	{
		UberAudio.AudioManager.Instance.Play(spawnSound, this.gameObject);
	}

	public override bool Master_DoPowerup(GameObject go)
	{
		if (!Net.IsServer || !enabled)
		{
			return false;
		}
		StandardObject standard = go.GetComponent<StandardObject>();
		if (standard.Health < standard.defaultHealth * maxHealth)
		{
			// client prediction
			enabled = false;

			// Both the heal and the cap scale with defaultHealth. For example, default 100, health
			// 150, heal 1 and max 2 give min(200, 250) = 200.
			NetworkRPC.Call(this, "RPC_Heal", standard.net.Id, Mathf.Min(standard.defaultHealth * maxHealth, standard.Health + standard.defaultHealth * healAmount));
			Prefabs.instance.Master_Destroy(gameObject);
		}
		return true;
	}

	[PunRPC]
	void RPC_Heal(ushort viewId, float newHealth)
	{
		GameObject target = NetworkObject.GetGameObjectFromId(viewId);
		StandardObject standard = target.GetComponent<StandardObject>();

		float lastHealth = standard.Health;
		standard.SetHealth(newHealth);
		// Measured after SetHealth, so the bar and the flash reflect the change that was actually
		// applied.
		float healed = standard.Health - lastHealth;

		UberAudio.AudioManager.Instance.Play(healSound, this.gameObject);

		HealthBar hb = standard.gameObject.GetComponentInChildren<HealthBar>();
		if (hb)
		{
			hb.Show(-healed, false);
		}

		if (standard.GetPlayer() && standard.GetPlayer().IsLocal())
		{
			Color color = Color.green;
			color.a = Mathf.Min(1f, healed);
			GameCamera.instance.Flash(color);
		}
	}
}
