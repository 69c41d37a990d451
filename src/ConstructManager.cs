/*
 * Owns a construct's parts and constraints and steps their physics. FixedUpdate calls
 * PhysicsUpdate, which rebuilds islands (connected groups) when flagged. For each awake island it
 * integrates parts, solves constraints over several iterations and runs collisions. Then, on the
 * server, it removes overstressed or out-of-bounds constraints. The add and remove methods keep
 * the master lists, per-part link lists, ids and islands consistent, and a part left without links
 * is removed with its last link. The Master_ variants act only on the server.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using static Construct;
using UnityEngine;
using UnityEngine.Events;

// Settings
// - Iterations:    More iterations = firmer but slower physics
// - GravityScale:  How fast objects accelerate downwards
// - MassScale:     Defines how heavy objects are

// Part
// - Mass:          How heavy it is

// Constraint
// - Distance:      Length of a constraint
// - Constraint:    How stiff it is
// - Pull:          Allows this constraint to be stretched
// - Push:          Allows this constraint to be compressed

[System.Serializable]
public class PartEvent : UnityEvent<Part>
{
}

[DisallowMultipleComponent]
public class ConstructManager : MonoBehaviour
{
    /// <summary>
    /// Set by the latest Awake and cleared in OnDestroy.
    /// </summary>
    public static ConstructManager instance;

    /// <summary>
    /// Shared defaults copied into the fields below in Start when useStaticSettings is true,
    /// overriding inspector values.
    /// </summary>
    public static int _iterations = 5;
    public static float _timeStep = 0.0075f;
    public static float _gravityScale = 1.0f;
    public static float _massScale = 2.5f;
    public static float _sleepFactor = 0.000005f;
    public static float _stressFactor = 0;
    public static bool _updateStructureDistances = false;

    public bool useStaticSettings = true;

    public int iterations = 1;
    public float timeStep = 0.0075f;
    public float gravityScale = 1.0f;
    public float massScale = 2.5f;
    public float sleepFactor = 0.000005f;
    public float stressFactor = 0;

    public bool updateStructureDistances = false;

    public bool partCollisions = true;
    /// <summary>
    /// When true, only parts with exactly one link run Collide.
    /// </summary>
    public bool onlyDanglingPartCollisions = true;
    public bool constraintCollisions = true;
    public Phys debugPhysics;
    public Forces debugForces;

    public bool indestructible = false;
    public bool loadOnStart = false;

    public List<string> elementPrefabs = new List<string>();
    public List<Part> parts = new List<Part>();
    public List<Constraint> constraints = new List<Constraint>();

    [System.NonSerialized] public Map map;
    [System.NonSerialized] public ConstructSync sync;
    [System.NonSerialized] public IslandList islands = new IslandList();
    [System.NonSerialized] public bool islandsNeedUpdate;

    [System.NonSerialized] public bool syncEnabled = true;
    /// <summary>
    /// Next ids to hand out. Awake starts both at 1; Clear resets them to 0.
    /// </summary>
    [System.NonSerialized] public ushort partIndex;
    [System.NonSerialized] public ushort conIndex;

    [System.NonSerialized] public PartEvent NewPart;
    [System.NonSerialized] public PartEvent DelPart;
    [System.NonSerialized] public ConstraintEvent NewConstraint;
    [System.NonSerialized] public ConstraintEvent DelConstraint;
    [System.NonSerialized] public ConstructBodyEvent NewBody;
    [System.NonSerialized] public ConstructBodyEvent DelBody;
    [System.NonSerialized] public Player builderPlayer;

    [Header("Debug")] public bool drawStress = true;
    public bool drawParts = true;
    public bool drawLabels = true;
    public bool drawConstraints = true;

    /// <summary>
    /// Stays null until rules are loaded. While null, any constraint whose p1 leaves the map bounds
    /// is removed.
    /// </summary>
    MapBoundsHandling boundsHandling = null;

    void Awake()
    {
        instance = this;

        map = GetComponentInParent<Map>();
        sync = GetComponent<ConstructSync>();

        conIndex = partIndex = 1;

        NewPart = new PartEvent();
        DelPart = new PartEvent();
        NewConstraint = new ConstraintEvent();
        DelConstraint = new ConstraintEvent();
        NewBody = new ConstructBodyEvent();
        DelBody = new ConstructBodyEvent();

        EventAggregator.AddListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);
    }

    void Start()
    {
        if (useStaticSettings)
        {
            iterations      = _iterations;
            timeStep        = _timeStep;
            gravityScale    = _gravityScale;
            massScale       = _massScale;
            sleepFactor     = _sleepFactor;
            stressFactor    = _stressFactor;
            updateStructureDistances = _updateStructureDistances;
        }

        if (Application.isEditor && loadOnStart)
        {
            ConstructSerialization.LoadFromFile(this, "saved.json");
        }

        if (Caches.loadAll)
        {
            ConstructBody[] elements = Resources.LoadAll("", typeof(ConstructBody)).Cast<ConstructBody>().ToArray();
            for (int i = 0; i < elements.Length; i++)
            {
                elementPrefabs.Add(elements[i].gameObject.name);
            }
        }
    }

    private void OnDestroy()
    {
        instance = null;
        EventAggregator.RemoveListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);
    }

    void OnRulesLoaded(IGameEvent e)
    {
        // Unity's overloaded null check skips the work when this component has already been
        // destroyed.
        if (this == null)
        {
            return;
        }
        boundsHandling = e.Sender.GetComponent<MapBoundsHandling>();
    }

    void FixedUpdate()
    {
        PhysicsUpdate(timeStep);
    }

    // Adds a Part
    public Part AddPart(Vector2 pos, Phys phys, bool immovable = false)
    {
        // Post-increment: the first part after Awake gets id 1 and partIndex becomes 2.
        Part part = new Part(pos, phys) {refId = partIndex++};
        part.immovable = immovable;
        part.Init(this);

        return part;
    }

    // Adds a Constraint
    public Constraint AddConstraint(Part p1, Part p2, Forces forces = default(Forces))
    {
        Constraint constraint = new Constraint(p1, p2, forces) {refId = conIndex++};
        constraint.Init(this);

        return constraint;
    }

    /// <summary>
    /// Returns early for deleted links, so repeated calls do nothing. fromPart names the part being
    /// removed by RemovePart, so it is not removed again recursively.
    /// </summary>
    public void RemoveConstraint(Constraint con, Part fromPart = null)
    {
        if (con == null)
        {
            Debug.LogWarning("remove constraint is null");
            return;
        }

        if (con.deleted)
        {
            return;
        }

        // Fires before teardown, so listeners still see the link attached to its parts.
        DelConstraint.Invoke(con);

        if (con.body)
        {
            con.body.Destruct(con.body.destructEffect, true);
            con.body = null;
        }

        con.p1.constraints.Remove(con);
        con.p2.constraints.Remove(con);
        constraints.Remove(con);

        // Parts left with no links are removed as well.
        if (con.p1.constraints.Count == 0 && con.p1 != fromPart)
        {
            RemovePart(con.p1);
        }

        if (con.p2.constraints.Count == 0 && con.p2 != fromPart)
        {
            RemovePart(con.p2);
        }

        con.removed = true;
        con.deleted = true;

        // Wakes the islands at both ends using their old indices; the islands themselves are
        // rebuilt on the next PhysicsUpdate.
        IslandUnsleep(con.p1);

        if (con.p1.island != con.p2.island)
        {
            IslandUnsleep(con.p2);
        }

        islandsNeedUpdate = true;
    }

    public void RemovePart(Part p)
    {
        if (p == null)
        {
            return;
        }

        if (p.deleted)
        {
            return;
        }

        // Runs backwards because each RemoveConstraint call takes the link out of p.constraints.
        for (int i = p.constraints.Count - 1; i >= 0; i--)
        {
            RemoveConstraint(p.constraints[i], p);
        }

        DelPart.Invoke(p);
        parts.Remove(p);

        p.removed = true;
        p.deleted = true;
        IslandUnsleep(p);

        islandsNeedUpdate = true;
    }

    public void Master_RemoveConstraint(Constraint con, Part fromPart = null)
    {
        if (!Net.IsServer || con.deleted) return;

        // Sends the removal before tearing it down locally; non-server callers do nothing.
        sync.Master_SendRemoveConstraint(con);
        RemoveConstraint(con, fromPart);
    }

    public void Master_RemovePart(Part p)
    {
        if (!Net.IsServer || p.deleted) return;

        RemovePart(p);
    }

    public void PhysicsUpdate(float timeStep)
    {
        // Steps under 0.0001 are skipped entirely.
        if (timeStep < 0.0001f) return;

        if (islandsNeedUpdate)
        {
            CalcIslands();
        }

        foreach (Island island in islands)
        {
            // Each movable part updates its sleep state. The island sleeps only if every part is
            // sleeping or immovable, and a sleeping island skips integration, solving and
            // collisions.
            if (sleepFactor > 0)
            {
    #pragma warning disable 162
                int sleeping = 0;
                for (int i = 0; i < island.parts.Count; i++)
                {
                    Part part = island.parts[i];

                    if (!part.immovable) part.Sleeping(sleepFactor);
                    if (part.sleeping || part.immovable) sleeping++;
                }
                island.sleeping = (sleeping == island.parts.Count);
    #pragma warning restore 162
            }

            if (!island.sleeping)
            {
                // Integrate
                for (int i = 0; i < island.parts.Count; i++)
                {
                    Part part = island.parts[i];

                    // prePos is recorded for every part, immovable ones included, before
                    // integration.
                    part.prePos = part.pos;

                    if (!part.immovable && !part.sleeping)
                    {
                        part.Integrate(timeStep, gravityScale);
                    }
                }

                // Satisfy Constraints
                for (int i = 0; i < iterations; i++)
                {
                    for (int j = 0; j < island.constraints.Count; j++)
                    {
                        Constraint con = island.constraints[j];
                        // Stress is cleared once per step, so it holds the largest error over all
                        // iterations of this step.
                        if (i == 0) con.stress = 0;
                        con.Satisfy();
                    }
                }

                // Handle Collisions
                if (partCollisions)
                {
                    for (int i = 0; i < island.parts.Count; i++)
                    {
                        Part part = island.parts[i];
                        if (!onlyDanglingPartCollisions || part.constraints.Count == 1)
                        {
                            part.Collide();
                        }
                    }
                }

                if (constraintCollisions)
                {
                    for (int i = 0; i < island.constraints.Count; i++)
                    {
                        Constraint con = island.constraints[i];
                        con.Collide();
                    }
                }
            }
        }

        if (Net.IsServer)
        {
            // Check stresses
            for (int i = constraints.Count - 1; i >= 0; i--)
            {
                Constraint c = constraints[i];

                // Remove stressed out constraints
                if (c.GetStress() > 0.99f && !indestructible)
                {
                    c.removed = true;
                }

                Part p1 = c.p1;

                // Use bounds script to destroy construct objects
                if (map.bounds.Contains(p1.pos) == false)
                {
                    if (boundsHandling == null || (p1.pos.y < map.bounds.min.y && boundsHandling.destroyObjectsOutOfBoundsBottom ||
                                                   p1.pos.y > map.bounds.max.y && boundsHandling.destroyObjectsOutOfBoundsTop ||
                                                   p1.pos.x > map.bounds.max.x && boundsHandling.destroyObjectsOutOfBoundsRight ||
                                                   p1.pos.x < map.bounds.min.x && boundsHandling.destroyObjectsOutOfBoundsLeft))
                    {
                        c.removed = true;
                    }
                }

                if (c.removed)
                {
                    Master_RemoveConstraint(c);

                    if (i > constraints.Count)
                    {
                        i = constraints.Count;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing unless updateStructureDistances is set. Otherwise it runs RecursiveSatisfy from
    /// part repeatedly, clearing visit flags before each pass. Links still flagged after the last
    /// pass then take their current length as their new rest distance.
    /// </summary>
    public void UpdateStructure(Part part)
    {
        if (!updateStructureDistances)
        {
            return;
        }

        for (int i = 0; i < iterations; i++)
        {
            for (int j = 0; j < constraints.Count; j++)
            {
                Constraint con = constraints[j];
                con.p1.recursed = con.p2.recursed = con.recursed = false;
            }

            part.RecursiveSatisfy();
        }

        for (int i = 0; i < constraints.Count; i++)
        {
            Constraint con = constraints[i];
            if (con.recursed)
            {
                con.p1.UpdatePhys();
                con.p2.UpdatePhys();
                con.distance = con.GetCurrentDistance();
            }
        }
    }

    /// <summary>
    /// Islands flagged for sync are sent before the list is cleared. Every part is then reset to
    /// island -1 and each unvisited part seeds a new island, so indices run 0 to n-1. A part with
    /// no links forms an island of its own.
    /// </summary>
    public void CalcIslands()
    {
        int nextIsland = 0;
        islandsNeedUpdate = false;

        foreach (Island island in islands)
        {
            if (island.needsSync)
            {
                sync.Master_SendIsland(island);
            }
        }

        for (int i = 0; i < parts.Count; i++)
        {
            Part part = parts[i];
            part.recursed = false;
            part.island = -1;
        }
        for (int i = 0; i < constraints.Count; i++)
        {
            Constraint con = constraints[i];
            con.recursed = false;
        }

        islands.Clear();

        for (int i = 0; i < parts.Count; i++)
        {
            Part part = parts[i];
            if (!part.recursed)
            {
                Islandize(part, nextIsland++);
            }
        }
    }

    /// <summary>
    /// Depth-first flood fill, so recursion depth grows with the length of a chain. Each link joins
    /// the island of the first part that reaches it, and any immovable part makes the island
    /// grounded.
    /// </summary>
    public void Islandize(Part p, int islandIndex)
    {
        p.recursed = true;
        p.island = islandIndex;

        if (islands.Count <= islandIndex)
        {
            Island newIsland = new Island();
            islands.Add(newIsland);
        }

        Island island = islands[islandIndex];
        island.id = (short)islandIndex;
        island.parts.Add(p);

        if (p.immovable)
        {
            island.grounded = true;
        }

        for (int i = 0; i < p.constraints.Count; i++)
        {
            Constraint con = p.constraints[i];
            if (!con.recursed)
            {
                island.constraints.Add(con);
                con.recursed = true;

                if (!con.p1.recursed)
                {
                    Islandize(con.p1, islandIndex);
                }
                if (!con.p2.recursed)
                {
                    Islandize(con.p2, islandIndex);
                }
            }
        }
    }

    public Island GetIsland(Part p)
    {
        // Returns null for -1 or for a stale index beyond the current island count.
        if (Maths.IsWithin(p.island, 0, islands.Count - 1))
        {
            return islands[p.island];
        }

        return null;
    }

    /// <summary>
    /// Wakes every part in the part's island and returns the island, or returns null when its index
    /// is out of range.
    /// </summary>
    public Island IslandUnsleep(Part part)
    {
        if (Maths.IsWithin(part.island, 0, islands.Count - 1))
        {
            Island island = islands[part.island];
            for (int i = 0; i < island.parts.Count; i++)
            {
                Part cPart = island.parts[i];
                cPart.Awaken();
            }

            return island;
        }

        return null;
    }

    // Clears the construct
    public void Clear()
    {
        // Destroys body and attachment objects and empties all lists without firing the Del
        // events, then flags the islands for rebuilding.
        Debug.Log("Construct CLEAR");
        for (int i = 0; i < constraints.Count; i++)
        {
            if (constraints[i].body)
            {
                StandardObject.GetRidOf(constraints[i].body.gameObject);
            }
        }

        for (int i = 0; i < parts.Count; i++)
        {
            foreach (var attachment in parts[i].attachments)
            {
                StandardObject.GetRidOf(attachment.gameObject);
            }
        }

        islands.Clear();
        constraints.Clear();
        parts.Clear();

        // Ids restart at 0 here, whereas Awake starts them at 1.
        conIndex = partIndex = 0;
        islandsNeedUpdate = true;
    }
}
