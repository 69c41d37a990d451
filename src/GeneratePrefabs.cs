/*
 * Populates a generated map with prefab instances when the parent Map raises its generated event,
 * and removes them when it raises its clear event. Each Generate entry, deserialized from JSON or
 * set in the inspector, picks a strategy: evenly spaced ground objects, random scatter per voxel
 * chunk, ladders against walls, corner pieces, or bridges across gaps. Strategies scan the voxel
 * tile grid for candidate spots, then confirm them with 2D raycasts against Platform-tagged ground
 * and an obstacle filter. All placements go through MakeObject, which records networked prefabs in
 * a static list that IsObjectNearby reads to keep spacing.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

public class GeneratePrefabs : MonoBehaviour
	{

  /// <summary>
  /// Selects which branch of OnMapGenerated handles an entry; Even is the default.
  /// </summary>
  [Serializable]
  public enum GenerateType
	{
		Even = 0,
		Sprinkle,
		Ladder,
		Corner,
		Bridge
	}

	[Serializable]
	public class Generate
	{
		[JsonProperty ("Type")] public GenerateType type = GenerateType.Even;
		/// <summary>
		/// For Even, the number of objects wanted, with 0 meaning derive it from distance; for
		/// Sprinkle, the cap on placements per chunk.
		/// </summary>
		[JsonProperty ("Number")] public int number;
		[JsonProperty ("Distance")] public float distance;
		[JsonProperty ("Prefabs")] public GameObject[] prefabs;
		public Transform holder;
		/// <summary>
		/// When set and the map's generate flag is off, the pass stops at this entry and skips all
		/// entries after it.
		/// </summary>
		[JsonProperty ("OnlyIfGenerated")] public bool onlyIfGenerated = true;
		[JsonProperty ("RequireFlatGround")] public bool requireFlatGround = false;
		/// <summary>
		/// An attempt proceeds only when Maths.Random(1) falls below this value, so 0 blocks every
		/// random-gated placement.
		/// </summary>
		[JsonProperty ("Probability")] public float probability;
		[JsonProperty ("FlatGroundTolerance")] public float flatGroundTolerance = 0.1f;
		[JsonProperty ("Offset")] public Vector3 offset;
    [JsonProperty ("RandomizeOffset")] public Vector3 randomizeOffset;
    [JsonProperty ("Rotation")] public Vector3 rotation;
		[JsonProperty ("RandomizeRotation")] public Vector3 randomizeRotation;
    [JsonProperty ("Scale")] public Vector3 scale;
		[JsonProperty ("RandomizeScale")] public Vector3 randomizeScale;
		[JsonProperty ("GroundSizeScale")] public float groundSizeScale; //Used to check for flat ground left/right
		/// <summary>
		/// NotNearTag and NotNearDistance are consulted only by Sprinkle, and only when the tag is
		/// non-empty and the distance is at least 0.01.
		/// </summary>
		[JsonProperty ("NotNearTag")] public string notNearTag;
		[JsonProperty ("NotNearDistance")] public float notNearDistance;
		/// <summary>
		/// Compared with QualitySettings.GetQualityLevel in MakeObject; applies only to prefabs
		/// without a NetworkObject.
		/// </summary>
		[JsonProperty ("MinGraphicsQuality")] public int minGraphicsQuality;

		/// <summary>
		/// Reset to zero at the start of each pass and incremented only by PlaceOnGround, so it
		/// drives the Even strategy alone.
		/// </summary>
		[NonSerialized] public int generatedCount;
	}

	[JsonProperty("Obstacles")] public LayerMask obstacles;
	[JsonProperty ("Generate")] public Generate[] generate;

	private Map map;
	private VoxelMap3D voxels;

	/// <summary>
	/// Spacing in world units between neighbouring probe positions in the horizontal searches.
	/// </summary>
	static readonly float STEP = 0.5f;

	ContactFilter2D obstacleFilter;

	/// <summary>
	/// Static, so it is shared by every GeneratePrefabs instance; it holds networked placements
	/// from all of them until OnMapClear empties it.
	/// </summary>
	static List<GeneratedObject> generated = new List<GeneratedObject> ();

	/// <summary>
	/// Spacing record of a networked placement: its source prefab, position, and render-bounds
	/// radius used to widen proximity checks.
	/// </summary>
	struct GeneratedObject
	{
		public GameObject prefab;
		public Vector2 pos;
		public float radius;
	}

	void Awake ()
	{
		// OnMapGenerated uses map and voxels without null checks, so both must be found here for
		// generation to run.
		map = GetComponentInParent<Map> ();
		if (map) {
			map.OnGenerated.AddListener (OnMapGenerated);
			map.OnClear.AddListener (OnMapClear);

			voxels = map.GetComponentInChildren<VoxelMap3D> ();

			if (voxels) {
				voxels.OnChunkGenerated.AddListener (OnChunkGenerated);
			}
		}
		// Built once from the obstacles mask; changing obstacles after Awake does not update the
		// filter. Triggers are included so trigger colliders also count as obstacles.
		obstacleFilter = new ContactFilter2D ();
		obstacleFilter.SetLayerMask (obstacles);
		obstacleFilter.useLayerMask = true;
		obstacleFilter.useTriggers = true;
	}

	void Start ()
	{
	}


	void OnMapGenerated ()
	{
		if (!enabled)
			return;

		TimeMeasure.Start ();

        Global.DebugLog ("Random Count [GenPrefabs] : " + gameObject.name + " " + Maths.randomCount);

		TileMap tilemap = voxels.tilemap;
		Vector2 scale = voxels.transform.localScale;

		// Counts are reset in a separate loop first, because the main loop can return early and
		// entries after that point would otherwise keep old counts.
		foreach (var g in generate) {
			g.generatedCount = 0;
		}

		foreach (var g in generate) {
			if (g.onlyIfGenerated && !map.generate)
				return;

			foreach (var prefab in g.prefabs) {
				if (prefab == null) {
					Debug.LogError ("Generate: Prefab not found. Not generating.");
					return;
				}
			}
			// Only the first prefab's name is checked against the unavailable list,
			// case-insensitively.
			if (g.prefabs.Length > 0 && g.prefabs [0] != null
				&& GameplaySettings.instance.unavailable.Contains (g.prefabs [0].name, StringComparer.OrdinalIgnoreCase)) {
				Debug.Log ("Generate: " + g.prefabs [0].name + " made unavailable in gamesettings. Not generating.");
			} else if (g.type == GenerateType.Even) {
				float x = 0;
				// Width 100 with number 4 gives slots 25 wide; with number 0 the configured
				// distance is used instead.
				float distance = g.number > 0 ? map.bounds.size.x / g.number : g.distance;

				// The computed count is written back into the entry, so later passes take the
				// number > 0 branch and divide the width by it.
				if (g.number == 0)
					g.number = Mathf.CeilToInt (map.bounds.size.x / g.distance);

				// Probes slot centres at x = 12.5, 37.5, ... from three quarters of the map height
				// and stops after the first success.
				for (int i = 0; i < g.number; i++) {
					x += (distance / 2);
					PlaceOnGround (x, map.bounds.size.y * 0.75f, g);
					x += (distance / 2);
					if (g.generatedCount > 0)
						break;
				}
				//If couldn't place objects, place higher up
				if (g.generatedCount < g.number) {
					// The second pass starts a quarter slot in and casts from 1.15 times the map
					// height, so with 25-wide slots it probes x = 18.75, 43.75, ... until the
					// count reaches number.
					x = distance / 4;
					for (int i = 0; i < g.number; i++) {
						x += (distance / 2);
						PlaceOnGround (x, map.bounds.size.y * 1.15f, g);
						x += (distance / 2);
						if (g.generatedCount >= g.number)
							break;
					}
				}

			} else if (g.type == GenerateType.Sprinkle) {
				foreach (var chunk in voxels.chunks) {
					VoxelChunk3D c = chunk.Value;

					GameObject prefab;
					Bounds bound;
					RandomMap.GetRandomPrefab (g.prefabs, out prefab, out bound);

					// Local corners (0, chunkSize) and (chunkSize, 0) give the chunk's start and
					// end corners; width and height come from their absolute differences.
					Vector2 chunk_pos_start = c.GetWorldPosFromChunk (0, voxels.chunkSize);
					Vector2 chunk_pos_end = c.GetWorldPosFromChunk (voxels.chunkSize, 0);

					float chunkHeight = Mathf.Abs (chunk_pos_start.y - chunk_pos_end.y);
					// Used as the downward ray length, padded by the prefab height because rays
					// start that far above the chunk's start corner.
					float chunkWidth = Mathf.Abs (chunk_pos_start.x - chunk_pos_end.x) + bound.size.y;

					float step = STEP;

					// One attempt per half unit of chunk height; an 8-unit-tall chunk gets 16
					// random attempts.
					int steps_in_chunk_height = Mathf.CeilToInt (chunkHeight / step);
					Vector2 pos = chunk_pos_start + new Vector2 (0, bound.size.y);
					float ground_pos;
					Vector2 pos_with_ground;

					int numGenerated = 0;
					for (int x = 0; x < steps_in_chunk_height; x++) {
						// Random x inside the chunk, inset by half the scaled prefab width on each
						// side; y stays fixed above the chunk.
						pos.x = Maths.RandomRange (chunk_pos_start.x + bound.size.x * g.scale.x / 2, chunk_pos_end.x - bound.size.x * g.scale.x / 2);

						ground_pos = GetGroundPos (pos, chunkWidth);
						pos_with_ground = new Vector2 (pos.x, ground_pos);

						// GetGroundPos returns -1 for no Platform ground or an obstacle on the
						// ray, so this also rejects those cases.
						if (ground_pos > bound.size.y) {

							//if not too close to ground
							if ((pos - pos_with_ground).sqrMagnitude > bound.size.y &&
							    Maths.Random (1) < g.probability &&
							    tilemap.tiles [c.worldPos.x + Mathf.RoundToInt ((pos_with_ground.x - chunk_pos_start.x) / voxels.chunkSize),
								    c.worldPos.y + Mathf.RoundToInt ((pos_with_ground.y - chunk_pos_end.y) / voxels.chunkSize)] == 0) { // And only place on empty tiles

								// Flat-ground test: ground under points offset left and right by
								// the scaled width times groundSizeScale must match the centre
								// within flatGroundTolerance.
								if (!g.requireFlatGround ||
								    (Extensions.AlmostEquals (ground_pos, GetGroundPos (pos + new Vector2 (bound.size.x * g.scale.x * g.groundSizeScale, 0), chunkWidth), g.flatGroundTolerance) &&
								    Extensions.AlmostEquals (ground_pos, GetGroundPos (pos - new Vector2 (bound.size.x * g.scale.x * g.groundSizeScale, 0), chunkWidth), g.flatGroundTolerance))
								) {
									//If not too close away to other objects with same name
									if (!IsObjectNearby (prefab.name, pos_with_ground, bound.size.x * g.scale.x) &&
									    //or if not too close to other objects with specific tag
									    ((g.notNearDistance < 0.01f || String.IsNullOrEmpty (g.notNearTag)) ||
									    !IsObjectNearby (g.notNearTag, pos, g.notNearDistance))) {
										// After a placement a new random prefab is chosen, so one
										// chunk can mix prefabs; reaching number ends attempts for
										// this chunk only.
										MakeObject (prefab, g, pos_with_ground);

										numGenerated++;
										if (numGenerated >= g.number)
											break;

										//Select random object for next spawn
										RandomMap.GetRandomPrefab (g.prefabs, out prefab, out bound);
									}
								}
							}
						}
						pos.x += step / 2;
					}

				}
			} else if (g.type == GenerateType.Ladder) {
				// Traverse ladders

				if (!GameplaySettings.instance.ladders)
					continue;

				Vector2 worldPosition;
				int tile;

				// prevX and prevY hold the tile of the last placed ladder; columns within one of
				// it are skipped so ladders are not placed side by side.
				int prevX = 0;
				int prevY = 0;

				GameObject prefab;
				Bounds bound;
				RandomMap.GetRandomPrefab (g.prefabs, out prefab, out bound);

				for (int x = 1; x < tilemap.width - 1; x++) {
					if (x - prevX <= 1)
						continue;

					for (int y = 0; y < tilemap.height; y++) {
						tile = tilemap.tiles [x, y];
						if (x - prevX <= 1 && y - prevY <= 2)
							continue;
						
						if (tile == 0) {
							// empty space, looking if ladder needed
							worldPosition = voxels.GetTileWorldPos (x, Mathf.RoundToInt (y - scale.y * 0.16f));
							worldPosition = Vector2.Scale (worldPosition, scale);

							if (
								Maths.Random (1) < g.probability &&
								!RayHitObstacle (worldPosition, Vector2.down, scale.y * 1) &&
								!RayHitObstacle (worldPosition, Vector2.up, scale.y * 2)) {
								// Needs the four tiles to the right of this empty cell to be
								// solid; the x bound keeps x + 4 inside the grid.
								bool rightSpace = x < tilemap.width - 4 &&
								                  tilemap.tiles [x + 1, y] > 0 &&
								                  tilemap.tiles [x + 2, y] > 0 &&
								                  tilemap.tiles [x + 3, y] > 0 &&
								                  tilemap.tiles [x + 4, y] > 0;
								
								bool leftSpace = x > 4 && tilemap.tiles [x - 1, y] > 0 &&
								                 tilemap.tiles [x - 2, y] > 0 &&
								                 tilemap.tiles [x - 3, y] > 0 &&
								                 tilemap.tiles [x - 4, y] > 0;
								

								// A wall counts when a short horizontal ray hits Platform ground
								// at this height but the same ray 1.1 scale units higher does not,
								// which marks a wall whose top is just above.
								bool rightSide = rightSpace &&
								                 RayGroundDistance (worldPosition, Vector2.right, scale.x) > 0 &&
								                 RayGroundDistance (worldPosition + Vector2.up * scale.y * 1.1f, Vector2.right, scale.x) < 0;

								if (
									(leftSpace &&
										RayGroundDistance (worldPosition, Vector2.left, scale.x) > 0 &&
										RayGroundDistance (worldPosition + Vector2.up * scale.y * 1.1f, Vector2.left, scale.x) < 0) ||
									rightSide) {
									// if right/left have space and there's ground on proper place:

									float groundDistance = RayGroundDistance (worldPosition, Vector2.down, map.bounds.size.y);

									Vector2 pos = new Vector2 (worldPosition.x, worldPosition.y - groundDistance);

									// Normally the drop must exceed 1.9 ladder heights; within 10
									// units of a recorded object tagged or named Basecamp, 1.1
									// heights is enough.
									if (groundDistance > bound.size.y * 1.9f || 
									    (groundDistance > bound.size.y * 1.1f && IsObjectNearby ("Basecamp", worldPosition, 10))) {
										GameObject go = MakeObject (prefab, g, pos);

										if (go) {
											Ladder ladder = go.GetComponent<Ladder> ();
											// The ladder is sized to the drop plus a tenth of a
											// voxel scale unit; it needs a Ladder component on the
											// prefab root.
											ladder.GenerateInHeight (groundDistance + scale.y * 0.1f);
											Vector3 tempScale = ladder.transform.localScale;
											// Mirrored horizontally when the wall is on the right,
											// including when both sides qualify.
											tempScale.x = rightSide ? -tempScale.x : tempScale.x;
											ladder.transform.localScale = tempScale;
											prevX = x;
											prevY = y;
										}

									}
								}
							}
						}

					}
				}

			} else if (g.type == GenerateType.Corner) {
				// Generate corners.
				GameObject prefab;
				Bounds bound;
				RandomMap.GetRandomPrefab (g.prefabs, out prefab, out bound);

				Vector2 worldPosition;
				// Loop bounds keep x - 2, x + 1, y - 1 and y + 2 inside the grid; corners have no
				// probability roll, so every match gets a prefab.
				for (int x = 3; x < tilemap.width - 3; x++) {

					for (int y = 1; y < tilemap.height - 4; y++) {

						if (
							tilemap.tiles [x, y] == 0 && // empty
							tilemap.tiles [x, y - 1] > 0 &&
							tilemap.tiles [x - 1, y - 1] > 0 &&
							tilemap.tiles [x - 1, y - 1] > 0 &&
							tilemap.tiles [x - 1, y] > 0 &&
							tilemap.tiles [x - 1, y + 1] == 0 &&
							tilemap.tiles [x - 2, y + 1] > 0 && // Like Pattern			x  -1 -2
							tilemap.tiles [x - 2, y + 2] > 0 && //						   ?  _\
							tilemap.tiles [x + 1, y - 1] > 0   // +1	
						) {
							worldPosition = voxels.GetTileWorldPos (x, y);
							// Offsets are applied in tile space before the voxel scale, shifting
							// the piece left by 0.3 of its scaled width and down by 0.03 of its
							// scaled height.
							worldPosition.x -= bound.size.x * g.scale.x * 0.3f;
							worldPosition.y -= (bound.size.y * g.scale.y) * 0.03f;
							worldPosition = Vector2.Scale (worldPosition, scale);

							MakeObject (prefab, g, worldPosition);
						}
					}
				}

			} else if (g.type == GenerateType.Bridge && GameplaySettings.instance.bridges) {
				// Generate bridges.
				GameObject prefab;
				Bounds bound;
				RandomMap.GetRandomPrefab (g.prefabs, out prefab, out bound);

				Vector2 worldPosition;
				for (int x = 2; x < tilemap.width - 2; x++) {

					for (int y = 2; y < tilemap.height - 3; y++) {

						// The roll comes before the pattern test, so every tile consumes a random
						// number whether or not it matches.
						if (Maths.Random (1) > g.probability)
							continue;

						// Matches a solid ledge tile with open space above it and two open tiles
						// to its right, plus open space below the farther one.
						if (tilemap.tiles [x, y] > 0 &&
							tilemap.tiles [x + 1, y] == 0 &&
							tilemap.tiles [x + 2, y] == 0 &&
							tilemap.tiles [x, y + 1] == 0 &&
							tilemap.tiles [x + 2, y - 1] == 0   // +1	
						) {
							 // Like Pattern	x   +1 +2
							 // 				 \  ? ?

							worldPosition = voxels.GetTileWorldPos (x, y);
							worldPosition.x += bound.size.x * g.scale.x * 0f;
							worldPosition.y -= (bound.size.y * g.scale.y) * 0.03f;
							worldPosition = Vector2.Scale (worldPosition, scale);

							// Skips ledges where the same prefab already lies within its scaled
							// width plus 10 units.
							if (IsObjectNearby (prefab.name, worldPosition, bound.size.x * g.scale.x + 10))
								continue;

							Vector2 rayStart = worldPosition;
							rayStart.x -= bound.size.x * g.scale.x * 0.25f;
							rayStart.y += (bound.size.y * g.scale.y) * 0.05f;

							Vector2 dir;
							float angle;

							// Sweeps from 205 down to 160 degrees in quarter-degree steps, up to
							// 25 units, for the far side of the gap.
							if (GetLedgeForBridge (rayStart, 205, 160, 25, 0.25f, out dir, out angle)) {
								if (dir.x >= map.bounds.size.x - 5)
									continue;

								// The landing point must have Platform ground within one unit
								// below a point half a unit above it.
								if (RayGroundDistance (dir + new Vector2 (0f, 0.5f), Vector2.down, 1f) <= 0) // if not on the edge
									continue;

								Vector2 rayEnd = rayStart + new Vector2 (0, 1.5f);
								Vector2 dirEnd = dir + new Vector2 (0, 1.5f) - rayEnd;

								float dirEndDist = Maths.Normalize (ref dirEnd);
								
								if (dirEndDist < 5f)
									continue;

								if (RayGroundDistance (rayEnd, dirEnd, dirEndDist) > 0) // if ground on the way
									continue;

								// Adds a small upward tilt that shrinks with span length: a
								// 10-unit span gets 3 degrees, a 30-unit span 1.
								angle += 30f / dirEndDist;

								GameObject go = MakeObject (prefab, g, worldPosition);
								if (go) {
									go.transform.Rotate (new Vector3 (0, 0, 180f + angle));
									// The bridge is a Ladder stretched horizontally to the
									// distance from the ledge to the landing point.
									go.GetComponent<Ladder> ().GenerateInWidth ((dir - worldPosition).magnitude);
								}

							}
						} else if (
							tilemap.tiles [x, y] > 0 &&
							tilemap.tiles [x - 1, y] == 0 &&
							tilemap.tiles [x - 2, y] == 0 &&
							tilemap.tiles [x, y + 1] == 0 &&
							tilemap.tiles [x - 2, y - 1] == 0   // +1	
						) {
							// Like Pattern	+1 +2  x
							//					? ?  /

							worldPosition = voxels.GetTileWorldPos (x, y);
							worldPosition.x += bound.size.x * g.scale.x * 0f;
							worldPosition.y -= (bound.size.y * g.scale.y) * 0.03f;
							worldPosition = Vector2.Scale (worldPosition, scale);

							if (IsObjectNearby (prefab.name, worldPosition, bound.size.x * g.scale.x + 10))
								continue;

							Vector2 rayStart = worldPosition;
							rayStart.x -= bound.size.x * g.scale.x * 0.25f;
							rayStart.y += (bound.size.y * g.scale.y) * 0.05f;

							Vector2 dir;
							float angle;

							// Mirror of the right-facing case: the sweep runs from -25 up to 20
							// degrees and the landing must stay more than 5 units from the left
							// map edge.
							if (GetLedgeForBridge (rayStart, -25f, 20f, 25f, -0.25f, out dir, out angle)) {
								if (dir.x <= 5)
									continue;

								if (RayGroundDistance (dir + new Vector2 (0f, 0.5f), Vector2.down, 1f) <= 0)
									continue;

								Vector2 rayEnd = rayStart + new Vector2 (0, 1.5f);
								Vector2 dirEnd = dir + new Vector2 (0, 1.5f) - rayEnd;
								
								float dirEndDist = Maths.Normalize (ref dirEnd);

								if (dirEndDist < 5f)
									continue;

								if (RayGroundDistance (rayEnd, dirEnd, dirEndDist) > 0) // if ground on the way
									continue;

								angle += 30f / dirEndDist;

								GameObject go = MakeObject (prefab, g, worldPosition);
								if (go) {
									Vector3 s = go.transform.localScale;
									// Flips x-scale so the mirrored bridge points left; it is
									// rotated by the angle alone instead of 180 plus the angle.
									s.x *= -1;
									go.transform.localScale = s;
									go.transform.Rotate (new Vector3 (0, 0, angle));
									go.GetComponent<Ladder> ().GenerateInWidth ((dir - worldPosition).magnitude);
								}

							}
						}
					}
				}

			}
		}

        Global.DebugLog ("Random Count [GenPrefabs End] : " + gameObject.name + " " + Maths.randomCount);

		TimeMeasure.End ("Map essentials generated in");

	}

	void OnMapClear ()
	{
		foreach (var g in generate) {
			// Children are gathered first and disposed afterwards so that removals during the pass
			// do not shift the indices being walked.
			List<Transform> children = new List<Transform> ();

			if (g.holder) {
				for (int i = 0; i < g.holder.childCount; i++) {
					children.Add (g.holder.GetChild (i));
				}
				foreach (var t in children) {
					StandardObject.GetRidOf (t.gameObject);
				}
			}
		}
		// Spacing records are dropped here so the next map does not inherit blocked spots.
		generated.Clear ();
	}

	void OnChunkGenerated (VoxelChunk3D chunk)
	{
	}

	/// <summary>
	/// Searches outward from x for one valid spot and places at most one prefab. Offsets alternate
	/// 0, 0, -1, +1, -2, +2 ... half-units, for ceil(width / 0.5) / number probes; width 100 and
	/// number 4 gives 50 probes reaching about 24 units each way.
	/// </summary>
	void PlaceOnGround (float x, float y, Generate g)
	{


		GameObject prefab;
		Bounds bound;
		RandomMap.GetRandomPrefab (g.prefabs, out prefab, out bound);

		float prefabWidth = bound.size.x;

        float mapWidth = map.bounds.size.x;

        float posY = y;

		Vector3 pos = Vector3.zero;

		int j = 0;
		float step = STEP;
		for (int index = Mathf.CeilToInt(mapWidth / step) / g.number; j < index; j++) {
			pos.x = x + ((j % 2 == 0) ? -1 * j : 1 * (j - 1)) * step;
			pos.y = posY;

			// Leaving the band two prefab widths from either map edge ends the whole search, not
			// just this probe.
			if (pos.x < (prefabWidth * 2) || pos.x > mapWidth - (prefabWidth * 2))
				break;

			// Casts down from y for a length of y, so the ray reaches world y = 0.
			float ground_pos = GetGroundPos (pos, y);

			Vector2 pos_with_ground = new Vector2 (pos.x, ground_pos);
			// Distance from the cast origin down to the ground, which must exceed 0.55 of the
			// scaled prefab height.
			float height = pos.y - ground_pos;

			if (ground_pos > 0 && height > (bound.size.y * g.scale.y * 0.55f) &&
                //Place on flat ground
				Maths.Random(1) < g.probability) {
				var hw = prefabWidth * g.scale.x * g.groundSizeScale;
					if (
					    !g.requireFlatGround ||
					    (Extensions.AlmostEquals (GetGroundPos (pos + Vector3.left * hw, posY), ground_pos, g.flatGroundTolerance) && Extensions.AlmostEquals (GetGroundPos (pos + Vector3.right * hw, posY), ground_pos, g.flatGroundTolerance))
					) {
						// A short upward ray from just above the ground must find no Platform
						// ground, and no recorded object matching the prefab name may lie within
						// 30 units plus its radius.
						if (RayGroundDistance (pos_with_ground + new Vector2 (0, bound.extents.y * 0.1f * g.scale.y), Vector2.up, 0.2f * bound.size.y * g.scale.y) < 0 &&
							!IsObjectNearby (prefab.name, pos_with_ground, 30)) {
							MakeObject (prefab, g, pos_with_ground);
							g.generatedCount++;
							return;
						}
					}
			}
		}
	}

	GameObject MakeObject (GameObject prefab, Generate g, Vector2 pos)
	{
		// Final transform adds random jitter to offset, rotation and scale; scale multiplies the
		// prefab's own local scale per axis.
		Vector3 p = pos.AsVector3 () + g.offset + Maths.GetRandomVector (g.randomizeOffset);
		Quaternion r = Quaternion.Euler (g.rotation + Maths.GetRandomVector (g.randomizeRotation));
		Vector3 s = prefab.transform.localScale;
		s.Scale (g.scale + Maths.GetRandomVector (g.randomizeScale));

		bool isNetworked = prefab.GetComponentInChildren<NetworkObject> () != null;

		if (isNetworked) {
			// Recorded before the network and quality checks, so spacing records are kept even
			// when this peer does not instantiate the object.
			generated.Add (new GeneratedObject () {
				prefab = prefab,
				pos = p,
				radius = Helper.GetRenderBounds (prefab).extents.magnitude
			});
		}

		// Dedicated servers skip non-networked objects, non-server peers skip networked ones, and
		// low quality skips non-networked ones; callers must handle the null result.
		if (Net.IsDedicated && !isNetworked)
			return null;
		if (!Net.IsServer && isNetworked)
			return null;

		if (!isNetworked && g.minGraphicsQuality > QualitySettings.GetQualityLevel ())
			return null;
		
		GameObject go = Instantiate (prefab);
		go.name = prefab.name;
		// An explicit holder wins; otherwise networked objects go under Map.instance.generated and
		// others under generatedBg.
		go.transform.parent = g.holder ? g.holder : isNetworked ? Map.instance.generated : Map.instance.generatedBg;
		go.transform.position = p;
		go.transform.rotation = r;
		go.transform.localScale = s;
		// Marked static only when the root itself lacks a NetworkObject, whereas isNetworked also
		// looks at children.
		if (go.GetComponent<NetworkObject> () == null)
			go.isStatic = true;
		MultiTagsHelperMethods.AddTag (go, prefab.name);

		return go;
	}

	float GetGroundPos (Vector3 pos, float distance)
	{
		// Returns -1 when an obstacle lies on the ray or no Platform-tagged collider is hit;
		// otherwise the hit point's world y.
		if (RayHitObstacle (pos, Vector2.down, distance))
			return -1;

		// PhysUtils.colResults is a shared buffer overwritten by every cast here, so its results
		// must be read before the next cast.
		int hits = Physics2D.RaycastNonAlloc (pos, Vector2.down, PhysUtils.colResults, distance, map.groundLayer);

		for (int i = 0; i < hits; i++) {
			RaycastHit2D ray = PhysUtils.colResults [i];
			if (ray.collider != null && MultiTagsHelperMethods.HasTag (ray.collider.gameObject, "Platform")) {
				return ray.point.y;
			}
		}
		return -1;
	}

	bool RayHitObstacle (Vector3 pos, Vector2 direction, float distance)
	{
		// Uses the obstacle filter built in Awake rather than the ground layer.
		return Physics2D.Raycast (pos, direction, obstacleFilter, PhysUtils.colResults, distance) > 0;
	}

	float RayGroundDistance (Vector3 pos, Vector2 direction, float distance)
	{
		// Only the first buffered hit is examined; if it is not tagged Platform the result is -1
		// even when a Platform lies further on.
		if (Physics2D.RaycastNonAlloc (pos, direction, PhysUtils.colResults, distance, map.groundLayer) == 0)
			return -1;
		if (MultiTagsHelperMethods.HasTag (PhysUtils.colResults [0].collider.gameObject, "Platform") == false)
			return -1;

		return PhysUtils.colResults [0].distance;
	}

	bool IsNearWall (Vector2 pos, Vector2 scale)
	{
		return (
			(RayGroundDistance (pos, Vector2.left, scale.x) > 0 &&
			 RayGroundDistance (pos + Vector2.up * scale.y, Vector2.left, scale.x) < 0) ||
			(RayGroundDistance (pos, Vector2.right, scale.x) > 0 &&
			 RayGroundDistance (pos + Vector2.up * scale.y, Vector2.right, scale.x) < 0));
	}

	/// <summary>
	/// Matches recorded objects whose prefab carries the tag or whose name contains it, and widens
	/// the radius by each object's own radius: radius 30 with a stored radius of 2 matches within
	/// 32 units.
	/// </summary>
	bool IsObjectNearby (string tag, Vector2 pos, float radius)
	{
		float r = radius * radius;

        for (int index = 0, count = generated.Count; index < count; ++ index)
        {
            GeneratedObject go = generated[index];
            r = (radius + go.radius) * (radius + go.radius);

            if (MultiTagsHelperMethods.HasTag(go.prefab, tag) || go.prefab.name.Contains(tag))
            {
                if ((pos - go.pos).sqrMagnitude < r)
                    return true;
            }
        }

		return false;
	}

	// Find platform
	bool GetLedgeForBridge (Vector2 startRay, float startAngle, float endAngle, float maxDist, float step, out Vector2 hitPos, out float angle)
	{
		angle = startAngle;

		Vector2 dir;
		float dist;
		
		var foundPlatform = false;
		var needEdge = false;

		// The sign of step picks the direction: positive steps run while angle is above endAngle,
		// negative steps while it is below.
		while (Mathf.Sign (step) > 0 && angle > endAngle || Mathf.Sign (step) < 0 && angle < endAngle) {
			dir = Vector2.left.Rotate (angle);
			dist = RayGroundDistance (startRay, dir, maxDist);
			if (dist > 0) {
				if (foundPlatform && needEdge) {
					hitPos = startRay + dir * dist;
					return true;
				} else {
					foundPlatform = true;
				}

			} else if (foundPlatform || (Mathf.Sign (step) < 0 && angle > startAngle + 10) || (Mathf.Sign (step) > 0 && angle < startAngle - 10)) {
				foundPlatform = needEdge = true;
			}

			angle -= step;
		}
		hitPos = startRay;
		return false;
	}

}
