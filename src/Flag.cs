/*
 * A flag that animates its cloth and tracks whether it sits in its base. Awake and Start gather
 * components from the parent hierarchy, subscribe to item pick and drop events, and record the
 * start position as the base point. On each frame that is not on a dedicated server, Update
 * recomputes inbase and drives the cloth with either the carrier's velocity or a periodic wind. It
 * also rights a loose flag, pulls it toward its base and tints it with the team colour. Return
 * drops the flag from any holder and resets it at the base point.
 */
using System;
using Newtonsoft.Json;
using UberAudio;
using UnityEngine;

public class Flag : Modifiable
{
	public float uprightTorque = 10f;
	public float parentVelocityFactor = 10f;
	public float parentVelocitySmooth = 0.1f;
	public Vector3 wind = new Vector3(2, 9, 0);
	public Vector3 windRandom = new Vector3(5, 3, 0);
	public float windRandomFrequency = 5f;
	public float standingVolume = 0.8f;

	[NonSerialized] public bool safe = true;
	[NonSerialized] public bool inbase = true;
	[JsonProperty("BaseSize")] public float baseRadius = 8f;

	Vector3 parentVelocity;
	[NonSerialized] public bool carried;
	[NonSerialized] public Rigidbody2D body;
	[NonSerialized] public Collider2D col;
	[NonSerialized] public VerletCloth cloth;
	[NonSerialized] public MeshRenderer render;
	Item item;
	[NonSerialized] public Team team;
	[NonSerialized] public BaseCapture baseCapture;
	[NonSerialized] public Vector3 basePoint;
	[NonSerialized] public float triggerGuardTime;
	UberAudio.AudioEmitter sound;

	bool capturable;

	public bool Capturable
	{
		get { return capturable; }
		set
		{
			capturable = value;
			// The cloth's active state follows this flag, so cloth must be set by Awake before the
			// setter runs.
			cloth.gameObject.SetActive(capturable);
		}
	}

	void Awake()
	{
		body = GetComponentInParent<Rigidbody2D>();
		col = GetComponentInParent<Collider2D>();
		baseCapture = GetComponentInParent<BaseCapture>();
		cloth = GetComponentInChildren<VerletCloth>();
		render = cloth.GetComponent<MeshRenderer>();
		item = GetComponentInParent<Item>();
		team = GetComponentInParent<Team>();
		if (team)
		{
			team.OnTeamChanged.AddListener(OnTeamChanged);
		}
	}

	void Start()
	{
		if (item)
		{
			item.Picked.AddListener(OnItemPicked);
			item.Dropped.AddListener(OnItemDropped);
		}

		sound = UberAudio.AudioManager.Instance.Play("Cloth", gameObject, true);
		if (sound)
		{
			sound.SetVolume(standingVolume);
		}

		basePoint = transform.position;
	}

	void Update()
	{
		if (Net.IsDedicated)
		{
			return;
		}

		// Only an uncarried flag closer than baseRadius to the point recorded in Start counts as
		// in base.
		inbase = carried == false && (basePoint - transform.position).magnitude < baseRadius;
		if (carried)
		{
			var pvelocity = transform.root.GetComponentInChildren<Rigidbody2D>().velocity;
			// Wind opposes the carrier's motion. With factor 10, a carrier moving at (3,0) targets
			// (-30,0), and smoothing of 0.1 moves a tenth of the way there each frame.
			parentVelocity = Vector3.Lerp(parentVelocity, (Vector3)(-parentVelocityFactor * pvelocity), parentVelocitySmooth);
			cloth.AddWind(parentVelocity);
		}
		else
		{
			if (body)
			{
				var rf = Quaternion.FromToRotation(transform.up, Vector3.up);
				body.AddTorque(rf.z * uprightTorque);
				if (inbase)
				{
					// Moves 1% of the remaining distance per frame, so the flag eases back toward
					// its base point.
					body.position = Vector3.Lerp((Vector3)body.position, basePoint, 0.01f);
				}
			}

			var wtotal = wind + new Vector3(
				windRandom.x * Mathf.Sin(Time.time * windRandomFrequency),
				windRandom.y * Mathf.Cos(Time.time * windRandomFrequency),
				windRandom.z * Mathf.Cos(Time.time * windRandomFrequency)
			);
			cloth.AddWind(wtotal);
		}

		if (team)
		{
			render.material.SetColor("_Color", team.GetColor());
		}
	}

	float GetTeamDirection()
	{
		if (team.Number % 2 != 0)
		{
			return -1;
		}
		else
		{
			return 1;
		}
	}

	void OnItemPicked(ItemPickup holder)
	{
		carried = true;
		EventAggregator.Publish(EventAggregator.Events.FlagPicked, new BaseGameEvent(gameObject));
	}

	void OnItemDropped(ItemPickup holder)
	{
		carried = false;
	}

	void OnTeamChanged(Team team)
	{
	}

	public void Return()
	{
		var holder = transform.GetComponentInParent<ItemPickup>();
		if (holder)
		{
			holder.Drop(item, false);
		}
		transform.position = basePoint;
		transform.eulerAngles = Vector3.zero;
		body.velocity = Vector2.zero;
		body.angularDrag = 0;
		body.rotation = 0;
	}

	public static bool IsFlag(GameObject gameObject)
	{
		return MultiTagsHelperMethods.HasTag(gameObject, "Flag");
	}
}
