/*
 * Times and detonates a thrown grenade through the Explosion on the same object. Start pulls the
 * pin, and each physics step advances cookTime. At secsToExplode, the server destroys the grenade
 * through Master_Destroy, while clients explode it locally; OnMasterDestroy flags the explosion to
 * fire in OnDestroy. A raycast along each step's path catches contacts on explodeOnContactLayer,
 * after which the server broadcasts RPC_GrenadeHit and destroys the grenade. Create data sends
 * holder id, cook time and velocity to other peers.
 */
using UnityEngine;
using Newtonsoft.Json;
using ZionBandwidthOptimizer.BitPacking;
using UberAudio;

[DisallowMultipleComponent]
public class Grenade : Modifiable {
	[JsonProperty("SecsToExplode")]
	[Range(0.5F, 10F)] public float secsToExplode = 2.6F;

	[JsonProperty("Bounciness")]
	[Range(0F, 2F)] public float bounciness = 0.5F;

	[JsonProperty("ExplodeOnContactLayer")] public LayerMask explodeOnContactLayer;

	Explosion explosion;

	public HitEvent ExplosionCollided;
	private HitEvent RayCollided = new HitEvent();

	[System.NonSerialized] public GostekGrenade grenadeHolder;

	/// <summary>
	/// A negative value means the pin is still in, and IsPinOut tests for cookTime &gt;= 0.
	/// </summary>
	[System.NonSerialized] public float cookTime = -1;

	public LayerMask extrapolateCollisionLayer;

	public bool clientSideCollisionEffectOnlyIfSure = true;

	[System.NonSerialized] public bool destroyed;

	public string pinPullSound = "Grenade:PinPull";

	public LayerMask platformsLayer;

	[System.NonSerialized] public Vector2 startPos;
	[System.NonSerialized] public Vector2 aimPos;
	Vector2 prevPosition;

	[System.NonSerialized] public float lagSecs;

	Rigidbody2D body; Collider2D collider;

	void Awake () {
		explosion = GetComponent<Explosion>();
		body = GetComponent<Rigidbody2D>();
		collider = GetComponent<Collider2D>();
		NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);

		startPos = body.position;

		// This writes to the shared physics material, so every collider using it gets this
		// bounciness.
		body.sharedMaterial.bounciness = bounciness;

		RayCollided.AddListener(OnRayCollided);
	}

	void OnDestroy() {
		RayCollided.RemoveAllListeners();
	}

	void Start () {
		PinOut();
	}

	public void FixedUpdate() {
		if (!IsPinOut())
			return;

		cookTime += Time.fixedDeltaTime;
		if (!destroyed && cookTime >= secsToExplode) {
			if (Net.IsServer)
				Prefabs.instance.Master_Destroy(gameObject);
			else
				explosion.Explode(transform.position);
		}

		GoThroughPlatform();

		// Skipped on the first step, because prevPosition is still zero, and while the grenade is
		// parented. At 20 units/s and a 0.02 s step, the ray is 0.4 long.
		if (prevPosition.sqrMagnitude > 0F && !explosion.destroyed && transform.parent == null) { //HITSCAN hit detection for fast moving items
			Vector2 dir = body.velocity;
			float speed = Maths.Normalize(ref dir);
			Hit.Raycast(prevPosition, body.velocity, speed * Time.fixedDeltaTime, explodeOnContactLayer, false, gameObject, RayCollided, lagSecs);
		}

		prevPosition = body.position;
	}

	public void OnMasterDestroy() {
		explosion.explodeOnDestroy = true;
		if(grenadeHolder && gameObject == grenadeHolder.grenade)
			grenadeHolder.NullGrenade();
		destroyed = true;
	}

	public void PinOut() {
		cookTime = 0;

		AudioManager.Instance.Play(pinPullSound, gameObject);
	}

	public bool IsPinOut() {
		return cookTime >= 0;
	}

	void GoThroughPlatform() {
		Vector2 dir = body.velocity;
		float speed = Maths.Normalize(ref dir);
		// Looks two steps ahead and ignores collisions with non-Barrier platforms that
		// Hit.ShouldCollideWithPlatform rejects for this throw.
		int hits = Physics2D.RaycastNonAlloc(body.position, dir, PhysUtils.colResults, speed * Time.fixedDeltaTime * 2, platformsLayer);
		Collider2D col;
		for(int i = 0; i < hits; i++) {
			col = PhysUtils.colResults[i].collider;

			if(col.tag != "Barrier" && !Hit.ShouldCollideWithPlatform(col, startPos, aimPos, PhysUtils.colResults[i].point, gameObject.layer))
				Physics2D.IgnoreCollision(collider, col);
		}
	}

	void OnRayCollided(HitData data) {
		// Hits on the holder or its direct children are ignored, and so are teammates unless
		// friendly fire is on.
		if (grenadeHolder == null || (grenadeHolder.gameObject != data.hit.collider.gameObject && (data.hit.collider.transform.parent == null || grenadeHolder.gameObject != data.hit.collider.transform.parent.gameObject))) {
			Team thisTeam = grenadeHolder != null ? grenadeHolder.GetComponent<Team>() : null;
			Team collTeam = Helper.GetComponentFromObjectOrParent<Team>(data.hit.collider.gameObject);
			if(thisTeam && collTeam && thisTeam.IsSameTeamAs(collTeam) && !GameplaySettings.instance.friendlyFire)
				return;

			// Only the server reacts. It tells every peer where the grenade hit, then destroys it.
			if(Net.IsServer) {
				NetworkRPC.Call(this, "RPC_GrenadeHit", data.hit.point);
				Prefabs.instance.Master_Destroy(gameObject);
			}
		}
	}

	[PunRPC] void RPC_GrenadeHit(Vector2 hitPoint) {
		if(!explosion.destroyed)
			explosion.Explode(hitPoint);
		// The grenade is hidden after the blast even if it had already exploded.
		gameObject.SetActive(false);
	}

	public void WriteCreateData(BitPacker cd) {
		// The write order must match ReadCreateData: ushort holder id, then cook time, velocity x
		// and velocity y.
		cd.WriteUShort(grenadeHolder ? grenadeHolder.net.Id : ushort.MaxValue);
		cd.WriteFloat(cookTime);
		cd.WriteFloat(body.velocity.x);
		cd.WriteFloat(body.velocity.y);
	}

	public void ReadCreateData(BitPacker cd) {
		ushort grenadeHand = cd.ReadUShort();
		cookTime = cd.ReadFloat();
		Vector2 velocity = new Vector2();
		velocity.x = cd.ReadFloat();
		velocity.y = cd.ReadFloat();
		body.velocity = velocity;

		// Finds the holder by network id and hands this grenade back to its GostekGrenade.
		if(grenadeHand != 0) {
			GameObject grenadeHolder = NetworkObject.GetGameObjectFromId(grenadeHand);
			if(grenadeHolder) {
				GostekGrenade holder = grenadeHolder.GetComponent<GostekGrenade>();
				if(holder) {
					holder.InitGrenade(gameObject);
				}
			}
		}
	}
}
