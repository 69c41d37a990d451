/*
 * On the map's generated event, scans the voxel tilemap row by row for empty tiles that sit over
 * walkable ground or on a wall ledge, and drops a waypoint onto the ground below each one. When
 * the map is mirrored, every base waypoint is copied across the right edge and the copies near the
 * seam are linked to their originals. Each base waypoint is then linked to reachable neighbours,
 * and the same link is copied onto the mirrored pair before waypoints with no links are removed.
 * All raycasts share the static PhysUtils.colResults buffer, so a hit is read right after the cast
 * that filled it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class GenerateWaypoints : MonoBehaviour
{
	public LayerMask walkableLayer;
	public LayerMask nonPassableLayer;
	public LayerMask climbableLayer;
	public LayerMask importantLayer;
	public float jumpDistance = 5f;

	private Map map;
	private VoxelMap3D voxels;
	private WaypointManager wayMgr;

	private void Awake()
	{
		this.map = this.GetComponentInParent<Map>();
		this.map.OnGenerated.AddListener(new UnityAction(this.OnMapGenerated));
		this.map.OnClear.AddListener(new UnityAction(this.OnMapClear));
		this.voxels = this.map.GetComponentInChildren<VoxelMap3D>();
		this.wayMgr = this.map.GetComponentInChildren<WaypointManager>();
	}

	private void Start()
	{
	}

	private void OnMapGenerated()
	{
		if (this.voxels == null || !this.enabled)
			return;
		var tilemap = this.voxels.tilemap;
		var baseSpawns = new List<Waypoint>();
		var bounds = this.map.bounds;
		var normal = new Vector2();
		var lastHit = new Vector2();
		var scale = (Vector2)this.voxels.transform.localScale;
		TimeMeasure.Start();
		// Runs to height inclusive and treats the top two rows as empty; the short-circuit keeps
		// tiles[i, j] from being read for j >= height - 1, and the first and last columns are
		// skipped.
		for (int j = 0; j < tilemap.height + 1; ++j) {
			for (int i = 1; i < tilemap.width - 1; ++i) {
				if (j >= tilemap.height-1 || tilemap.tiles[i, j] == 0) {
					var pos = this.voxels.GetTileWorldPos(i, j);
					pos = Vector2.Scale(pos, scale);
					float distance = scale.y;
					// A ledge beside a wall only counts when there is no walkable ground within
					// two tile heights below it.
					bool isNearWall = this.IsNearWall(pos, scale) && !RayHitObstacle(pos, Vector2.down, scale.y * 2f, this.walkableLayer);
					// Otherwise a tile qualifies when it has 1.5 units of headroom and walkable
					// ground within two tile heights.
					if (isNearWall || (!RayHitObstacle(pos, Vector2.up, 1.5f, this.nonPassableLayer) && RayHitObstacle(pos, Vector2.down, distance * 2f, this.walkableLayer))) {
						// Cast again because the RayHitObstacle calls above overwrote the shared
						// hit buffer.
						if (Physics2D.RaycastNonAlloc(pos, Vector2.down, PhysUtils.colResults, distance * 2f, this.walkableLayer) > 0) {
							pos = PhysUtils.colResults[0].point + new Vector2(0f, 0.5f);
							// Removes duplicates along a surface: if the new hit's normal is
							// within about 60 degrees of the last one (dot > 0.5), it is skipped
							// when closer than three tile widths. With scale.x = 1, a hit 2 units
							// from the last is dropped and one 3 units away is kept.
							bool isSameAsLast = normal.sqrMagnitude > 0.01f && Vector2.Dot(PhysUtils.colResults[0].normal, normal) > 0.5f;
							if (isSameAsLast) {
								var diff = pos - lastHit;
								if (diff.magnitude < scale.x * 3f)
									continue;
							}
							normal = PhysUtils.colResults[0].normal;
							lastHit = pos;
						} else if (isNearWall) {
							// A ledge with no ground below gets a waypoint 1.5 tiles higher, and
							// clearing the normal stops the next hit from being treated as a
							// duplicate.
							pos.y += scale.y * 1.5f;
							normal = Vector2.zero;
						}
						baseSpawns.Add(this.wayMgr.CreateWaypoint(pos, "waypoint"));
					}
				}
			}
		}
		// Neighbour search spans five tiles on each axis.
		var jumpXDist = scale.x * 5f;
		var jumpYDist = scale.y * 5f;
		if (this.map.mirror) {
			// Mirror spawns for the second map.
			for (int i = 0; i < baseSpawns.Count; ++i) {
				var spawn = baseSpawns[i];
				var pos = (Vector2)spawn.transform.position;
				// Reflects across x = bounds.size.x, so with a width of 40 a waypoint at x = 37
				// lands at 43.
				pos.x = (bounds.size.x * 2f) - pos.x;
				this.wayMgr.CreateWaypoint(pos, "waypoint");
			}
			// Then pair them up...
			if (baseSpawns.Count > 0) {
				// Looks only around the seam between the halves, within jump distance of the map's
				// right edge; the query is run once.
				var neighbors = this.wayMgr.GetWaypointsWithinHorizontalDistance(new Vector2(bounds.size.x, bounds.center.y), jumpXDist, bounds.size.y, baseSpawns);
				foreach (var neighbor in neighbors) {
					// Treats refIndex as the position in baseSpawns, so the mirrored copy is at
					// baseSpawns.Count + refIndex.
					var index = baseSpawns.Count + neighbor.refIndex;
					if (Maths.IsWithin(index, 0, this.wayMgr.waypoints.Count - 1)) {
						var mirror = this.wayMgr.waypoints[index];
						var diff = (Vector2)(mirror.transform.position - neighbor.transform.position);
						// Skips the pair only when both the foot-level ray and the ray raised by
						// the mirror's diameter are blocked.
						if (this.RayHitObstacle(neighbor.transform.position, diff.normalized, diff.magnitude, this.nonPassableLayer) &&
								this.RayHitObstacle(neighbor.transform.position + new Vector3(0f, mirror.radius * 2f, 0f), diff.normalized, diff.magnitude, this.nonPassableLayer))
							continue;
						neighbor.connections.Add(new Waypoint.Connection { waypoint = mirror, mustCollidePrecisely = false });
						mirror.connections.Add(new Waypoint.Connection { waypoint = neighbor, mustCollidePrecisely = false });
					}
				}
			}
		}
		for (int i = 0; i < baseSpawns.Count; ++i) {
			// Relies on the first baseSpawns.Count waypoints in the manager being the base spawns.
			var spawn = this.wayMgr.waypoints[i]; // access by index in case we need to connect mirrored spawns
			var neighbors = this.wayMgr.GetWaypointsWithinHorizontalDistance(spawn.transform.position, jumpXDist, jumpYDist, baseSpawns);
			foreach (var neighbor in neighbors) {
				if (neighbor == spawn)
					continue;
				var a = (Vector2)spawn.transform.position;
				var b = (Vector2)neighbor.transform.position;
				var diff = b - a;
				var absDiffY = Mathf.Abs(diff.y);
				var diff2 = diff;
				var distance = Maths.Normalize(ref diff2);
				var b2 = neighbor.transform.position.AsVector2() + new Vector2(0f, neighbor.radius);
				var a2 = a + new Vector2(0f, spawn.radius);
				var diff2_ = b2 - a2;
				var diff2_normal = diff2_.normalized;
				// Links are made downward, across a vertical gap under 15 units, or between two
				// points that both touch climbable triggers.
				if (diff2.y < 0f || absDiffY < 15f || this.IsClimbable(a, b)) {
					// One clear ray is enough, either at foot level or lifted by each waypoint's
					// radius.
					if (!this.RayHitObstacle(a, diff2, distance, this.nonPassableLayer) || !this.RayHitObstacle(a2, diff2_normal, distance, this.nonPassableLayer)) {
						// A gap of up to 2 units is Run, a larger rise is Jump and a larger drop
						// is Careful; for example dy = 4 gives Jump and dy = -4 gives Careful.
						spawn.connections.Add(new Waypoint.Connection { waypoint = neighbor, mustCollidePrecisely = false, type = (absDiffY <= 2f ? Waypoint.Connection.Type.Run : (diff2.y > 0f ? Waypoint.Connection.Type.Jump : Waypoint.Connection.Type.Careful)) });
						// mirror connect
						if (this.map.mirror && baseSpawns.Count + i < this.wayMgr.waypoints.Count - 1 && baseSpawns.Count + neighbor.refIndex < this.wayMgr.waypoints.Count - 1) {
							// Copies the flags of the link just added, so the mirrored link
							// matches it.
							this.wayMgr.waypoints[baseSpawns.Count + i].connections.Add(new Waypoint.Connection { waypoint = this.wayMgr.waypoints[baseSpawns.Count + neighbor.refIndex], mustCollidePrecisely = spawn.connections[spawn.connections.Count - 1].mustCollidePrecisely, type = spawn.connections[spawn.connections.Count - 1].type });
						}
					}
				}
			}
		}
		this.wayMgr.CleanConnectionless();
		TimeMeasure.End("Map waypoints generated in");
	}

	private void OnMapClear()
	{
		this.wayMgr.Clear();
	}

	/// <summary>
	/// True when a wall lies within one tile to the left or right while the spot one tile above on
	/// that side is open, which marks the top of a ledge.
	/// </summary>
	private bool IsNearWall(Vector2 pos, Vector2 scale)
	{
		var leftA = this.RayHitObstacle(pos, Vector2.left, scale.x, this.nonPassableLayer) &&
			!this.RayHitObstacle(pos + Vector2.up * scale.y, Vector2.left, scale.x, this.nonPassableLayer);
		var rightA = this.RayHitObstacle(pos, Vector2.right, scale.x, this.nonPassableLayer) &&
			!this.RayHitObstacle(pos + Vector2.up * scale.y, Vector2.right, scale.x, this.nonPassableLayer);
		return leftA || rightA;
	}

	/// <summary>
	/// Both ends must be within 1 unit of a collider on the climbable layer; trigger colliders
	/// count.
	/// </summary>
	private bool IsClimbable(Vector2 start, Vector2 end)
	{
		var contactFilter = new ContactFilter2D { useTriggers = true };
		contactFilter.SetLayerMask(this.climbableLayer);
		return Physics2D.OverlapCircle(start, 1f, contactFilter, PhysUtils.colliders) > 0 &&
			Physics2D.OverlapCircle(end, 1f, contactFilter, PhysUtils.colliders) > 0;
	}

	/// <summary>
	/// Same overlap test as IsClimbable, against the important layer at a single point.
	/// </summary>
	private bool IsImportant(Vector2 pos)
	{
		var contactFilter = new ContactFilter2D { useTriggers = true };
		contactFilter.SetLayerMask(this.importantLayer);
		return Physics2D.OverlapCircle(pos, 1f, contactFilter, PhysUtils.colliders) > 0;
	}

	private bool RayHitObstacle(Vector3 pos, Vector2 direction, float distance, LayerMask mask)
	{
		// Overwrites PhysUtils.colResults on every call.
		return Physics2D.RaycastNonAlloc(pos, direction, PhysUtils.colResults, distance, mask) > 0;
	}
	private float RayObstacleDistance(Vector3 pos, Vector2 direction, float distance, LayerMask mask)
	{
		// Returns -1 when nothing is hit, otherwise the distance to the first hit.
		if (Physics2D.RaycastNonAlloc(pos, direction, PhysUtils.colResults, distance, mask) == 0)
			return -1f;
		return PhysUtils.colResults[0].distance;
	}
}
