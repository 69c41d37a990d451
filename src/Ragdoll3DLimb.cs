/*
 * Handles one ragdoll limb: health, dismemberment, collision sounds and puffs, and detachable
 * attachments. Impact events and joint breaks feed HealthHit or Dismember. Once health drops to
 * zero or below, a coroutine removes the joint, flings and unparents the limb, shows its stubs and
 * plays a splat. The parent Ragdoll3D calls UpdateLimb each frame to regenerate health. Static
 * timers shared by all limbs throttle sounds and puffs across every ragdoll.
 */
using UnityEngine;
using System.Collections.Generic;
using MEC;
using DarkRift;

[RequireComponent(typeof(Impact))]
[DisallowMultipleComponent]
public class Ragdoll3DLimb : MonoBehaviour
{
	public float jointBreakForce = Mathf.Infinity;

	[HideInInspector]
	public Transform animationParent;

	[HideInInspector]
	public float onImpactUpForce = 8;
	public float health = 1;

	[HideInInspector]
	public GameObject puffPrefab;
	[HideInInspector]
	public float minPuffVelocity = 7;
	[HideInInspector]
	public float puffSize = 0.3f;
	[HideInInspector]
	public int puffOnlyOnCollisionLayerInt;

	public float dismemberTorque = 1500;

	[HideInInspector]
	public GameObject smokePrefab;

	public List<Transform> limbStubs;
	public List<Rigidbody> attachments = new List<Rigidbody>();

	private Impact impact;
	private Rigidbody body;
	private CharacterJoint joint;

	private StandardObject standard;
	private Ragdoll3D ragdoll;
	private GameObject smoke;

	private Vector2 lastHitPos;
    /// <summary>
    /// Shared by all limbs: each splat raises it and each UpdateLimb call of any limb lowers it.
    /// Splats play only while it is 2 or less.
    /// </summary>
    private static int splatLimiter;

	void Awake()
	{
		body = GetComponent<Rigidbody>();
		impact = GetComponent<Impact>();
		ragdoll = GetComponentInParent<Ragdoll3D>();

		// Attachments stay kinematic and collision-free until DropAttachments releases them, and
		// stubs stay hidden until dismemberment.
		foreach (Rigidbody att in attachments)
		{
			att.isKinematic = true;
			att.detectCollisions = false;
			att.GetComponent<Collider>().enabled = false;
		}


		foreach (Transform stub in limbStubs)
			stub.gameObject.SetActive(false);
    }

	void Start()
	{
		joint = GetComponent<CharacterJoint>();

		if (joint)
			joint.breakForce = joint.breakTorque = jointBreakForce;

		impact.Impacted.AddListener(OnImpact);
    }

    void OnDestroy()
    {
		if (impact && impact.Impacted != null)
			impact.Impacted.RemoveListener(OnImpact);
    }

    public void UpdateLimb()
    {
        // Regenerates 0.05 per call up to 1, so a limb clamped at -1 needs 40 calls to recover
        // fully.
        health += 0.05f;
        if (health > 1f)
            health = 1;

		if (Global.Debug && Input.GetKey(KeyCode.G))
        {
			lastHitPos = transform.position;
			DropAttachments();
        }

		if (splatLimiter > 0)
            splatLimiter--;
    }

	public void Dismember()
	{
        standard = transform.root.GetComponent<StandardObject>();
        // Enabling the ragdoll for a dead character makes its bodies non-kinematic, which
        // _DelayDismember requires before it will detach anything.
        if (standard && standard.Dead)
            ragdoll.Enable();

        // A rate above 25 means frames shorter than 0.04 seconds; slower frames skip dismemberment
        // entirely.
        if (ragdoll && (1f / Time.deltaTime > 25)) // cannot dismember if FPS is too low
            Timing.RunCoroutine(_DelayDismember(Maths.RandomRange(0.04f, 0.06f)), Segment.FixedUpdate);
	}

	IEnumerator<float> _DelayDismember(float secs)
	{
        // Only a limb with a breakable joint and a simulated body can come off. Destroying the
        // joint makes any later call do nothing.
        if (joint && jointBreakForce < Mathf.Infinity && !body.isKinematic)
        {
			Destroy(joint);
			joint = null;
			
			// Knockback grows with overkill: health -1 gives 300 * 2 = 600 from the last hit
			// position.
			body.AddExplosionForce(300 * (1 + Mathf.Abs(health)), lastHitPos, 5, 0.5f);

			// The torque sign depends on which side of the parent the limb sits, so limbs on
			// opposite sides spin in opposite directions.
			float dir = body.position.x < transform.parent.position.x ? dismemberTorque : -dismemberTorque;
			body.AddTorque(new Vector3(dir, dir, dir));

			transform.SetParent(null);

			yield return Timing.WaitForOneFrame;

			if (GraphicSettings.instance.DecorativeParticles)
			{
				SetStubs(true);
			}

			yield return Timing.WaitForOneFrame;
			
			if (splatLimiter <= 2)
			{
				UberAudio.AudioManager.Instance.Play("Limb:Splat", gameObject, true);
			}
			splatLimiter++;
			
		}
	}

	public void OnImpact(ImpactData data)
	{
		// Non-zero when either of the two lowest mask bits is set.
		int groundFire = ((int)data.effectMask & 1) + ((int)data.effectMask & 2);

		if (groundFire != 0)
			body.AddForceAtPosition(Vector3.up * onImpactUpForce, data.position);

        HealthHit(data.damage, data.position);
    }

	private static float timeBetweenDropSounds = 0.4f;
	private static float timeBetweenLimbSounds = 0.2f;
    private static float timeBetweenPuffs = 0.08f;

    private static float timeSinceLastDropSound;
    private static float timeSinceLastLimbSound;
    private static float timeSinceLastPuffSound;

    public void HealthHit(float damage, Vector2 hitPos)
    {
        health -= damage;

        if (health < -1)
            health = -1;

		if (health <= 0)
        {
            lastHitPos = hitPos;
            Dismember();
        }

        if (damage > 0.2f && !Net.IsDedicated)
			DropAttachments();
    }

	void OnCollisionEnter(Collision col)
	{
		if (!ragdoll.IsRagdoll())
			return;

		float time = Time.time;

		// Impact speed 15 gives volume 0.5, and 30 or more gives full volume. At speeds of 3 or
		// less, no sound or puff plays.
		float vol = Mathf.Min(1f, col.relativeVelocity.magnitude / 30);
		if (vol > 0.1f)
		{
			if (time - timeSinceLastDropSound > timeBetweenDropSounds) // prevents spam of sounds
			{
				var body = UberAudio.AudioManager.Instance.Play("Body:Drop", gameObject, true);
				if (body)
				{
					body.SetVolume(body.GetVolume() * vol);
				}

				// Resetting the limb timer too keeps a limb sound from stacking on the drop sound
				// within the same window.
				timeSinceLastLimbSound = timeSinceLastDropSound = time;

                PuffEffect3D(col, 1f);
            }

			if (time - timeSinceLastLimbSound > timeBetweenLimbSounds) // prevents spam of sounds
			{
				var audio = UberAudio.AudioManager.Instance.Play(vol < 0.55f ? "Limb:Drop" : "Limb:Break", gameObject, true);
				if (audio)
				{ 
					audio.SetVolume(audio.GetVolume() * vol);
				}

				timeSinceLastLimbSound = time;
			}

			if (time - timeSinceLastPuffSound > timeBetweenPuffs) // prevents spam of sounds
			{
                PuffEffect3D(col, 0.5f);
                timeSinceLastPuffSound = time;
            }
			
		}

		if (col.collider.gameObject.layer != gameObject.layer)
        {
			body.angularVelocity *= 0;
			if (smoke)
            {
				Destroy(smoke);
				smoke = null;
            }
        }

		if (!ragdoll.impactedToGround)
		{
			// Applied once per ragdoll. Speed 2 gives -45 + 12 = -33, a push against the contact
			// normal, while speeds of about 5.5 and up give +45 along it. The push acts one unit
			// off the contact point.
			ragdoll.ApplyForceAtPosition(col.contacts[0].normal * (-45 + Mathf.Min(90, 3 * col.relativeVelocity.sqrMagnitude)), col.contacts[0].point + col.contacts[0].normal * 1);
			ragdoll.impactedToGround = true;
		}
    }

	public void PuffEffect3D(Collision col, float scale)
    {
        float velocity = col.relativeVelocity.magnitude;
		if (puffPrefab && velocity > minPuffVelocity)
		{
			ContactPoint contact = col.contacts[0];
			// Puff size grows with impact speed: speed 14 with minimum 7, puffSize 0.3 and scale 1
			// gives 0.3 + 2 * 0.3 = 0.9.
			float mul = velocity / minPuffVelocity;
			Impact.HitParticle(puffPrefab, puffSize + mul * puffSize * scale, contact.point, contact.normal, transform.rotation, true);
		}
	}

	public void SetStubs(bool on)
    {
		foreach (Transform stub in limbStubs)
		{
			stub.gameObject.SetActive(on);

			// Children are activated whatever on is; only the stub itself follows the flag.
			for (int i = 0; i < stub.transform.childCount; i++)
				stub.transform.GetChild(i).gameObject.SetActive(true);
		}
	}

	void OnJointBreak(float breakForce)
	{
		Dismember();
	}

	void DropAttachments()
	{
        foreach (Rigidbody att in attachments)
		{
			att.transform.parent = null;
			att.isKinematic = false;
			att.detectCollisions = true;

			att.interpolation = (QualitySettings.GetQualityLevel() > 1) ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;

            att.GetComponent<Collider>().enabled = true;

			// Pushes each attachment away from the last hit in 2D, adds a random spread and an
			// upward bias, and scales the sum by 250.
			att.AddForceAtPosition(((att.position.AsVector2() - lastHitPos).normalized.AsVector3() + Maths.GetRandomVector(new Vector3(0.5f, 0.5f, 0.2f)) + new Vector3(0, 0.5f, 0)) * 250, lastHitPos);

			att.gameObject.AddComponent<TimeOut>().SetTimeoutSecs(5f);
		}
		attachments.Clear();
	}
}
