/*
 * Manages timeouts on dropped items: a drop adds or refreshes a TimeOut component set to
 * timeOutSecs and starts a coroutine that makes the item glow once it settles, while a pickup
 * removes the TimeOut. Flags and items tagged as destroyed get no timeout changes, though a drop
 * of any item still starts the glow coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using MEC;

public class TimeOutDrops : Modifiable {
    [JsonProperty("TimeOutSecs")]
    public float timeOutSecs = 10f;

    void Start() {
        EventAggregator.AddListener(EventAggregator.Events.ItemPicked, OnItemPicked);
        EventAggregator.AddListener(EventAggregator.Events.ItemDropped, OnItemDropped);
    }

    void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.ItemPicked, OnItemPicked);
        EventAggregator.RemoveListener(EventAggregator.Events.ItemDropped, OnItemDropped);
    }

    bool ShouldTimeout(GameObject go) {
        return !go.HasTag("Flag") && !go.HasTag(StandardObject.DESTROYED);
    }

    void OnItemPicked(IGameEvent e) {
        if (this == null)
            return;

        var args = e as GlobalItemEvent;
        if (ShouldTimeout(args.Item.gameObject)) {
            var timeout = args.Item.gameObject.GetComponent<TimeOut>();
            if (timeout) {
                Destroy(timeout);
            }
        }
    }

    void OnItemDropped(IGameEvent e) {
        if (this == null)
            return;
        
        var args = e as GlobalItemEvent;
        if (ShouldTimeout(args.Item.gameObject)) {
            var timeout = args.Item.gameObject.GetComponent<TimeOut>();
            if (!timeout) {
                timeout = args.Item.gameObject.AddComponent<TimeOut>();
            }
            if (timeout) {
                timeout.timeOutOnSpawn = true;
                timeout.SetTimeoutSecs(timeOutSecs);
            }
        }

        Timing.RunCoroutine(
            GlowWhenStopped(args.Item.gameObject, timeOutSecs)
        );
    }

    public static IEnumerator<float> GlowWhenStopped(GameObject go, float secs) {
        var body = go.GetComponentInChildren<Rigidbody2D>();
        // when thrown, the drop's parent isn't immediately null
        yield return Timing.WaitForSeconds(0.5f);
        // After the half-second wait, keeps waiting while the item is unparented and moving faster
        // than about 3.16 units per second (squared speed 10). Example: speed 4 gives 16 and keeps
        // waiting, while speed 3 gives 9 and stops.
        while (go && go.transform.parent == null && body && body.velocity.sqrMagnitude > 10f) {
            yield return Timing.WaitForOneFrame;
        }
        // A destroyed item, one picked up again, or one without a Rigidbody2D gets no glow.
        if (go == null || go.transform.parent || body == null) {
            yield break;
        }
        GlowObject.SetObjectGlow(go, secs);
    }


}
