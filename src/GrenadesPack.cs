/*
 * A grenade pickup. On the server, a gostek below its grenade maximum disables and destroys the
 * pack and sends an RPC carrying its new, capped count. Each receiving client applies that count,
 * plays a pickup sound and shows a green flash for the local player.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UnityEngine;

public class GrenadesPack : Powerup
{
	[JsonProperty("GrenadesAmount")] public ObscuredInt grenadesAmount = 3;
	[JsonProperty("PickupSound")] public string pickupSound = "Medkit:Pickup:Big";
	[JsonProperty("SpawnSound")] public string spawnSound = "Medkit:Spawn";

	public override bool Master_DoPowerup(GameObject go)
	{
		if (!Net.IsServer || !enabled)
		{
			return false;
		}
		GostekGrenade grenade = go.GetComponent<GostekGrenade>();
		if (grenade && grenade.grenadesAmount < grenade.grenadesMax)
		{
			// client prediction
			enabled = false;

			// The count is capped both here and in RPC_Take. For example, with a max of 5, a
			// holding of 4 and a pack of 3, this sends min(5, 7) = 5.
			NetworkRPC.Call(this, "RPC_Take", go.GetComponent<NetworkObject>().Id, Mathf.Min(grenade.grenadesMax, grenade.grenadesAmount + grenadesAmount));

			Prefabs.instance.Master_Destroy(gameObject);
		}
		return true;
	}

	[PunRPC]
	void RPC_Take(ushort gostekId, int newGrenadesAmount)
	{
		GameObject target = NetworkObject.GetGameObjectFromId(gostekId);
		if (target)
		{
			GostekGrenade grenade = target.GetComponent<GostekGrenade>();
			if (grenade)
			{
				UberAudio.AudioManager.Instance.Play(pickupSound, this.gameObject);

				grenade.grenadesAmount = Mathf.Min(grenade.grenadesMax, newGrenadesAmount);
				if (grenade.standard.GetPlayer() && grenade.standard.GetPlayer().IsLocal())
				{
					Color color = new Color(0f, 0.5f, 0f);
					color.a = 0.5f;
					GameCamera.instance.Flash(color);
				}
			}
		}
		else
		{
			Debug.LogWarning("Gostek for grenade not found " + gostekId);
		}
	}
}
