/*
 * Builds and drives the model for one construct constraint, the link between two parts. Create
 * finds the constraint by id and returns if it already has a body. Otherwise the server forwards
 * the request, and the prefab is instantiated through a callback. That callback's Init links body
 * and constraint, copies element forces into the constraint and publishes a creation event. Each
 * physics step UpdateModel sets the model at the link's midpoint, along its direction and at its
 * length. Destruct blasts fractured chunks, breaks the rope, then disables colliders, bodies and
 * the component before raising OnDestruct.
 */
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class ConstructBody : Modifiable
{
	[JsonProperty("Element")]
	public Construct.Element element;

	[System.NonSerialized]
	public string prefab;

	/// <summary>
	/// Flips the model 180 degrees about X and Y.
	/// </summary>
	[System.NonSerialized]
	public bool invert;

	/// <summary>
	/// Null until Init succeeds; UpdateModel does nothing while it is null.
	/// </summary>
	[System.NonSerialized]
	public Constraint constraint;

	[System.NonSerialized]
	public ParticleSystem[] particles;

	[System.NonSerialized]
	public UnityEvent OnBuild;

	[System.NonSerialized]
	public UnityEvent OnDestruct;

	[System.NonSerialized]
	public bool destructEffect = true;

	[System.NonSerialized]
	public ConstructBodyFX fx;

	[System.NonSerialized]
	public Impact impact;

	[System.NonSerialized]
	public VerletRope rope;

	[System.NonSerialized]
	public Collider2D collider;

	[System.NonSerialized]
	public bool poofOnDestruct;

	[System.NonSerialized]
	public byte team;

	private float angle;

	private void Awake()
	{
		constraint = null;
		collider = GetComponent<Collider2D>();
		impact = GetComponentInChildren<Impact>();
		fx = GetComponentInChildren<ConstructBodyFX>();
		OnDestruct = new UnityEvent();
		OnBuild = new UnityEvent();
	}

	private void Update()
	{
	}

	private void FixedUpdate()
	{
		// Step 1 skips the sleeping check and snaps the model fully every physics step.
		UpdateModel(1f);
	}

	/// <summary>
	/// Returns without linking if the constraint or either part is missing. The interpolated ends
	/// start at the current positions, and NewBody is raised only after linking so listeners can
	/// read the constraint.
	/// </summary>
	public void Init(Constraint con, ConstructBodyInit serial, bool effects)
	{
		if (con == null || con.p1 == null || con.p2 == null)
		{
			Debug.LogWarning("ConstructBody: has null constraint or parts");
			return;
		}
		prefab = serial.prefab;
		team = serial.team;
		invert = serial.invert;
		constraint = con;
		con.body = this;
		con.interP1 = con.p1.pos;
		con.interP2 = con.p2.pos;
		UpdateModel(1f);
		if (effects)
		{
			UberAudio.AudioManager.Instance.Play(fx.effects.buildSound, gameObject);
			StartCoroutine(Poof(0.1f));
		}
		con.parent.NewBody.Invoke(this);
		rope = GetComponentInChildren<VerletRope>();
		if (rope != null)
		{
			// A rope break calls Destruct without effects and without destroying the object.
			rope.OnBreak.AddListener(OnRopeBreak);
		}
	}

	private IEnumerator Poof(float time)
	{
		yield return new WaitForSeconds(time);
		Poof();
	}

	/// <summary>
	/// Copies each particle system under particlesTemp so the effect outlives this object, emits
	/// its first burst's max count, and destroys the copy after its duration; skipped when
	/// LimitEffects is true.
	/// </summary>
	private void Poof()
	{
		if (FracturedObject.LimitEffects())
		{
			return;
		}
		particles = GetComponentsInChildren<ParticleSystem>();
		foreach (ParticleSystem particleSystem in particles)
		{
			GameObject copy = Object.Instantiate(particleSystem.gameObject, particleSystem.transform.position, particleSystem.transform.rotation, Map.instance.particlesTemp);
			if (copy)
			{
				copy.transform.localScale = particleSystem.transform.lossyScale;
				ParticleSystem copySystem = copy.GetComponent<ParticleSystem>();
				ParticleSystem.MainModule main = copySystem.main;
				copySystem.Emit((int)copySystem.emission.GetBurst(0).maxCount);
				Object.Destroy(copySystem.gameObject, copySystem.main.duration);
			}
		}
	}

	public void UpdateModel(float step)
	{
		Constraint constraint = this.constraint;
		if (constraint == null || constraint.p1 == null || constraint.p2 == null)
		{
			return;
		}
		// Smaller steps skip sleeping constraints; step 1 always updates.
		if (!(step >= 1f) && constraint.IsSleeping())
		{
			return;
		}
		// In FixedUpdate deltaTime equals fixedDeltaTime, so the factor is 1 and both ends snap;
		// Lerp clamps larger factors to 1.
		float lerpFactor = Time.deltaTime / Time.fixedDeltaTime;
		constraint.interP1 = Vector2.Lerp(constraint.interP1, constraint.p1.pos, lerpFactor);
		constraint.interP2 = Vector2.Lerp(constraint.interP2, constraint.p2.pos, lerpFactor);
		Vector2 span = constraint.interP2 - constraint.interP1;
		// Example: ends (0,0) and (4,2) put the model at (2,1) with length about 4.47.
		Vector3 position = constraint.interP1 + span * 0.5f;
		transform.position = Vector3.Lerp(transform.position, position, step);
		// The angle comes from the raw part positions, converted from radians to degrees.
		float z = Mathf.Atan2(constraint.p2.pos.y - constraint.p1.pos.y, constraint.p2.pos.x - constraint.p1.pos.x) * 57.29578f;
		Quaternion localRotation = transform.localRotation;
		Quaternion quaternion = Quaternion.Euler(invert ? 180 : 0, invert ? 180 : 0, z);
		transform.localRotation = Quaternion.Lerp(localRotation, quaternion, step);
		float x = Mathf.Lerp(transform.localScale.x, span.magnitude, step);
		ConstructUtils.SetModelLength(gameObject, x);
		if (rope)
		{
			rope.CalcTension(constraint.difference + 0.1f);
		}
	}

	/// <summary>
	/// Publishes first while the constraint is still linked, then snaps the model before blasting
	/// it.
	/// </summary>
	public void Destruct(bool effects, bool destroy = true)
	{
		EventAggregator.Publish(EventAggregator.Events.GLOBAL_CONSTRUCT_DESTROYED, new GlobalConstructEvent(gameObject, constraint));
		UpdateModel(1f);
		if (effects)
		{
			Vector2 velocity = constraint.p1.GetVelocity();
			Vector2 velocity2 = constraint.p2.GetVelocity();
			FracturedObject[] fracturedObjects = GetComponentsInChildren<FracturedObject>();
			foreach (FracturedObject fracturedObject in fracturedObjects)
			{
				// Blast force is the default plus the stress force scaled by the constraint's
				// current stress.
				fracturedObject.Explode(transform.position, element.forces.defaultExplodeForce + element.forces.stressExplodeForce * constraint.GetStress(), 0.2f);
				FracturedChunk[] listFracturedChunks = fracturedObject.ListFracturedChunks;
				foreach (FracturedChunk fracturedChunk in listFracturedChunks)
				{
					if (!fracturedChunk)
					{
						continue;
					}
					fracturedChunk.transform.parent = Map.instance.constructTemp;
					Vector2 offset = fracturedChunk.transform.position.AsVector2() - constraint.p1.pos;
					// Each chunk gets a blend of the end velocities by its distance from p1; e.g.
					// a quarter along gives 75% of p1's and 25% of p2's.
					float fraction = offset.magnitude / constraint.distance;
					fracturedChunk.body.velocity += ((velocity * (1f - fraction) + velocity2 * fraction) / Time.fixedDeltaTime).AsVector3();
				}
			}
		}
		if (poofOnDestruct)
		{
			Poof();
		}
		StandardBullet[] bullets = GetComponentsInChildren<StandardBullet>();
		foreach (StandardBullet standardBullet in bullets)
		{
			Object.Destroy(standardBullet.gameObject);
		}
		if (destroy)
		{
			// With effects the object lasts 5 seconds, otherwise it is removed at once; destroy
			// false leaves it disabled.
			Object.Destroy(gameObject, effects ? 5f : 0f);
		}
		if (rope != null)
		{
			rope.Break();
		}
		Helper.SetAllColliders(gameObject, false);
		Helper.SetAllBodies2D(gameObject, false);
		enabled = false;
		OnDestruct.Invoke();
	}

	public void FreeChunkCollision(FracturedChunk.CollisionInfo info)
	{
		if (impact && !FracturedObject.LimitEffects())
		{
			impact.HitEffects(info.collisionPoint, 1f, Vector2.up, Quaternion.identity, ImpactEffectMask.Explosion);
		}
	}

	/// <summary>
	/// Each frame both bounds grow by 0.5 in X and Y, and the colliders ignore each other while
	/// these overlap; once they separate, collisions are restored.
	/// </summary>
	private IEnumerator IgnoreCollisions(Collider2D builder, Collider2D bodyCol)
	{
		Vector3 expansion = new Vector3(0.5f, 0.5f, 1f);
		bool intersects = true;
		while (intersects && bodyCol != null && builder != null)
		{
			Bounds bounds = bodyCol.bounds;
			Bounds bounds2 = builder.bounds;
			bounds.Expand(expansion);
			bounds2.Expand(expansion);
			intersects = bounds.Intersects(bounds2);
			if (intersects)
			{
				Physics2D.IgnoreCollision(builder, bodyCol, true);
			}
			yield return null;
		}
		if (bodyCol != null && builder != null)
		{
			Physics2D.IgnoreCollision(builder, bodyCol, false);
		}
	}

	private void OnRopeBreak(VerletRope rope)
	{
		Destruct(effects: false, destroy: false);
	}

	/// <summary>
	/// Logs an error if the constraint id is unknown; a constraint that already has a body is left
	/// alone.
	/// </summary>
	public static void Create(ConstructManager mgr, ConstructBodyInit serial, bool effects, System.Action<GameObject> init = null)
	{
		Constraint constraint = ConstructUtils.GetConstraint(mgr.constraints, serial.conId);
		if (constraint == null)
		{
			Debug.LogError("Constraint not found in ConstructBody.Create " + serial.prefab + " id " + serial.conId);
			return;
		}
		ConstructBody existingBody = constraint.body;
		if (existingBody != null)
		{
			return;
		}
		if (Net.IsServer && mgr.syncEnabled)
		{
			constraint.parent.sync.Master_SendBody(serial);
		}
		// Runs once the prefab exists; Init comes before OnBuild, and the element's strength and
		// constraint values are copied after it.
		System.Action<GameObject> callback = delegate(GameObject model)
		{
			model.transform.parent = Map.instance.constructTemp;
			ConstructBody body = model.GetComponentInChildren<ConstructBody>();
			body.Init(constraint, serial, effects);
			body.OnBuild.Invoke();
			constraint.strength = body.element.forces.strength;
			constraint.constraint = body.element.forces.constraint;
			CollisionDamage collisionDamage = model.GetComponent<CollisionDamage>();
			if (collisionDamage)
			{
				collisionDamage.damageOwner = Players.instance.GetPlayerByID(serial.ownerId);
			}
			// Collisions against the new body's collider are ignored until it stops colliding,
			// only for built-with-effects bodies.
			if (effects && body.element.building.ignoreOnBuilt != 0)
			{
				Collider2D collider = constraint.body.GetComponent<Collider2D>();
				body.StartCoroutine(PhysUtils.IgnoreUntilStoppedColliding(collider, body.element.building.ignoreOnBuilt));
			}
			EventAggregator.Publish(EventAggregator.Events.GLOBAL_CONSTRUCT_CREATED, new GlobalConstructEvent(constraint.parent.gameObject, constraint));
			// The caller's init runs last, on the finished model.
			init?.Invoke(model);
		};
		Prefabs.instance.InstantiateFromPrefabName(serial.prefab, Vector3.zero, Vector3.zero, Vector3.zero, callback);
	}

	/// <summary>
	/// Packs what Create needs, keyed by the constraint's refId so Create can look the constraint
	/// up again.
	/// </summary>
	public static ConstructBodyInit GetBodyInitializer(Constraint con, string prefab, bool invert, byte team, ushort ownerId)
	{
		return new ConstructBodyInit
		{
			conId = con.refId,
			prefab = prefab,
			invert = invert,
			team = team,
			ownerId = ownerId
		};
	}
}
