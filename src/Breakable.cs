/*
 * Turns an intact object into a spray of physics chunks when its owner dies or when Explode is
 * called directly. Start prepares the object: it finds smoke points and copies its settings to
 * child Break components when setChildren is on. It then shows only the full mesh and freezes
 * every chunk. OnDied reads the last damage from Health and calls Explode, which computes a force
 * from that damage plus the strongest recent collision speed. Explode frees the chunks through
 * TurnRigidBodies, pushes the FracturedObject pieces, plays sound and smoke, fires OnBreak and
 * disables itself.
 */
using System.Collections.Generic;
using DarkRift;
using UnityEngine;
using UltimateFracturing;
using UberAudio;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

[System.Serializable]
public class BreakEvent : UnityEvent<Break> { }

public class Break : Modifiable
{
    public float explodeMultiplier = 100;
    public float minimumExplodeForce = 400;
    public float chunkVelocityTransfer = 0.75f;
    public float upwardsModifier = 0.5f;
    public float massScale = 1f;
    public float randomTorqueMultiplier = 1f;
    [System.NonSerialized]
    public BreakEvent OnBreak = new BreakEvent(); // event to register external callbacks, for setting off other breaks

    public MeshRenderer fullMesh;
    public bool setChildren;
    public bool manageCollisions;
    public float radius;
    public string breakSound;
    public string chunkDropSound;
    public GameObject destructPrefab;
    public GameObject smokingPrefab;
    [System.NonSerialized]
    public Vector2 lastCollisionVelocity;
    [System.NonSerialized]
    public float lastExplosionForce;
    
    /// <summary>
    /// Smoke anchor objects: children tagged "FX", plus any random points added in Start; Explode
    /// turns their children on.
    /// </summary>
    List<GameObject> fxpoints;
    Rigidbody2D body;
    StandardObject standard;

    private void Start()
    {
        body = GetComponent<Rigidbody2D>();
        standard = GetComponentInParent<StandardObject>();

        if (standard)
            standard.Died.AddListener(OnDied);

        // A non-positive radius is replaced by the size of the render bounds.
        if (radius <= 0)
            radius = Helper.GetRenderBounds(gameObject).size.magnitude;

        fxpoints = new List<GameObject>();
        Helper.AddChildrenWithTag(transform, "FX", fxpoints);

        //Set break attributes to children.
        if (setChildren)
        {
            // GetComponentsInChildren includes this component, so the loop also writes these
            // values back onto itself.
            foreach (var br in GetComponentsInChildren<Break>())
            {
                br.explodeMultiplier = explodeMultiplier;
                br.minimumExplodeForce = minimumExplodeForce;
                br.chunkVelocityTransfer = chunkVelocityTransfer;
                br.upwardsModifier = upwardsModifier;
                br.manageCollisions = manageCollisions;
                br.radius = radius;
                br.breakSound = breakSound;
                br.destructPrefab = destructPrefab;
                br.smokingPrefab = smokingPrefab;
            }

            //Retrieve all broken chunks.
            MeshRenderer[] chunks = transform.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer renderer in chunks)
            {
                //Exclude self object.
                if (renderer.gameObject == gameObject && renderer.enabled)
                    continue;

                //Get mesh from chunk.
                MeshCollider mesh = renderer.GetComponent<MeshCollider>();
                if (mesh == null)
                    continue;

                //Add smoke points.
                float r = mesh.bounds.max.magnitude;
                // Adds an FX point on this chunk only when Maths.Random(4) returns 0.
                if (Maths.Random(4) == 0)
                {
                    GameObject go = new GameObject("FX");
                    go.tag = "FX";
                    go.transform.parent = renderer.transform;
                    go.transform.localPosition = Vector2.zero;
                    fxpoints.Add(go);
                }
            }

            //First part creates fx points with smoke prefab.
            foreach (var fx in fxpoints)
                CreateFX(fx.transform, fx.transform.position);

            // Every renderer, including the full mesh, gets a BrokenChunk so it can play impact
            // effects and the drop sound when it lands.
            MeshRenderer[] allFragments = transform.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer rend in allFragments)
            {
                if (rend.GetComponent<BrokenChunk>() == null)
                    rend.gameObject.AddComponent<BrokenChunk>();
            }

            foreach (var b in transform.GetComponentsInChildren<BrokenChunk>())
            {
                b.dropSound = chunkDropSound;
            }

            foreach (Rigidbody body in transform.GetComponentsInChildren<Rigidbody>())
            {
                // Blends the chunk's own mass with massScale at a 25/75 ratio. For example, mass 2
                // with massScale 1 gives 0.5 + 0.75 = 1.25.
                body.mass = body.mass * 0.25f + massScale * 0.75f;
                body.gameObject.layer = (int)Layer.PropDeath;
            }
        }

        // Starts intact: only the full mesh is drawn and every chunk is kinematic with collisions
        // off. The collider switching applies only when manageCollisions is set.
        SetFullMesh(true);
        TurnRigidBodies(false, Vector2.zero, 0f);
    }

    void OnDestroy()
    {
        if (standard)
        {
            standard.Died.RemoveListener(OnDied);
        }
    }

    void OnCollisionEnter2D(Collision2D col)
    {
        // Keeps the strongest impact seen recently. Explode adds it to the explosion force and
        // carries it over into chunk velocity.
        if (col.relativeVelocity.magnitude > lastCollisionVelocity.magnitude)
        {
            lastCollisionVelocity = col.relativeVelocity;
        }
    }

    void FixedUpdate()
    {
        // Decays the stored impact by 5% per physics step. After 20 steps about 36% of it remains,
        // so old hits stop counting.
        lastCollisionVelocity *= 0.95f;
    }

    void OnDied(StandardObject died, Player damageOwner)
    {
        // Both the owning StandardObject and this object's Rigidbody2D are required; without them
        // a death is ignored.
        if (standard == null || body == null)
            return;

        float damage = 0f;
        Vector2 lastPosition = Vector2.zero;

        Health health = GetComponent<Health>();
        if (health)
        {
            damage = health.lastDamage;
            // A zero lastPosition is treated as unset, and the body's position is used as the
            // explosion centre instead.
            lastPosition = health.lastPosition.sqrMagnitude > 0f ? health.lastPosition : body.position;
        }

        Explode(lastPosition, damage);
    }

    public void Explode(Vector2 position, float force)
    {
        // Explode ends by setting enabled to false, so this check lets it run only once while the
        // component stays disabled.
        if (!enabled || (standard && standard.gameObject.HasTag(StandardObject.IMMEDIATE_DEATH)))
            return;

        //Disable full mesh.
        foreach (var others in transform.GetComponentsInParent<Break>())
            if (others.fullMesh)
                others.SetFullMesh(false);

        //Destroy all axles.
        foreach (var axle in GetComponentsInChildren<WheelJoint2D>())
        {
            // Wheel joints are removed so that wheels do not stay attached to a body that is
            // breaking apart.
            Destroy(axle);
        }

        //Destroy all shooter projectiles.
        foreach (var bullet in GetComponentsInChildren<StandardBullet>())
        {
            Destroy(bullet.gameObject);
        }

        //Break all attached ropes.
        foreach (var rope in GetComponentsInChildren<VerletRope>())
        {
            rope.Break();
        }

        //Scope the force of the explosion.
        if (!Net.IsDedicated)
        {
            // With the defaults, 5 damage and a stored hit speed of 3 give 400 + (5 + 3) × 100 =
            // 1200.
            float explodeForce = minimumExplodeForce + (force + lastCollisionVelocity.magnitude) * explodeMultiplier;
            foreach (var shatter in transform.GetComponentsInChildren<FracturedObject>())
            {
                // Pieces are pushed first by FracturedObject's own explosion; the next loop then
                // adds the impact carry-over and an upward kick to each piece.
                shatter.Explode(position, explodeForce);

                foreach (var chunk in shatter.ListFracturedChunks)
                {
                    if (chunk)
                    {
                        chunk.body.velocity += lastCollisionVelocity.AsVector3() * chunkVelocityTransfer;
                        // With a force of 1200 and a fixed step of 0.02, the upward kick falls
                        // between 2.4 and 4.8.
                        chunk.body.velocity += new Vector3(0, Random.Range(0.1f * explodeForce, 0.2f * explodeForce) * Time.fixedDeltaTime);
                    }
                }
            }

            //Turn on rigidbodies of chunks and shake them around.
            TurnRigidBodies(true, position, explodeForce);

            //FX part.
            if (!string.IsNullOrEmpty(breakSound))
                AudioManager.Instance.Play(breakSound, gameObject);

            foreach (var go in fxpoints)
            {
                if (!go)
                    continue;

                for (int i = 0; i < go.transform.childCount; i++)
                {
                    // LimitEffects is checked for each child, so a limit reached partway through
                    // leaves the remaining smoke off.
                    if (!(FracturedObject.LimitEffects()))
                        go.transform.GetChild(i).gameObject.SetActive(true);
                }
            }

            lastExplosionForce = explodeForce;
        }

        // Child Break components are disabled so they cannot explode again on their own after the
        // parent broke.
        if (setChildren)
        {
            foreach (var br in transform.GetComponentsInChildren<Break>())
            {
                br.enabled = false;
            }
        }

        // Listeners run on dedicated servers too, because only the visual and physical part above
        // is skipped there.
        OnBreak.Invoke(this);
        enabled = false;
    }

    //Turn on rigidbodies of chunks and shake them around.
    void TurnRigidBodies(bool on, Vector2 explodePosition, float explodeForce)
    {
        //Retrieve all chunks around.
        var chunks = transform.GetComponentsInChildren<MeshRenderer>();
        foreach (var chunk in chunks)
        {
            //Skip fracture chunks.
            if (chunk.GetComponent<FracturedChunk>() != null)
                continue;

            // When breaking, the chunk's 3D collider is turned on and this object's own 2D
            // collider and body are turned off, handing collision over to the chunks. In the
            // freezing call this happens only if manageCollisions is set.
            if (manageCollisions || on)
            {
                //Collider of the chunk so they will collide with map collider.
                var collider = chunk.GetComponent<Collider>();
                if (collider)
                    collider.enabled = on;

                var collider2 = GetComponent<Collider2D>();
                if (collider2)
                    collider2.enabled = !on;

                if (on)
                {
                    var parentBody = GetComponent<Rigidbody2D>();
                    if (parentBody)
                        parentBody.simulated = false;
                }
            }

            //Chunk rigidbody for physical properties.
            var rigid = chunk.GetComponent<Rigidbody>();
            if (rigid)
            {
                //When chunk turn on.
                rigid.isKinematic = !on;
                rigid.detectCollisions = on;
                if (on && explodeForce > 0f)
                {
                    //Apply explosion to chunk.
                    rigid.AddExplosionForce(explodeForce, explodePosition, 0f, upwardsModifier);
                    rigid.velocity += lastCollisionVelocity.AsVector3() * chunkVelocityTransfer;
                    // Adds a random velocity with each axis in ±explodeForce, scaled by
                    // randomTorqueMultiplier and the fixed time step.
                    rigid.velocity += new Vector3(Random.Range(-explodeForce, explodeForce), Random.Range(-explodeForce, explodeForce), Random.Range(-explodeForce, explodeForce)) * randomTorqueMultiplier * Time.fixedDeltaTime;
                    //Apply some random torque
                    rigid.AddTorque(new Vector3(Maths.RandomRange(-explodeForce, explodeForce), Maths.RandomRange(-explodeForce, explodeForce), Maths.RandomRange(-explodeForce, explodeForce)*randomTorqueMultiplier));
                }

                if (on)
                {
                    // Moving the chunk under the map's temporary container detaches it, so it no
                    // longer follows this object's transform.
                    chunk.transform.parent = Map.instance.constructTemp;
                    
                    //Add timer to delete, when chunk spawns.
                    chunk.gameObject.AddComponent<DieTimer>().SecondsToDie = Random.Range(3f, 5f);

                    //Pre-softness stuff.
                    if (QualitySettings.GetQualityLevel() > 2 && on)
                        rigid.interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
        }
    }

    void CreateFX(Transform parent, Vector3 position)
    {
        // The instance is created inactive under the FX point, keeping its local placement until
        // Explode enables it.
        var go = GameObject.Instantiate(smokingPrefab, position, parent.rotation, parent);
        go.SetActive(false);
    }

    //Merging chunks and full mesh together.
    void SetFullMesh(bool active)
    {
        // With true, only the full mesh is drawn; with false, every other renderer is shown and
        // the full mesh is hidden.
        if (fullMesh)
        {
            //Disable all renderers, except full mesh.
            var renderers = GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer rend in renderers)
            {
                if (rend == fullMesh.GetComponent<MeshRenderer>())
                    continue;

                rend.enabled = !active;
            }

            //Enable full mesh.
            fullMesh.enabled = active;
        }
    }
}
