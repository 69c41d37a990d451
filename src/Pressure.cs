using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class Pressure : CollisionGather
{
	[JsonProperty("CollisionForceTransfer")] public float collisionForceTransfer = 1f;	// Distribute mass in pressure
	[JsonProperty("PressureLayer")] public LayerMask pressureLayer = 0;
	[HideInInspector] public bool recursed = false;

	// Make sure that layers are taken into account for collisions
	protected override void Awake()
	{
		base.Awake();
		// Pressure neighbours must be gathered too, so their layers are merged into the collision
		// mask.
		collisionLayer = collisionLayer | pressureLayer;
	}

	protected override void FixedUpdate()
	{
		base.FixedUpdate();
		// Cleared every physics step so each step's mass sum starts fresh.
		recursed = false;
	}

	static readonly System.Collections.Generic.List<Pressure> visited = new System.Collections.Generic.List<Pressure>();

	/// <summary>
	/// Sums this body's mass, scaled by the transfer factor, with everything stacked on it in the
	/// pressure layer. A body already visited in the current query adds 0, so cycles end; e.g. mass 2, factor
	/// 0.5, one neighbour of mass 3 with no Pressure gives 4.
	/// </summary>
	public static float GetCollectiveMass(Rigidbody2D body)
	{
		float ret = Sum(body);
		foreach (var p in visited)
			if (p) p.recursed = false;
		visited.Clear();
		return ret;
	}

	static float Sum(Rigidbody2D body)
	{
		var pressure = body.GetComponent<Pressure>();
		var ret = body.mass;
		if (pressure != null)
		{
			if (pressure.recursed) return 0;
			pressure.recursed = true;
			visited.Add(pressure);
			ret = body.mass * pressure.collisionForceTransfer;

			foreach (var pair in pressure.collided)
			{
				var other = pair.Value;
				if (other.collider && Helper.IsInLayer(pressure.pressureLayer, other.collider.gameObject.layer))
				{
					ret += Sum(other.body);
				}
			}
		}
		return ret;
	}
}
