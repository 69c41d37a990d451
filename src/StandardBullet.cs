/*
 * Drives a pooled projectile that moves through a VerletProjectile and reacts on contact.
 * ManualStart readies the trail, records the start point and time, and hooks the verlet's ray
 * collisions to OnCollided. FixedUpdate times the bullet out, or switches it to dropping once it
 * travels a fraction of the screen width. OnCollided applies damage through Hit or Hit3D, then
 * either ricochets off ground or calls Stop, which explodes, hides the meshes and schedules Die. A
 * static dictionary maps nonzero ids to live bullets, so they can be looked up or removed by id.
 */
using MEC;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class StandardBulletEvent : UnityEvent<StandardBullet> { }

[DisallowMultipleComponent]
public class StandardBullet : Modifiable
{
	[Header("Timeout")]
	static readonly float remainDeadSecs = 0.15f;
	[PoolRestoreValue]
	public float trailTimeScale = 1;
	[PoolRestoreValue]
	public float trailWidthScale = 1;
	[PoolRestoreValue]
	public float timeOutSecs = 1; //die after x seconds

	[PoolRestoreValue]
	public bool dieOnStop = true;

    [Header("Dropping behaviour")]
    [PoolRestoreValue]
    public float dropAfterDistanceScreenPercent = 1; //drop after distance in % of screen width
	[PoolRestoreValue]
	public float dropGravityScalePercent = 1;
	[PoolRestoreValue]
	public float dropDampPercent = 1;
	[PoolRestoreValue]
    public float damageDropPercent = 1;

	[PoolRestoreValue]
	public ImpactEffectMask effectMask = ImpactEffectMask.Bullet;

	[PoolRestoreValue]
	public bool clientSideCollisionEffectOnlyIfSure = true;

	public TrailRenderer trail;
	public Gradient droppingGradient;
	/// <summary>
	/// The null check on this field makes Awake capture the trail values only once, so
	/// defaultTrailTime keeps the trail's own time rather than a value later set by ManualStart or
	/// Stop.
	/// </summary>
	Gradient defaultColorGradient;
	float defaultTrailTime;

	[PoolRestoreValue]
	bool dropping = false; //dropping behaviour on/off
	Vector3 startPos;
	/// <summary>
	/// Smoothed trail position, eased toward the bullet each LateUpdate.
	/// </summary>
	Vector3 interPos;
	float startTime;
	[PoolRestoreValue]
	bool dead = false;
	[PoolRestoreValue]
	bool ragdollHit;

	[HideInInspector]
	public float damage = 1;
	[HideInInspector]
	public float force = 50; //knock force

	[HideInInspector]
	public float knockOut = 1;
	[HideInInspector]
	public float upwardsPercent = 0;

	[HideInInspector]
	public bool onlyDead = true; //knock out only dead bodies?
	[HideInInspector]
	public Vector2 aimPos;

	/// <summary>
	/// Threshold on the dot product of the hit normal and the travel direction, used for ricochets
	/// in OnCollided.
	/// </summary>
	[HideInInspector]
	public float ricochetCoef = -0.2f;

    [PoolRestoreValue]
	[HideInInspector]
	public GameObject owner;
    [PoolRestoreValue]
    [HideInInspector]
    public Player damagePlayer; //player that made weapon to shoot bullets

	[HideInInspector]
	public StandardBulletEvent OnStop = new StandardBulletEvent();
	[HideInInspector]
	public StandardBulletEvent OnDie = new StandardBulletEvent();
	[HideInInspector]
	public ImpactEvent OnImpact = new ImpactEvent();

	VerletProjectile verlet;
	MultiTags tags;

	/// <summary>
	/// Shared by all bullets; id 0 means the bullet is not tracked.
	/// </summary>
	public static Dictionary<int, StandardBullet> bulletList = new Dictionary<int, StandardBullet>();
	[PoolRestoreValue][HideInInspector]
	public int bulletId = 0;

	void Awake()
	{
		verlet = GetComponent<VerletProjectile>();
		tags = GetComponent<MultiTags>();

		// Renderers are gathered once and re-enabled on every Awake, because Stop disables them.
		if(renderers == null)
			renderers = GetComponentsInChildren<MeshRenderer>(true);

		foreach(MeshRenderer rend in renderers)
			rend.enabled = true;

		if(trail)
		{
			var parts = trail.GetComponentsInChildren<ParticleSystem>(true);
			foreach(var ps in parts)
				ps.Clear(true);

			// The trail stays inactive and parented to the bullet until ManualStart moves it into
			// the map's temporary bullets container.
			trail.gameObject.SetActive(false);
			trail.transform.parent = transform;

			// The component is added only if absent, so repeated Awake calls don't stack copies.
			if(trail.GetComponent<SwitchOff>() == null)
			{
				SwitchOff switchOff = trail.gameObject.AddComponent<SwitchOff>();
				switchOff.afterSecs = 3f;
			}
		}
		
		if(trail  && defaultColorGradient == null)
		{
			defaultColorGradient = trail.colorGradient;
			defaultTrailTime = trail.time;
		}
    }

	/// <summary>
	/// Call this after positioning the bullet: startPos is taken from the current position and
	/// feeds both the drop distance and the platform check.
	/// </summary>
	public void ManualStart()
	{
		if (trail)
		{
			if(Map.instance)
			{
				trail.transform.parent = Map.instance.bulletsTemp;
				trail.transform.position = transform.position;
			}

			trail.gameObject.SetActive(true);
			trail.enabled = true;
			trail.emitting = true;
			trail.Clear();
			trail.AddPosition(transform.position);

			// With a default trail time of 0.2, trailTimeScale 1 and a global scale of 0.5, the
			// trail lasts 0.1 seconds.
			trail.time = defaultTrailTime * trailTimeScale * GameplaySettings.instance.bulletTrailTimeScale;
			trail.widthMultiplier = trailWidthScale * GameplaySettings.instance.bulletTrailWidthScale;
		}

		startPos = interPos = transform.position;
		startTime = Time.time;
		enabled = true;

		verlet.enabled = true;
		// Removing before adding keeps a reused bullet from registering OnCollided twice.
		verlet.RayCollided.RemoveListener(OnCollided);
		verlet.RayCollided.AddListener(OnCollided);

		Explosion explosion = GetComponent<Explosion>();
		if(explosion)
			explosion.enabled = true;

        // Clears local tags left over from a previous use.
        tags.localTagList.Clear();

        EventAggregator.Publish(EventAggregator.Events.OnBulletCreated, new BaseGameEvent(gameObject));
    }

	void OnDestroy()
	{
		// OnDie is skipped while the level is changing or the persistent objects are destroyed.
		if(EventAggregator.publish && !GamesCycle.ChangingLevel && !Persistent.DESTROYED)
			OnDie.Invoke(this);

		verlet.RayCollided.RemoveListener(OnCollided);

		OnDie.RemoveAllListeners();
		OnStop.RemoveAllListeners();
		OnImpact.RemoveAllListeners();

		// Passing false only drops the dictionary entry and does not call Die on an object that is
		// already being destroyed.
		if(bulletId != 0 && !Persistent.DESTROYED)
		{
			RemoveFromBulletList(bulletId, Vector2.zero, false);
		}
	}

	bool quit;
	void OnApplicationQuit(){ quit = true; }

	void LateUpdate()
	{
		if(dead)
			return;

		if(trail.positionCount > 0)
		{
			// Ratio of frame time to physics step: at 60 fps with 50 Hz physics it is 0.016/0.02 =
			// 0.8. Lerp clamps it to 1 on slow frames, which snaps the trail to the bullet. The
			// Vector2 result also zeroes z.
			float lerpCoef = Time.deltaTime/Time.fixedDeltaTime;
			interPos = Vector2.Lerp(interPos, transform.position, lerpCoef);
			trail.transform.position = interPos;
			trail.transform.rotation = transform.rotation;
		}
	}

	void FixedUpdate()
	{
		if(dead)
			return;

		// A non-positive timeOutSecs disables the timeout.
		if(timeOutSecs > 0 && Time.time > startTime + timeOutSecs)
		{
			Die();
		}else
		if(dropping || (transform.position - startPos).magnitude > GameCamera.worldScreenWidth * dropAfterDistanceScreenPercent)
		{
			// The scaling runs only on the first dropping step; the Percent fields act as factors,
			// so damage 10 with damageDropPercent 0.5 becomes 5, and verlet damping and gravity
			// scale are multiplied the same way.
			if(!dropping)
			{
				//change trail color
				trail.colorGradient = droppingGradient;
				//scale damage, damping and gravity for dropping

				damage *= damageDropPercent;

				verlet.damp *= dropDampPercent;
				verlet.gravityScale *= dropGravityScalePercent;
			}

			// While dropping, impacts use the melee effect set.
			effectMask = ImpactEffectMask.Melee;
			dropping = true;
		}
	}

	void OnCollided(HitData data)
	{
		// A platform that this shot should not hit is passed through by marking the hit as
		// non-colliding.
		if(!Hit.ShouldCollideWithPlatform(data.hit.collider, startPos, aimPos, data.hit.point, gameObject.layer))
		{
			data.collides = false;
			return;
		}

		//ignore same team
		if(Players.instance.teams
			&& !GameplaySettings.instance.friendlyBulletCollisions
			&& owner
			&& owner.GetComponent<Team>()
			&& data.hit.collider)
		{
			Team team = Helper.GetComponentFromObjectOrParent<Team>(data.hit.collider.gameObject);
			if(team && owner.GetComponent<Team>().IsSameTeamAs(team))
			{
				// With friendly collisions off, a hit on a teammate lets the bullet pass without
				// damage.
				data.multipleHits = true;
				return;
			}
		}

		// Becomes true if the impact penetrates, the client can't confirm the hit, or the bullet
		// ricochets; if it is still false at the end, the bullet stops.
		bool hitShouldPenetrate = false;

		data.bulletId = bulletId;

		//Hit collider?
		if(data.hit.collider)
		{
			ImpactData impactData = Hit.Impact(data, damage, force, hitShouldPenetrate, effectMask, gameObject, damagePlayer);
			if(impactData != null)
				hitShouldPenetrate = impactData.penetrate;

			if(clientSideCollisionEffectOnlyIfSure)
			{
				// When the client can't confirm the hit, the bullet keeps going instead of
				// stopping there.
				if(!AntiLag.ShouldEffect(data.hit.collider))
					hitShouldPenetrate = true;
			}

			OnImpact.Invoke(impactData);
		}else
		//Hit 3D collider that didn't hit before?
		if(data.hit3D.collider && !ragdollHit)
		{
			ImpactData impactData = Hit3D.Impact(data, damage, force, true, effectMask, gameObject, damagePlayer);
			Hit3D.HitBody(data.hit3D.collider, data.hit3D.point, data.velocity, force, knockOut, upwardsPercent);

			OnImpact.Invoke(impactData);

			ragdollHit = true;
			return; //ragdolls are like air, no need to stop
		}

		// Without a 2D collider, including a 3D hit already handled, the bullet keeps flying.
		if(!data.hit.collider)
			return; //ragdolls are like air, no need to stop

		//Ricochet?
		if(Helper.IsInLayer(Map.instance.groundLayer, data.hit.collider.gameObject.layer) && !dropping)
		{
			Vector2 velocity = verlet.GetVelocity().normalized;

			// With ricochetCoef -0.2, a head-on hit gives a dot near -1 and stops the bullet,
			// while a grazing hit near 0 bounces, provided the speed is still above 0.5.
			if(Vector2.Dot(data.hit.normal, velocity) > ricochetCoef && verlet.VelocityMag > 0.5f)
			{
				float bounceCoef = 0.28f;

				// Moves the bullet twice the contact offset off the surface so the next ray
				// doesn't start inside it.
				verlet.SetPosition(data.hit.point + data.hit.normal * Physics2D.defaultContactOffset * 2);
				// The new direction blends 28% of the normal with 72% of the incoming direction,
				// times the old speed, so the speed drops by the blend's shortened length.
				verlet.SetVelocity( (bounceCoef * data.hit.normal + velocity * (1 - bounceCoef)) * verlet.VelocityMag);

				hitShouldPenetrate = true;
			}
		}

		//Stop and explode
		if(!hitShouldPenetrate)
		{
			data.multipleHits = false;

			verlet.enabled = false;
			// Snaps to the contact point so the explosion in Stop happens there.
			verlet.transform.position = data.hit.point;

			Stop();
		}
	}

	void Stop()
	{
		verlet.enabled = false;

		// The trail is cut off when there is no linger time; otherwise it is shortened to that
		// time so it fades out.
		if(remainDeadSecs <= 0)
			trail.enabled = false;
		else
			trail.time = remainDeadSecs;

		OnStop.Invoke(this);

		Explosion explosion = GetComponent<Explosion>();
		if(explosion)
		{
			explosion.Explode(transform.position);
			explosion.enabled = false;
		}

		foreach(MeshRenderer rend in renderers)
			rend.enabled = false;

		// Die also calls Stop, but by then dead is set, so no second timer starts.
		if(!dead && dieOnStop)
			Timing.RunCoroutine(DieInTime(remainDeadSecs));
	}

	System.Collections.Generic.IEnumerator<float> DieInTime(float secs)
	{
		yield return Timing.WaitForSeconds(secs);

		Die();
	}

	public void Die()
	{
		// The this == null test uses Unity's destroyed-object check, so a delayed call on a
		// destroyed bullet does nothing.
		if(this == null || dead) return;

		enabled = false;
		trail.enabled = false;
		trail.emitting = false;
		dead = true;

		Stop();

		// Returns the object to the pool after the trail's linger time.
		this.PoolDestroy(gameObject, remainDeadSecs);
	}

	public void Extrapolate(float timeSecs)
	{
		// Advances the bullet by whole physics steps, so 0.05 s at a 0.02 s step runs 2 steps; it
		// stops early once a collision disables the verlet.
		int steps = Mathf.FloorToInt(timeSecs / Time.fixedDeltaTime);
		for(int i = 0; i < steps; ++i)
		{
			verlet.FixedUpdate();

			if(!verlet.enabled)
				break;
		}
	}

	MeshRenderer[] renderers;
	void SetParent(Transform parent)
	{
		// Prefers the first mesh renderer under the parent unless that mesh belongs to a bullet,
		// and keeps the world position.
		MeshRenderer parentRend = parent.GetComponentInChildren<MeshRenderer>();
		transform.SetParent(parentRend != null && parentRend.GetComponent<StandardBullet>() == null ? parentRend.transform : parent, true);
	}

	public Vector2 GetVelocity()
	{
		return verlet.GetVelocity();
	}

	//bullet tracking
	public void AddToBulletList(int bulletId)
	{
		// Id 0 is reserved for untracked bullets, and duplicate ids are refused with a warning.
		if(bulletId == 0) { Debug.LogWarning("Can't (and won't!) add bullet id 0"); return; }
		if(bulletList.ContainsKey(bulletId)) { Debug.LogWarning("Already added bullet " + bulletId); return; }

		this.bulletId = bulletId;
		bulletList.Add(bulletId, this);
	}

	public static void RemoveFromBulletList(int bulletId, Vector2 moveToPos, bool destroy = true)
	{
		StandardBullet bullet;
		if(bulletList.TryGetValue(bulletId, out bullet))
		{
			bulletList.Remove(bulletId);

			// With destroy set, the bullet moves to moveToPos and explodes there, and its id is
			// zeroed before Die, so it no longer counts as tracked.
			if(destroy)
			{
				bullet.transform.position = moveToPos;

				//explode
				Explosion explosion = bullet.GetComponent<Explosion>();
				if(explosion)
					explosion.Explode(moveToPos);

				bullet.bulletId = 0;
				bullet.Die();
			}
		}
	}

	/// <summary>
	/// Returns null for ids that are not in the list.
	/// </summary>
	public static StandardBullet GetFromBulletList(int bulletId)
	{
		StandardBullet bullet;
		if(bulletList.TryGetValue(bulletId, out bullet))
		{
			return bullet;
		}

		return null;
	}
}
