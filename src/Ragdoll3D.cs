/*
 * Switches a character between animation and a physics ragdoll. Callers set ragdollize, and Update
 * turns the ragdoll on when the character is near the camera and a shared cap allows it, or off
 * when the flag is cleared. Enable and Disable toggle the animator, the parent's 2D body and
 * collider, and the ragdoll-layer rigidbodies, colliders and Impact components. While ragdolled,
 * FixedUpdate deactivates the object if it drifts off screen or its bodies keep moving implausibly
 * fast. Every Update ticks each limb.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using MEC;

[DisallowMultipleComponent]
public class Ragdoll3D : MonoBehaviour
{
	/// <summary>
	/// ragdollize is the requested state set from outside, while ragdoll is the state actually
	/// applied; Update reconciles the two each frame.
	/// </summary>
	public bool ragdollize = false; private bool ragdoll = false;
	public Transform bonesHolder;
    public Transform rootBone;
    private Rigidbody[] bodies;
	private Ragdoll3DLimb[] limbs;
	private Collider[] colliders; private Collider2D[] colliders2D; private Impact[] impacts;
	/// <summary>
	/// Counts runaway-speed bodies seen during physics steps; once it passes 100, DisableIf
	/// deactivates the whole object.
	/// </summary>
	private int crazyCounter = 0;
	public LayerMask ragdollLayer; private int ragdollLayerInt;
    public PhysicMaterial limbMaterial;
    public GameObject smokePrefab;
    public Vector3 finalPush;
	public Transform hitBox;
	[HideInInspector]
	public bool impactedToGround;
	private GostekAppearance gostekAppearance;

	void Start()
	{
		ragdollLayerInt = Helper.MaskToLayer(ragdollLayer);
		bodies = bonesHolder.GetComponentsInChildren<Rigidbody>();

        variations = GetComponent<ModelVariations>();
		standard = transform.root.GetComponent<StandardObject>();
		animator = gameObject.GetComponentInChildren<Animator>();
        colliders = bonesHolder.GetComponentsInChildren<Collider>();
        colliders2D = bonesHolder.GetComponentsInChildren<Collider2D>();
		impacts = bonesHolder.GetComponentsInChildren<Impact>();
        limbs = bonesHolder.GetComponentsInChildren<Ragdoll3DLimb>();
        anyRenderer = GetComponentInChildren<Renderer>();

		// Marking the ragdoll on and counting it first lets Disable run its full teardown into the
		// animated state, while ragdollCount ends unchanged overall.
		ragdoll = true;
		ragdollCount++;
		Disable();
    }

	/// <summary>
	/// Shared by all instances and capped in IsTooMuchRagdolls. Enable increments it only on a real
	/// switch, and Disable or OnDestroy decrement it only while ragdolled.
	/// </summary>
	private static int ragdollCount = 0;

	void OnDestroy()
	{
		if (limbs != null)
		{
			foreach (Ragdoll3DLimb limb in limbs)
			{
				// Dismembered limbs were unparented, so destroying this object would not take them
				// along. Only limbs left without a parent are destroyed here.
				if(limb && limb.transform.parent == null)
					Destroy(limb.gameObject);
			}
		}

		if (ragdoll)
			ragdollCount--;
	}

	void FixedUpdate()
	{
        if(ragdoll)
		DisableIf();
    }
    
	void Update()
	{
		// If the camera or cap test fails, the request stays pending and is retried every frame
		// while ragdollize remains set.
		if (!ragdoll && ragdollize && !IsTooFarOutOfScreen() && !IsTooMuchRagdolls())
			Enable();

		if (ragdoll && !ragdollize)
            Disable();

        // Keeps the StandardObject center on the root bone while physics moves the skeleton.
        if(ragdoll)
		standard.Center = rootBone.transform.position;

		foreach (Ragdoll3DLimb limb in limbs)
			limb.UpdateLimb();
	}

    public bool IsRagdoll()
    {
        return ragdoll;
    }

	public void Disable()
	{
        if (!ragdoll)
            return;

		ragdollize = ragdoll = false;
		ragdollCount--;
		
		if (hitBox)
			hitBox.gameObject.SetActive(true);

		Collider2D collider2D = transform.GetComponentInParent<Collider2D>();
		if (collider2D)
		{
			collider2D.enabled = true;
			collider2D.GetComponent<Rigidbody2D>().simulated = true;
		}

		animator.enabled = true;

		foreach (Rigidbody body in bodies)
		{
			if (body.gameObject.layer == ragdollLayerInt)
            {
				body.detectCollisions = false;
				body.isKinematic = true;
            }
		}

		foreach (Collider collider in colliders)
			if (collider.gameObject.layer == ragdollLayerInt)
				collider.enabled = false;

		foreach (Collider2D collider in colliders2D)
			if (collider.gameObject.layer == ragdollLayerInt)
				collider.enabled = false;

		// Each ragdoll-layer body gets an Impact component, added if missing, and it stays
		// disabled until Enable turns it on.
		foreach (Rigidbody body in bodies)
			if (body.gameObject.layer == ragdollLayerInt)
				(body.gameObject.GetComponent<Impact>() ? body.gameObject.GetComponent<Impact>() : body.gameObject.AddComponent<Impact>()).enabled = false;

		foreach (Impact impact in impacts)
			if (impact.gameObject.layer == ragdollLayerInt)
				impact.enabled = false;
	}

	public void Enable()
	{
		if (ragdoll)
            return;

		ragdollize = ragdoll = true;
		ragdollCount++;

		if (hitBox)
			hitBox.gameObject.SetActive(false);

        // The count and the hidden hit box are applied before this check. With ragdolls turned off
        // or on a dedicated server, the character therefore counts as ragdolled but keeps its
        // animation.
        if (!UseRagdolls())
            return;

        Rigidbody2D rigidBody2D = GetComponentInParent<Rigidbody2D>();
		if (rigidBody2D)
		{
			rigidBody2D.simulated = false;
			rigidBody2D.GetComponent<Collider2D>().enabled = false;
		}
        
        animator.enabled = false;

		Vector2 velocity2D = rigidBody2D ? rigidBody2D.velocity : Vector2.zero;
		float angularVelocity2D = rigidBody2D ? rigidBody2D.angularVelocity : 0f;

		foreach (Rigidbody body in bodies)
		{
            if (body && body.gameObject.layer == ragdollLayerInt)
            {
                body.detectCollisions = true;
                body.isKinematic = false;

                // Launch velocity = 2D velocity + random spread up to 66% of its speed per axis +
                // half of (finalPush + random finalPush). The 2D velocity is zero without a 2D body.
                body.velocity = velocity2D.AsVector3() + Maths.GetRandomVector(Vector3.one * (velocity2D.magnitude * 0.66f)) + (finalPush + Maths.GetRandomVector(finalPush)) * 0.5f;
                body.angularVelocity.Set(0, 0, angularVelocity2D + Maths.Random(500f));
                body.constraints = RigidbodyConstraints.None;
            }
		}

		foreach (Collider collider in colliders)
			if (collider && collider.gameObject.layer == ragdollLayerInt)
            {
				collider.material = limbMaterial;
				collider.enabled = true;
            }

		foreach (Collider2D collider in colliders2D)
		if (collider && collider.gameObject.layer == ragdollLayerInt)
			collider.enabled = true;

		foreach (Rigidbody body in bodies)
		{
			if (body != null && body.gameObject != null)
			{
				if (body.gameObject.layer == ragdollLayerInt)
				{
					Impact impact = body.gameObject.GetComponent<Impact>();
					if (impact)
					{
						Impact rootImpact = transform.root.GetComponent<Impact>();
						if (rootImpact)
						{
							impact.effects = new List<Impact.Effect>();
							// Shift binds tighter than &, so this keeps only root effects whose
							// mask has the bit of value 8 set.
							foreach (Impact.Effect effect in rootImpact.effects)
								if (((int)effect.mask >> 1 & 4) != 0)
									impact.effects.Add(effect);
						}
						impact.enabled = true;
					}

                    body.interpolation = (QualitySettings.GetQualityLevel() > 1) ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
				}
			}
		}

		// Refetching skips limbs already unparented by dismemberment, so only attached limbs get
		// the smoke prefab and later updates.
		limbs = bonesHolder.GetComponentsInChildren<Ragdoll3DLimb>();
		foreach (Ragdoll3DLimb limb in limbs)
			limb.smokePrefab = smokePrefab;
    }

	public bool IsDismembered()
	{
		// Limb health regenerates every update, so this only reports limbs that are below zero
		// right now.
		foreach (Ragdoll3DLimb limb in limbs)
			if (limb.health < 0f)
				return true;
		return false;
	}

	private bool IsTooFarOutOfScreen()
	{
		Camera cam = GameCamera.instance ? GameCamera.instance.cam : Camera.main;
		// Both conditions are needed: the renderer must be invisible and the XY distance from the
		// camera must exceed one world screen width.
		if (!anyRenderer.isVisible && (transform.root.position - new Vector3(cam.transform.position.x, cam.transform.position.y, 0)).magnitude > GameCamera.worldScreenWidth)
			return true;
		return false;
	}

    private bool IsTooMuchRagdolls()
    {
		// The cap rises with quality: at level 0 at most two ragdolls can be active, and at level
		// 3 at most five.
		return ragdollCount >= QualitySettings.GetQualityLevel() + 2;
    }

    public bool UseRagdolls()
    {
        return GraphicSettings.instance.Ragdolls && !Net.IsDedicated;
    }

	private void DisableIf()
	{
		if (IsTooFarOutOfScreen())
			gameObject.SetActive(false);

		foreach (Rigidbody body in bodies)
		{
            // Any body above speed 80 or angular speed 1000 raises the counter once per step. A
            // missing or non-colliding body ends the check for this step without lowering it.
            if (body && body.detectCollisions)
            {
				if (body.velocity.magnitude > 80 || body.angularVelocity.magnitude > 1000)
                {
					crazyCounter++;
					if (crazyCounter > 100)
                    {
						gameObject.SetActive(false);
						return;
                    }
                }
						
            }
            else
				return;
		}
		crazyCounter--;
		return;
	}
	public void ApplyForceAtPosition(Vector3 force, Vector3 pos)
	{
		if(bodies != null)
		foreach (Rigidbody body in bodies)
			if (body)
				body.AddForceAtPosition(force, pos);
	}

	public void Explode(Vector3 pos, float force, float radius, float upwards)
	{
		if (!ragdoll || bodies == null || limbs == null)
			return;

		// A quarter of the squared radius means limbs within half the radius are dismembered:
		// radius 6 gives 9, so limbs closer than 3 units come off.
		float MinSqrDistance = radius * radius / 4;
		foreach (Ragdoll3DLimb limb in limbs)
			if ((limb.transform.position - pos).sqrMagnitude < MinSqrDistance)
				limb.Dismember();

		foreach (Rigidbody body in bodies)
			if (body)
				body.AddExplosionForce(force, pos, radius, upwards);
	}

    private ModelVariations variations;
    private StandardObject standard;
    private Animator animator;
    private Renderer anyRenderer;
}
