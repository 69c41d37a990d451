using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Point mass of a construct: stepped by damped Verlet integration, with state derived each step
/// from the bodies of its connected constraints.
/// </summary>
[Serializable]
public class Part
{
    public Part()
    {
    }

    /// <param name="pos">Position of the part</param>
    /// <param name="phys">Phys mode that the part uses</param>
    public Part(Vector2 pos, Construct.Phys phys)
    {
        this.pos = pos;
        this.phys = phys;
    }

    /// <summary>
    /// Ring buffer length for HasSimilarInHistory; Init fills every slot so that a fresh part never
    /// compares against zeroed states.
    /// </summary>
    private static readonly uint HistorySize = 30;
    private State[] history = new State[HistorySize];

    /// <summary>Part id used to identify the part</summary>
    [Newtonsoft.Json.JsonProperty("Id")]
    public ushort refId;

    /// <summary>Position of part in Vector2 form</summary>
    [Newtonsoft.Json.JsonProperty("Pos")]
    public Vector2 pos;

    /// <summary>If this part can be moved</summary>
    [Newtonsoft.Json.JsonProperty("Immovable")]
    public bool immovable;

    /// <summary>Mode of phys this part is using</summary>
    public Construct.Phys phys;

    /// <summary>Where the part was last frame</summary>
    public Vector2 oldPos;

    /// <summary>
    /// Position at the start of the step; Collide raycasts from here to pos, so it must be set
    /// before Integrate moves the part.
    /// </summary>
    public Vector2 prePos;

    /// <summary>Constraints connected to this part</summary>
    [NonSerialized]
    public List<Constraint> constraints = new List<Constraint>();

    [NonSerialized]
    public List<ConstructAttachment> attachments = new List<ConstructAttachment>();

    [NonSerialized]
    public HashSet<Collider2D> ignoreColliders = new HashSet<Collider2D>();

    /// <summary>If the part is currently sleeping</summary>
    public bool sleeping;

    /// <summary>
    /// Decays by 0.01 each slow step and resets to 1 on any fast step; Sleeping compares it against
    /// a threshold derived from sleepFactor.
    /// </summary>
    public float sleepCoef;

    /// <summary>ConstructManager class that defines game world manager that is the master of the construct</summary>
    public ConstructManager parent;

    /// <summary>
    /// Gameobject linked to this part
    /// </summary>
    public GameObject go;

    /// <summary>
    /// Passive rigid body linked to this part
    /// </summary>
    public Rigidbody2D body;

    /// <summary>
    /// Force accumulated for next integrate
    /// </summary>
    Vector2 acceleration = Vector2.zero;

    /// <summary>
    /// Generic temp vector
    /// </summary>
    private Vector2 tempVec = Vector2.zero;

    /// <summary>
    /// Visited flag used during recursive traversal
    /// </summary>
    public bool recursed;

    /// <summary>
    /// Has this part been removed
    /// </summary>
    public bool removed;

    /// <summary>
    /// Has this part been deleted
    /// </summary>
    public bool deleted;

    /// <summary>
    /// Last sent state
    /// </summary>
    public State sent = new State();

    /// <summary>
    /// Used state history when doing remote master updates
    /// </summary>
    uint historyIndex = 0;

    /// <summary>
    /// Mass calculated every integrate
    /// </summary>
    public float mass;

    /// <summary>
    /// Overall damp calculated every integrate
    /// </summary>
    public float damp;

    /// <summary>
    /// Overall gravity scale calculated every integrate
    /// </summary>
    public float gravityScale;

    /// <summary>
    /// Overall force transfer scale calculated every integrate
    /// </summary>
    public float elementCollisionForceTransfer;

    /// <summary>
    /// Overall collision layer mask calculated every integrate
    /// </summary>
    public LayerMask collisionLayer;

    /// <summary>
    /// Used to allow lookup of the connected Island
    /// </summary>
    public int island = -1;

    /// <summary>
    /// Verlet step: new pos = pos + damp * (pos - oldPos) + a * dt². With damp 0.98, pos 1, oldPos
    /// 0 and no force, the result is 1.98.
    /// </summary>
    public void Integrate(float timeStep, float globalGravityScale)
    {
        if (parent.drawParts)
            Debug.DrawRay(pos, 0.05f * acceleration, Color.green);

        // Derived values are rebuilt from scratch each step, so a removed constraint stops
        // contributing immediately.
        mass = 0;
        damp = 0;
        gravityScale = 0;
        elementCollisionForceTransfer = 0;
        // The ground is always in the mask; element layers are OR'd on top.
        collisionLayer = parent.map.groundLayer;

        if (constraints.Count > 0)
        {
            // Averages divide by all constraints, including those with no body, so bodiless
            // constraints pull the averages toward zero.
            float count = constraints.Count;
            foreach (Constraint c in constraints)
            {
                if (c.body != null)
                {
                    mass += c.body.element.phys.mass * parent.massScale;
                    damp += c.body.element.phys.damp;
                    gravityScale += c.body.element.phys.gravityScale;
                    elementCollisionForceTransfer += c.body.element.forces.elementCollisionForceTransfer;
                    collisionLayer |= c.body.element.collisionLayer;
                }
            }

            mass /= count;
            damp /= count;
            gravityScale /= count;
            elementCollisionForceTransfer /= count;
        }

        // Each attachment halves the mass: two attachments give mass / 4.
        foreach (var attach in attachments)
            mass /= 2;

        // A part with no bodied constraints ends with mass 0 and is left unmoved, which also
        // avoids dividing by zero below.
        if (mass < Construct.Error) //ignore broken blocks
            return;

        tempVec = pos;
        acceleration.x += Physics2D.gravity.x * globalGravityScale * gravityScale;
        acceleration.y += Physics2D.gravity.y * globalGravityScale * gravityScale;
        // Mass is applied only after gravity is added, so heavier parts fall more slowly here
        // unless the caller scales forces.
        acceleration /= mass;

        pos = (1f + damp) * pos - damp * oldPos + acceleration * timeStep * timeStep;

        oldPos = tempVec;
        acceleration = Vector2.zero;

        if (go)
            body.position = pos;

        // Records post-step state; the index wraps so the last HistorySize steps are kept.
        history[historyIndex].pos = pos;
        history[historyIndex].oldPos = oldPos;
        historyIndex = (historyIndex + 1) % HistorySize;
    }

    /// <summary>
    /// Perform collision checking and resolution
    /// </summary>
    public void Collide()
    {
        if (this.sleeping || this.immovable)
            return;

        // Sweeps along this step's whole path so that fast parts cannot tunnel through thin
        // colliders.
        Vector2 delta = pos - prePos;
        float velocity = Maths.Normalize(ref delta);
        float error = Construct.Error;

        // Hits are taken nearest first, so the first blocking hit decides where the part ends up.
        foreach (RaycastHit2D hit in Physics2D.RaycastAll(prePos, delta, velocity + error, (int)collisionLayer).OrderBy(h => h.distance).ToArray())
            if (hit.collider != null)
                if (!ignoreColliders.Contains(hit.collider))
                    if (!Physics2DCollision(hit, delta, velocity))
                    {
                        // Placed just off the surface along the normal; oldPos = pos zeroes
                        // velocity so that Verlet does not carry the part through next step.
                        pos = hit.point + error * hit.normal;
                        oldPos = pos;
                        break;
                    }
    }

    /// <summary>
    /// Returns true when the hit should be passed through rather than blocking the part.
    /// </summary>
    bool Physics2DCollision(RaycastHit2D hit, Vector2 delta, float velocity)
    {
        bool ignoreCollision = false;

        if (Helper.IsInLayer(parent.map.groundLayer, hit.collider.gameObject.layer))
        {
            // Breaking against the ground happens only on the server; clients receive the result
            // through sync.
            if (Net.IsServer && !ConstructManager.instance.indestructible)
            {
                for (int i = 0; i < constraints.Count; i++)
                {
                    Constraint con = constraints[i];
                    ConstructBody conBody = con.body;
                    // A constraint breaks if it is a dangling end or the impact speed times the
                    // transfer factor reaches its break force; a broken constraint no longer
                    // blocks.
                    if (con.IsDanglingEnd() || (conBody && velocity * conBody.element.forces.elementCollisionForceTransfer >= conBody.element.forces.elementCollisionBreakForce))
                        con.removed = ignoreCollision = true;
                }
            }
        }
        else
        {
            ConstructBody conBody = hit.collider.GetComponent<ConstructBody>();
            // Only other construct beams take this path; other colliders fall through to false and
            // block.
            if (conBody && conBody.constraint != null) //part part collision ONLY
            {
                foreach (var con in constraints)
                {
                    // Beams attached to this part never collide with it.
                    if (con.body && con.body.gameObject == hit.collider.transform.gameObject)
                        return true;
                }

                if (!ConstructManager.instance.indestructible)
                {
                    Vector2 force = delta * velocity * mass * elementCollisionForceTransfer;
                    if (conBody.constraint.IsDanglingEnd() || force.magnitude >= conBody.element.forces.elementCollisionBreakForce)
                        ignoreCollision = conBody.constraint.removed = true;
                    // A part hanging on a single constraint is removed on any beam contact.
                    if (constraints.Count == 1)
                        ignoreCollision = removed = true;
                }
            }
            //ignore collision because its custom build or debris
        }
        return ignoreCollision;
    }

    public void Sleeping(float sleepFactor)
    {
        // Pending force is added because GetVelocity shows only last step's motion.
        Vector2 vel = GetVelocity() + 0.1f * acceleration / mass; //take acceleration into account, because it's not factored into
        if (vel.sqrMagnitude < sleepFactor)
            sleepCoef -= 0.01f;
        else
            sleepCoef = 1f;
        // Despite its name, wakeUp is true when the part should sleep. Its threshold shrinks with
        // timeScale, so slow motion sleeps less readily.
        bool wakeUp = sleepCoef < sleepFactor * sleepFactor * Time.timeScale;
        if (wakeUp && !sleeping)
        {
            // On falling asleep, velocity is zeroed and prePos is aligned so that Collide sees no
            // motion afterwards.
            oldPos = prePos = vel = pos;
            acceleration = Vector2.zero;
        }
        if (!wakeUp && sleeping)
            Awaken();
        sleeping = wakeUp;
    }

    public float AddForce(Vector2 force)
    {
        float magnitude = force.magnitude;
        // Forces above Construct.TooMuch drop all acceleration pending this step, not just the new
        // force; the magnitude is still returned.
        if (magnitude > Construct.TooMuch)
        {
            Debug.LogWarning("Too much force on part " + force);
            acceleration = Vector2.zero;
            return magnitude;
        }
        acceleration += force;
        return magnitude;
    }

    public Vector2 GetVelocity()
    {
        return pos - oldPos;
    }

    public void SetVelocity(Vector2 vel)
    {
        oldPos = pos - vel;
    }

    public void SetPosition(Vector2 p)
    {
        oldPos = pos = p;
    }

    /// <summary>
    /// Depth-first over the connected graph; the recursed flags on parts and constraints must be
    /// cleared by the caller before the next pass.
    /// </summary>
    public void RecursiveSatisfy()
    {
        recursed = true;
        Vector2 velo = GetVelocity();
        foreach (Constraint c in constraints)
        {
            if (!c.recursed)
            {
                c.Satisfy();
                c.recursed = true;
                if (!c.p1.recursed)
                    c.p1.RecursiveSatisfy();
                if (!c.p2.recursed)
                    c.p2.RecursiveSatisfy();
                c.stress = 0;
            }
        }
        // Velocity is restored so that position correction from Satisfy does not become Verlet
        // velocity.
        SetVelocity(velo);
    }

    public void UpdatePhys()
    {
        // Defaults: the Min calls can only lower them. gravityScale is a running pair average, so
        // later constraints weigh more.
        phys.damp = 1;
        phys.mass = 2;
        phys.gravityScale = 1;
        foreach (Constraint c in constraints)
        {
            if (c.body)
            {
                var p = c.body.element.phys;
                phys.damp = Mathf.Min(phys.damp, p.damp);
                phys.gravityScale = (phys.gravityScale + p.gravityScale) / 2;
                phys.mass = Mathf.Min(phys.mass, p.mass);
            }
        }
    }

    /// <summary>
    /// Counts immovable parts reachable from this one; it shares the recursed flags with
    /// RecursiveSatisfy.
    /// </summary>
    public void CalcGroundContacts(ref int count)
    {
        recursed = true;
        if (immovable)
            count++;
        foreach (Constraint c in constraints)
        {
            if (!c.recursed)
            {
                c.recursed = true;
                if (!c.p1.recursed)
                    c.p1.CalcGroundContacts(ref count);
                if (!c.p2.recursed)
                    c.p2.CalcGroundContacts(ref count);
            }
        }
    }

    public void Awaken()
    {
        if (sleeping)
        {
            sleeping = false;
            sleepCoef = 1;
        }
    }

    public void AddAttachment(ConstructAttachment attach)
    {
        attachments.Add(attach);
    }

    public void RemoveAttachment(ConstructAttachment attach)
    {
        attachments.Remove(attach);
    }

    /// <summary>
    /// Creates a static body lazily so that engine rigid bodies can collide with the part.
    /// </summary>
    public GameObject GetGameObject()
    {
        if (!go)
        {
            go = new GameObject("partgo");
            go.transform.parent = Map.instance.constructTemp;
            body = go.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Static;
            body.position = pos;
        }
        return go;
    }

    public Rigidbody2D GetRigidBody()
    {
        GetGameObject();
        return body;
    }

    /// <summary>
    /// Checks the last HistorySize states to see if any of the state are similar within similarity
    /// </summary>
    public bool HasSimilarInHistory(Vector2 p, Vector2 op, float similarity = 0.05f)
    {
        State cmp = new State() { pos = p, oldPos = op };

        for (int i = 0; i < HistorySize; i++)
            if (StateDifference(cmp, history[i]) < similarity)
                return true;

        return false;
    }

    public State GetState()
    {
        return new State() { pos = pos, oldPos = oldPos };
    }

    /// <summary>
    /// Update sent state
    /// </summary>
    public void UpdateSentState()
    {
        sent.pos = pos;
        sent.oldPos = oldPos;
    }

    public float StateDifference(State s1, State s2)
    {
        // Each squared difference is capped at 1, so the result lies in [0, 1]. With pos 0.2 apart
        // and oldPos equal, the result is 0.04 / 2 = 0.02.
        return (Mathf.Min((s1.pos - s2.pos).sqrMagnitude, 1) + Mathf.Min((s1.oldPos - s2.oldPos).sqrMagnitude, 1)) / 2;
    }

    public struct State
    {
        public Vector2 pos;
        public Vector2 oldPos;
    }

    public void Init(ConstructManager parent)
    {
        // A second Init is a no-op, so a part is never registered twice.
        if (this.parent) //skip if already init
            return;
        prePos = oldPos = pos;
        this.parent = parent;
        Awaken();
        parent.parts.Add(this);
        parent.islandsNeedUpdate = true;
        if (parent.syncEnabled)
            parent.sync.Master_SendPart(this);
        // Keeps partIndex above every id in use; for example, refId 7 makes it at least 8.
        if (refId + 1 > parent.partIndex)
            parent.partIndex = (ushort)(refId + 1);
        for (int i = 0; i < HistorySize; i++)
        {
            history[i].pos = pos;
            history[i].oldPos = oldPos;
        }
        UpdateSentState();
        parent.NewPart.Invoke(this);
    }
}
