/*
 * Grows whatever collects it. On the server, the powerup is disabled and destroyed, and an RPC is
 * sent that adds a fixed amount to each axis of the target's local scale. The RPC also adds a glow
 * and a sound, and a yellow camera flash for the local player.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UnityEngine;

public class Agar : Powerup
{
	[JsonProperty("ScaleAmount")] public float scaleAmount = 0.1f;
	public string growSound;
	public string spawnSound;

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

		// client prediction
		enabled = false;

		// The added scale is proportional to the powerup's own x scale. For example, a
		// localScale.x of 2 with scaleAmount 0.1 adds 0.2 to every axis of the target.
		NetworkRPC.Call(this, "RPC_Grow", standard.net.Id, transform.localScale.x * scaleAmount);
		Prefabs.instance.Master_Destroy(gameObject);

		return true;
	}

	[PunRPC]
	void RPC_Grow(ushort viewId, float scaleAdd)
	{
		GameObject target = NetworkObject.GetGameObjectFromId(viewId);

		// scale the object
		Vector3 s = target.transform.localScale;
		s.x += scaleAdd;
		s.y += scaleAdd;
		s.z += scaleAdd;
		target.transform.localScale = s;

		GlowObject.SetObjectGlow(target, Color.yellow, 0.5f);
		UberAudio.AudioManager.Instance.Play(growSound, this.gameObject);
		StandardObject standardObject = target.GetComponent<StandardObject>();
		if (standardObject && standardObject.GetPlayer() && standardObject.GetPlayer().IsLocal())
		{
			Color color = Color.yellow;
			// The flash opacity equals the added scale, capped at fully opaque.
			color.a = Mathf.Min(1f, scaleAdd);
			GameCamera.instance.Flash(color);
		}
	}
}
