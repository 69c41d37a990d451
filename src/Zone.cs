/*
 * A shrinking play zone. It spawns zonePrefab as a child, centres it on the map every physics step
 * and scales it down as the match clock runs. Every tenth step it activates only the waypoints
 * that fall inside the zone. Nothing runs until Start has measured the prefab's render bounds with
 * a positive width.
 */
using Newtonsoft.Json;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

[DisallowMultipleComponent]
public class Zone : Modifiable {

    public GameObject zonePrefab;

    [JsonProperty("MinimumSpace")]
    public float minimumSpace = 0.2f;

    [JsonProperty("SmallCircleScale")]
    public float smallCircleScale = 0.21f;

    [JsonProperty("OutsideScale")]
    public float outsideScale = 0.00559f; //0.00559 the magice number...

    private Transform zone;

    private Bounds size;

    private Match match;

    private int opt;

    private Vector3 scale = Vector3.one;

    private void Awake() {
        zone = Instantiate(zonePrefab, transform).transform;
        match = GetComponentInParent<Match>();
    }

    private void Start() {
        size = Helper.GetRenderBounds(zone.gameObject);
    }

    private void FixedUpdate() {
        if (size.size.x > 0) {
            Map map = Map.instance;

            zone.position = map.bounds.center;
            // For a map 100 units wide, a prefab 10 wide and smallCircleScale 0.21, this gives
            // about 95.2.
            scale.x = 1f / smallCircleScale * 2f * map.bounds.size.x / size.size.x;
            scale.y = 1f / smallCircleScale * 2f * map.bounds.size.x / size.size.y;
            scale.z = 1f;

            float factor = 1f;
            if (match.state == MatchState.InProgress) {
                float elapsed = match.GetSecsElapsed();
                if (!Net.IsServer) {
                    // On clients, elapsed time is pushed half a second ahead.
                    elapsed += 0.5f;
                }

                // factor stays 1 until elapsed/matchSecs passes minimumSpace. With minimumSpace
                // 0.2 and half the match gone, it is 1 - 0.3 = 0.7, and it reaches 0 at 1.2 match
                // lengths.
                factor = Mathf.Min(1f, Mathf.Max(0f, 1f - Mathf.Min(1f, -minimumSpace + elapsed / match.matchSecs)));
            }

            zone.localScale = scale * factor;

            Vector2 pos = zone.position;
            // The threshold is compared directly against squared waypoint distances and grows
            // linearly with both the parent's and the zone's x scale.
            float sqrDistance = size.extents.sqrMagnitude * transform.localScale.x * zone.localScale.x * outsideScale;

            // opt counts steps, so the waypoint pass runs on steps 0, 10, 20 and so on.
            if (opt++ % 10 == 0) {
                WaypointManager wp = WaypointManager.instance;
                for (int i = wp.waypoints.Count - 1; i >= 0; i--) {
                    Waypoint waypoint = wp.waypoints[i];
                    waypoint.gameObject.SetActive((waypoint.transform.position.AsVector2() - pos).sqrMagnitude < sqrDistance);
                }
            }
        }
    }
}
