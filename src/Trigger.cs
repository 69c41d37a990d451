/*
 * Fires on 2D physics contacts, either on entry or, with onStay set, on every stay, and optionally
 * only on the server. A matching object raises the triggered event and, if publishGlobal is set, a
 * GlobalTriggered event. It may then be tagged, cause the trigger's own destruction, or be killed
 * itself.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class TriggerEvent : UnityEvent<GameObject, GameObject> { } // triggerer, the trigger's object


public class GlobalTriggerEvent : BaseGameEvent {

    public GameObject Triggerrer { get; private set; }

    public GlobalTriggerEvent(GameObject sender, GameObject trigerrer) :base(sender){
        Triggerrer = trigerrer;
    }

    private GlobalTriggerEvent() {}
}

public class Trigger : MonoBehaviour
{
    public bool onlyMaster;
    public string triggeredByTag;
    public string tagTriggerer = "";
    public bool publishGlobal = true;
    public bool destroyAfterTriggered;
    public bool destroyTrigerrer;
    public bool onStay;
    public TriggerEvent triggered = new TriggerEvent();

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!enabled || onStay) return;
        if (onlyMaster && !Net.IsServer) return;
        DoTrigger(collision);
    }

    private void OnTriggerStay2D(Collider2D collision)
    {
        if (!enabled || !onStay) return;
        if (onlyMaster && !Net.IsServer) return;
        DoTrigger(collision);
    }

    /// <summary>
    /// With triggeredByTag set, a contact already carrying tagTriggerer is skipped; the tag is
    /// added after triggering, so each object fires once. An empty triggeredByTag matches any
    /// active object.
    /// </summary>
    private void DoTrigger(Collider2D collision)
    {
        GameObject gob = collision.gameObject;
        if (!string.IsNullOrEmpty(triggeredByTag) && gob.HasTag(tagTriggerer)) return; // prevent multi-triggered
        if (!gob.activeInHierarchy) return;
        if (string.IsNullOrEmpty(triggeredByTag) || gob.HasTag(triggeredByTag))
        {
            if (publishGlobal)
                EventAggregator.Publish(EventAggregator.Events.GlobalTriggered, new GlobalTriggerEvent(gameObject, gob));
            triggered.Invoke(collision.gameObject, gameObject);
            if (!string.IsNullOrEmpty(tagTriggerer) && !string.IsNullOrEmpty(triggeredByTag)) {
                gob.AddTag( tagTriggerer); // prevent multi-triggered
            }
            if (destroyAfterTriggered)
            {
                // Destroy is deferred to the end of the frame, so disabling the component stops
                // further contacts from triggering before then.
                Destroy(gameObject);
                enabled = false;
            }

            if (destroyTrigerrer)
                Dead(gob);
        }
    }

    /// <summary>
    /// Objects with a StandardObject die through the server death path, which does nothing on
    /// clients; other objects are destroyed directly.
    /// </summary>
    private void Dead(GameObject g)
    {
        StandardObject so = g.GetComponent<StandardObject>();
        if (so) {
            so.Master_DeathAndDestroy();
            return;
        }
        Destroy(g);
    }
}
