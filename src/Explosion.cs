/*
 * Turns its object into a one-shot blast. Start scales damage, radius, force, uplift and camera
 * shake by global gameplay settings, and hooks OnExplosionCollided onto ExplosionCollided. Explode
 * plays the visual and audio effects on non-dedicated machines, then hands the blast parameters
 * and the ExplosionCollided event to Hit.Blast. Contact points, from physics or from
 * SetContactPoint, decide whether the blast counts as a ground explosion and how its effect is
 * rotated. OnExplosionCollided scales damage linearly with distance, pushes 2D and 3D bodies, and
 * stuns characters.
 */
using UnityEngine;
using Newtonsoft.Json;
using ZionBandwidthOptimizer.BitPacking;
using CodeStage.AntiCheat.ObscuredTypes;
using UberAudio;
using kTools.Decals;

[DisallowMultipleComponent]
public class Explosion : Modifiable {
	[PoolRestoreValue][HideInInspector] public Player damageOwner;

	/// <summary>
	/// These serialized values are base numbers; Start multiplies each of them once by its
	/// GameplaySettings scale.
	/// </summary>
	[JsonProperty("Damage")] public ObscuredFloat damage = 1.2F;
	[JsonProperty("StunSecs")] public ObscuredFloat stunSecs = 1.5F;
	[JsonProperty("ExplosionRadius")] public ObscuredFloat explosionRadius = 8;
	[JsonProperty("ExplosionForce")] public ObscuredFloat explosionForce = 3000;
	[JsonProperty("ExplosionUpliftModifier")] public ObscuredFloat explosionUpliftModifier = 2;

	public string explosionSound = "Grenade:Explode", debrisSound = "Explosion:Debris", pewSound = "Explosion:Pew";
	/// <summary>
	/// Explode plays the pew sound only when Maths.Random(pewSoundProbability) returns 0.
	/// </summary>
	public int pewSoundProbability = 3;
	public float explosionDestroySecs = 10;

	/// <summary>
	/// If the last contact point lies closer than this to the blast point, the blast counts as a
	/// ground explosion. For example, contact (0,0) and blast (0.2,0) gives 0.2 &lt; 0.3, so it is
	/// ground.
	/// </summary>
	public float groundDistanceTolerance = 0.3f;

	public GameObject[] groundExplosionPrefabs, airExplosionPrefabs;
	public ScriptableDecal decal;

	/// <summary>
	/// Blast centre for the distance falloff in OnExplosionCollided. Explode sets it before calling
	/// Hit.Blast, so the hit callbacks measure from the real blast point.
	/// </summary>
	Vector2 explosionPosition;

	public LayerMask decalIgnoreLayers;
	
	[JsonProperty("CamShakeAmount")] public ObscuredFloat camShakeAmount = 4;

	public Vector3 decalScale = Vector3.one;

	public LayerMask explodeLayers, explodeBlockLayers;

	public HitEvent ExplosionCollided = new HitEvent();

	[HideInInspector] public float lagSecs;

	/// <summary>
	/// destroyed lets Explode run only once. explodeOnDestroy makes OnDestroy trigger the blast at
	/// the current position.
	/// </summary>
	[PoolRestoreValue][HideInInspector] public bool explodeOnDestroy, destroyed;
	
	Vector2 lastContactPoint;
	Vector2 lastContactNormal;
	
	void Start () {
		// An object that never touched anything and explodes where it spawned therefore counts as
		// a ground blast, and its effect stays upright.
		explosionPosition = lastContactPoint = transform.position;
		lastContactNormal = Vector2.up;
		ExplosionCollided.AddListener(OnExplosionCollided);
		
		damage *= GameplaySettings.instance.explosionDamageScale;
		explosionRadius *= GameplaySettings.instance.explosionRadiusScale;
		explosionForce *= GameplaySettings.instance.explosionForceScale;
		explosionUpliftModifier *= GameplaySettings.instance.explosionUpliftScale;
		camShakeAmount *= GameplaySettings.instance.explosionCamShakeScale;
	}

	public void Explode(Vector2 point) {
		if(!destroyed) {
			// The early return comes before destroyed is set, so a later call can still explode
			// once the camera exists and no level change is running.
			if (GameCamera.instance == null || Camera.main == null || GamesCycle.ChangingLevel || Persistent.DESTROYED)
				return;

			destroyed = true;

			bool groundExplosion = (lastContactPoint - point).magnitude < groundDistanceTolerance;

			// Effects are skipped on a dedicated server, but the damage blast below still runs.
			// The pooled effect is rotated by the last contact normal.
			if(!Net.IsDedicatedNotInEditor && groundExplosionPrefabs.Length > 0) {
				GameObject explosion = this.PoolInstantiate<GameObject>(groundExplosion ? groundExplosionPrefabs[Maths.Random(groundExplosionPrefabs.Length)] : airExplosionPrefabs[Maths.Random(airExplosionPrefabs.Length)], point, Quaternion.Euler(0, 0, lastContactNormal.Angle() - 90));

				{
					// This gathers particle systems under the exploding object itself, not under
					// the spawned effect, and restarts them from clear.
					ParticleSystem[] particles = GetComponentsInChildren<ParticleSystem>();
					foreach(ParticleSystem part in particles) {
						part.Clear();
						part.Play();
					}

					AudioManager.Instance.Play(explosionSound, explosion);
					if(groundExplosion)
						AudioManager.Instance.Play(debrisSound, explosion);
					if (Maths.Random(pewSoundProbability) == 0)
						AudioManager.Instance.Play(pewSound, explosion);
				}

				if(decal)
				if (GraphicSettings.instance.DecorativeDecals) {
					// Two decals are placed: one projected down from 0.1 above the point, and one
					// projected back from 3 units forward. Each is sized by damage times a random
					// 0.9–1.1. With decalScale 1 and damage 1.2, the size is between 1.08 and
					// 1.32.
					Decal d = DecalSystem.GetDecal(point, Vector3.down, decalScale, decal);
					if (d) {
						d.SetTransform(point.AsVector3() + Vector3.up * 0.1F, Vector3.down, (Vector2)decalScale * ((float)damage * Maths.RandomRange(0.9F, 1.1F)));
						d.GetComponent<Projector>().ignoreLayers = decalIgnoreLayers;
					}

					d = DecalSystem.GetDecal(point, Vector3.back, decalScale, decal);
					if (d) {
						d.SetTransform(point.AsVector3() + Vector3.forward * 3.0f, Vector3.back, (Vector2)decalScale * ((float)damage * Maths.RandomRange(0.9F, 1.1F)));
						d.GetComponent<Projector>().ignoreLayers = decalIgnoreLayers;
					}
				}

				if (GameCamera.instance)
					GameCamera.instance.Shake(point, Vector2.zero, camShakeAmount);

				// The spawned effect goes back to the pool after explosionDestroySecs.
				this.PoolDestroy(explosion, explosionDestroySecs);
			}

			explosionPosition = point;

			// Passes this object as the source and lagSecs so the blast can account for network
			// delay.
			Hit.Blast(point, explosionRadius, explosionForce, explodeLayers, explodeBlockLayers, gameObject, ExplosionCollided, lagSecs);
		}
	}

	void OnDestroy() {
		if(explodeOnDestroy)
			Explode(transform.position);

		// Listeners are cleared after the possible final Explode, so that blast can still deliver
		// its hits.
		ExplosionCollided.RemoveAllListeners();
	}

	void OnApplicationQuit() {
		// Stops OnDestroy from spawning explosions while the application shuts down.
		explodeOnDestroy = false;
	}
	
	public void OnMasterDestroy() {
		
	}
	
	void OnCollisionStay2D(Collision2D collision) {
		// Only the first contact of each collision is recorded.
		foreach(ContactPoint2D pt in collision.contacts) {
			SetContactPoint(pt.point, pt.normal);
			break;
		}
	}
	
	public void SetContactPoint(Vector2 point, Vector2 normal) {
		lastContactPoint = point;
		lastContactNormal = normal;
	}

	void OnExplosionCollided(HitData data) {
		// The 2D branch uses the collider's own Rigidbody2D, or else its parent object and the
		// parent's body. With neither, the hit is ignored.
		if (data.hit.collider) {
			Rigidbody2D hitBody = data.hit.collider.GetComponent<Rigidbody2D>();

			GameObject hitGo = null;

			if (hitBody)
				hitGo = hitBody.gameObject;
			else if(data.hit.collider.transform.parent) {
				hitGo = data.hit.collider.transform.parent.gameObject;
				hitBody = hitGo.GetComponent<Rigidbody2D>();
			}

			if (hitGo == null)
				return;

			// Falloff is 1 at the centre and 0 at the radius edge. With radius 8 and distance 2,
			// fac is 0.75, so base damage 1.2 becomes 0.9.
			float fac = 1.0F - ((explosionPosition - data.hit.point).magnitude / (float)explosionRadius);

			ImpactData impact = Hit.Impact(data, damage * fac, explosionForce * fac, true, ImpactEffectMask.Explosion, gameObject, damageOwner);

			// Damage uses fac, but this push receives the unscaled force together with the centre
			// and radius.
			if(hitBody)
				hitBody.AddExplosionForce2D(explosionPosition, explosionRadius, explosionForce, explosionUpliftModifier);

			GostekMovement gostek = hitGo.GetComponent<GostekMovement>();
			// Stuns only when the impact did more than 0.1 damage and the victim is not the one
			// who owns the damage.
			if(gostek && impact.damage > 0.1F && damageOwner != gostek.controls.player)
				gostek.Stun(GostekMovement.StunStyle.Explosion, (float)stunSecs);
		}

		// Runs independently of the 2D branch, so one hit can carry both a 2D and a 3D collider.
		if(data.collider3D) {
			float fac = 1.0F - ((new Vector3(explosionPosition.x, explosionPosition.y, 0) - data.hit3D.point).magnitude / (float)explosionRadius);

			Rigidbody hitBody = data.collider3D.GetComponent<Rigidbody>();

			if(hitBody) {
				Ragdoll3DLimb rag = hitBody.GetComponent<Ragdoll3DLimb>();
				if(rag)
					rag.HealthHit(damage * fac * 1.5F, data.hit3D.point);

				// 3D bodies get a sixth of the force, and that value times uplift times 3 as the
				// upwards modifier. Force 3000 and uplift 2 give 500 and 3000. Ragdoll limbs take
				// 1.5 times the scaled damage.
				float forceFac = explosionForce / 6.0F;
				hitBody.AddExplosionForce(forceFac, explosionPosition, explosionRadius, forceFac * explosionUpliftModifier * 3);
			}
		}
	}
}
