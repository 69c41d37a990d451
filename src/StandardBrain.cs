/*
 * Bot brain that gathers targets around the bot, refreshes shared globals and runs named actions.
 * Init must be called with the bot's GameObject before Update, since it fills the fixed pool of 50
 * targets and randomises the timers. Each Update refreshes globals at several rates, periodically
 * rebuilds the target list and calls Decide, and runs the current decision. It then runs the
 * actions queued by Nav for that one frame. It also clears the ignore list on a timer and tracks
 * how long the bot has stayed within stuckRadius. StandardDecision is a base decision bound to one
 * brain, with a failure cooldown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Newtonsoft;
using Newtonsoft.Json;
using CodeStage.AntiCheat.ObscuredTypes;

[System.Serializable]
public class StandardBrain : Brain
{
    [NonSerialized]
    public GameObject gameObject;

    [System.Serializable]
    public new class Search 
    {
        [JsonProperty("Range")]
        public float range;

        [JsonProperty("DistanceXModifier")]
        public float distanceXModifier;
        [JsonProperty("DistanceYModifier")]
        public float distanceYModifier;
        
        [JsonProperty("Visible")]
        public LayerMask visible;
        [JsonProperty("BlocksVisibile")]
        public LayerMask blocksVisible;
        [JsonProperty("Tags")]
        public string[] visibleTags;
        
        [JsonProperty("Knows")]    
        public string[] knowsTags;
    };
    public Search search = null;
    [NonSerialized]
    public int targetsCount;
    [System.Serializable]
    public new class Target
    {
        public GameObject obj;
        public Vector2 pos;
        public float distanceX;
        public float distanceY;
        
        public bool visible;
    };
    /// <summary>
    /// Orders targets by the sum of scaled X and Y distances, closest first, returning -1 when a's
    /// sum is smaller and 1 otherwise.
    /// </summary>
    public class TargetComparer : IComparer<Target>
    {
        public int Compare(Target a, Target b)
        {
            return (a.distanceX + a.distanceY < b.distanceX + b.distanceY) ? -1 : 1;
        }
    }
    /// <summary>
    /// Fixed buffer for the non-allocating overlap query, so at most 50 colliders are seen per
    /// search.
    /// </summary>
    private Collider2D[] searchColliders = new Collider2D[50];

    [NonSerialized]
    public StandardGlobals globals;
    
    public Navigate nav = null;

    /// <summary>
    /// Seconds between target rebuilds and Decide calls.
    /// </summary>
    public float globalsUpdateFrequency = 0.51f;
    public float decisionFailSecs = 3f;
    public float ignoreAmnestySecs = 15f;

    /// <summary>
    /// Ignored objects stay out of targets until the next amnesty clear or until they hit the bot
    /// in OnImpact.
    /// </summary>
    public System.Collections.Generic.List<GameObject> ignoreObjects = new List<GameObject>(); // Objects which brain ignores
    public float stuckRadius = 0.3f;

    public bool dontShoot;

    public GameObject lastHitter;

    private float lastGlobalsUpdateTime;
    private float lastIgnoreAmnestyTime;
    /// <summary>
    /// Step counter that spreads MajorUpdate and MinorUpdate over frames; its random start staggers
    /// bots.
    /// </summary>
    private int opt;

    [NonSerialized]
    public Target[] targets = new Target[50];
    private float notStuckTime;
    private Vector2 lastMyPos;


    [NonSerialized]
    public Dictionary<string,DataAction> actions = new Dictionary<string, DataAction>();
    public class DataAction
    {
        public StandardBrain brain;
        public Controls controls;
        public StandardGlobals globals;

        public GameObject g;

        protected virtual void Init()
        {}

        public virtual void Update()
        {}

        /// <summary>
        /// The action copies brain.gameObject and brain.globals here, so both must be set before
        /// actions are created; the virtual Init runs last.
        /// </summary>
        public DataAction(StandardBrain brain)
        {
            this.brain = brain;
            g = brain.gameObject;
            controls = g.GetComponent<Controls>();
            globals = brain.globals;
            Init();
        }
    }

    public void Init(GameObject gameObject)
    {
        this.gameObject = gameObject;
        for (int i=0; i<50; i++)
        {
            targets[i] = new Target();
        }
        targetsCount = 0;
        notStuckTime = Time.time;
        // The random first update time keeps bots created together from all rebuilding targets on
        // the same frame.
        lastGlobalsUpdateTime = Maths.Random(1f);
        opt = Maths.Random(6);
    }

    /// <summary>
    /// Queues navigation for one frame: the same point becomes source, waypoint and target, and the
    /// actions run on the next Update. The return value is just useWaypoints.
    /// </summary>
    public bool Nav(Navigate nav, Vector2 targetPos, string[] actions, float keepDistance, bool useWaypoints = true)
    {
        this.nav = nav;
        this.nav.sourcePos = this.nav.wayPos = this.nav.targetPos = targetPos;
        this.nav.actions = actions;
        this.nav.keepDistance = keepDistance;
        this.nav.useWaypoints = useWaypoints;
        return useWaypoints;
    }

    private void UpdateTargets()
    {
        if (search == null)
        {
            Debug.LogWarning("Bot is not setup " + gameObject.name);
            return;
        }

        targetsCount = 0;

        // The search starts half of nav.verticalSize above globals.pos.
        Vector2 mypos = new Vector2(globals.pos.x, globals.pos.y + nav.verticalSize * 0.5f);

        // visible
        {
            ContactFilter2D filter = new ContactFilter2D();
            filter.useTriggers = true;
            filter.SetLayerMask(search.visible);
            // Trigger colliders are included, and count is capped by the 50-slot buffer.
            int count = Physics2D.OverlapCircle(mypos, search.range, filter, searchColliders);
            
            for (int i = 0; i < count; i++)
            {
                var col = searchColliders[i];
                if (col &&                                                        // when controlled destroyed
                    col.gameObject &&
                    col.gameObject != globals.controls.gameObject &&              // not me
                    col.gameObject.HasTag(search.visibleTags) &&                  // right tags
                    !ignoreObjects.Contains(col.gameObject))                      // not ignored
                {
                    Vector2 pos = col.transform.position;
                    AddTarget(col.gameObject, pos, mypos);
                }
            }
        }

        // knows    // doesn't need to have range or visible
        {
            // Known tags add every object with that tag regardless of range or visibility, so an
            // object that is also seen can appear twice.
            foreach (var knowsTag in search.knowsTags)
            {
                var rez = GameObject.FindGameObjectsWithTag(knowsTag);
                foreach (var go in rez)
                {
                    if (!ignoreObjects.Contains(go))
                    {
                        Vector2 pos = go.transform.position;
                        AddTarget(go, pos, mypos);
                    }
                
                }
            }
            
        }

        // sort
        Array.Sort(targets, 0, targetsCount, new TargetComparer());

        // denormalize
        for (int i = 0; i < targetsCount; i++)
        {
            // Sorting uses the scaled distances, and this divides the scale back out; e.g. a gap
            // of 4 with modifier 2 is sorted as 8 and stored again as 4.
            targets[i].distanceX /= search.distanceXModifier;
            targets[i].distanceY /= search.distanceYModifier;
        }
    }

    private void AddTarget(GameObject go, Vector2 pos, Vector2 mypos)
    {
        // Targets beyond the pool size are dropped without a warning.
        if (targetsCount >= targets.Length)
            return;

        float distX = Mathf.Abs(pos.x - mypos.x) * search.distanceXModifier;
        float distY = Mathf.Abs(pos.y - mypos.y) * search.distanceYModifier;
        
        Target tar = targets[targetsCount];
        tar.obj = go;
        tar.pos = pos;
        tar.distanceX = distX;
        tar.distanceY = distY;
        // With no blocking layers, every target counts as visible. Otherwise a line check runs to
        // a point 0.2 above the target, limited to search.range.
        tar.visible = (int)search.blocksVisible == 0 || BotUtils.IsPointVisible(mypos, pos + Vector2.up * 0.2f, (int)search.blocksVisible, 
                                                                                search.range, gameObject);
                
        targetsCount++;
    }

    public bool DoAction(string key)
    {
        DataAction d;
        // Unknown keys are logged and return false, and DoActions still runs the remaining keys.
        if (actions.TryGetValue(key, out d))
        {
            d.Update();
            return true;
        }
        Debug.LogWarning("Action not found or not specified'" + key +"'");
        return false;
    }

    public void DoActions(string[] keys)
    {
        if (keys == null) 
            return;

        foreach (var key in keys)
        {
            DoAction(key);
        }
    }

    public void AddAction(string key, DataAction data)
    {
        // Dictionary.Add throws if the key is already present.
        actions.Add(key, data);
    }

    public void Update()
    {
        if (globals == null)
            return;
        
        globals.CriticalUpdate();

        // opt rises by two each frame, one step per check, so MajorUpdate runs once every five
        // frames.
        if (opt++ % 5 == 0)
        {
            globals.MajorUpdate();
        }
        if (opt++ % 20 == 0)
        {
            globals.MinorUpdate();
        }

        // Target rebuild, globals update and Decide run together on the timer, while DoDecision
        // runs every frame.
        if (Time.time > lastGlobalsUpdateTime + globalsUpdateFrequency)
        {
            UpdateTargets();    // should be in globals cuz all other actions depend on it
            globals.Update();
            lastGlobalsUpdateTime = Time.time;
            Decide();
        }

        DoDecision(0);

        // Nav actions last one frame: they are cleared after running, so Nav must be called again
        // to keep moving.
        if (nav != null && nav.actions != null)
        {
            if (nav.useWaypoints) 
                nav.Update();
            DoActions(nav.actions);
            nav.actions = null;
            nav.useWaypoints = false;
        }

        // Every ignoreAmnestySecs, the ignore list and the last hitter are forgotten.
        if (Time.time - lastIgnoreAmnestyTime > ignoreAmnestySecs)
        {
            ignoreObjects.Clear();
            lastIgnoreAmnestyTime = Time.time;
            lastHitter = null;
        }

        // The stuck timer resets only after the bot moves more than stuckRadius from the last
        // recorded spot; GetStuckInPlaceSecs counts from then.
        if ((lastMyPos - globals.pos).magnitude > stuckRadius)
        {
            notStuckTime = Time.time;
            lastMyPos = globals.pos;
        }
    }

    public float GetStuckInPlaceSecs()
    {
        return Time.time - notStuckTime;
    }
    
    public void OnImpact(ImpactData data)
    {
        // Damage from a controlled owner is credited to that owner's object, otherwise to the
        // direct hitter; either way the hitter leaves ignoreObjects so it can be targeted again.
        if (data.damageOwner && data.damageOwner.controlled)
        {
            lastHitter = data.damageOwner.controlled.gameObject;
        }
        else
        {
            lastHitter = data.hitter;
        }
        ignoreObjects.Remove(lastHitter);
    }
}

public class StandardDecision : Brain.Decision
{
    public StandardBrain brain;
    public Controls controls;

    public float startTime;
    public float failedTime;

    public StandardDecision(StandardBrain gostekBrain)
    {
        brain = gostekBrain;
        // Controls come from the brain's globals, so globals must be set before decisions are
        // built.
        controls = gostekBrain.globals.controls;
    }

    public override void Start()
    {
        startTime = Time.time;
        failedTime = 0;
    }

    public override void Fail()
    {
        failedTime = Time.time;
    }

    public override bool IsValid()
    {
        // Valid if it never failed or the cooldown has passed; e.g. a failure at 10 s with
        // decisionFailSecs 3 allows it again after 13 s.
        return Extensions.AlmostEquals(failedTime, 0) ||
                                Time.time - failedTime > brain.decisionFailSecs;
    }

    public override float CalculatePriority()
    {
        return 0;
    }

    public override bool Do()
    {
        return false;
    }
    public bool IsCurrentDecision()
    {
        // The decision is current when it heads brain.list.
        return (this == brain.list[0]);
    }
}
