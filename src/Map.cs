/*
 * Builds, mirrors and tears down the playable map, and exposes its local bounds to other systems.
 * On start it picks a settings source, then takes one of three paths: apply the settings and
 * regenerate or reload, generate from the shared seed, or only measure bounds. Each path raises
 * OnGenerated. Generation runs in a fixed order (clear, seed, terrain, voxels, bounds, mirror,
 * network ids), so each later step reads the bounds and objects that earlier steps made. Mirrored
 * copies are tracked in a private list so Clear and ClearMirrored can remove them before the next
 * build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DarkRift;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
[Beebyte.Obfuscator.SkipRename]
public class Map : MonoBehaviour
{
	/// <summary>
	/// Set in Awake only when this is the sole Map in the scene, and cleared in OnDestroy only by
	/// that same object, so it stays null when several maps coexist.
	/// </summary>
	public static Map instance;

	public bool generate = true;

	public bool mirror = true;

	public float heightAdd = 1f;

	public LayerMask groundLayer;

	public LayerMask climbableLayer;

	public GameObject[] special;

	public GameObject dome;

	public ProtoShape2D optionalBackground;

	public Transform middleMonument;

	public Vector3 middleMonumentOffset;

	public Transform particlesTemp;

	public Transform constructTemp;

	public Transform bulletsTemp;

	public Transform generated;

	public Transform generatedBg;

	/// <summary>
	/// Local box of the playable area, with its left edge at x 0 and its bottom at y 0. Mirror
	/// doubles its width and Clear zeroes its size.
	/// </summary>
	public Bounds bounds;

	[NonSerialized]
	public UnityEvent OnGenerated = new UnityEvent();

	[NonSerialized]
	public UnityEvent OnPreGenerate = new UnityEvent();

	[NonSerialized]
	public UnityEvent OnClear = new UnityEvent();

	[NonSerialized]
	public UnityEvent OnPostGenerated = new UnityEvent();

	[NonSerialized]
	public ConstructManager construct;

	[NonSerialized]
	public VoxelMap3D voxels;

	[NonSerialized]
	public AudioReverbZone reverbZone;

	[NonSerialized]
	public WaypointManager wayMgr;

	[NonSerialized]
	public TerrainGenerator terrain;

	[NonSerialized]
	public string levelName;

	[NonSerialized]
	public string mapSettingsName;

	[NonSerialized]
	public string authorName;

	/// <summary>
	/// Copies made by the private Mirror overload, kept here so they can be destroyed before the
	/// map is rebuilt.
	/// </summary>
	private List<GameObject> mirrored = new List<GameObject>();

	/// <summary>
	/// Serialized form of the applied MapSettings object, filled only on the dedicated-in-editor
	/// path.
	/// </summary>
	public static byte[] RawMapSettings;

	/// <summary>
	/// Last seed passed to InitRandom. ManualStart reuses it when generating without settings, and
	/// a settings seed of zero falls back to it.
	/// </summary>
	public static int RandomSeed;

	public int debugSeed;

	public string debugPrefab;

	private void Awake()
	{
		if (UnityEngine.Object.FindObjectsOfType<Map>().Length == 1)
		{
			instance = this;
		}
		voxels = GetComponentInChildren<VoxelMap3D>();
		reverbZone = GetComponentInChildren<AudioReverbZone>();
		construct = GetComponentInChildren<ConstructManager>();
		wayMgr = GetComponentInChildren<WaypointManager>();
		terrain = GetComponentInChildren<TerrainGenerator>();
		// Every object in special starts hidden; null entries are skipped.
		foreach (GameObject specialObject in special)
		{
			if (specialObject)
			{
				specialObject.SetActive(false);
			}
		}
		// The dome is shown only above the lowest quality level, index 0.
		if (dome && QualitySettings.GetQualityLevel() > 0)
		{
			dome.SetActive(true);
		}
		if (optionalBackground)
		{
			optionalBackground.gameObject.SetActive(true);
		}
	}

	private void Start()
	{
		// Nothing is built here while a designer controller exists.
		if (DesignerControl.instance == null)
		{
			OptionalBackgroundSet();
			ManualStart();
			// A dedicated server running in the editor resets the game cycle to one entry, built
			// from the current settings name and the name of the object tagged Rules.
			if (Net.IsDedicatedInEditor)
			{
				GamesCycle.instance.cycle.Clear();
				GamesCycle.instance.game = new GamesCycle.Game
				{
					level = mapSettingsName,
					rules = GameObject.FindGameObjectWithTag("Rules").name
				};
				GamesCycle.instance.cycle.Add(GamesCycle.instance.game);
				if (optionalBackground)
				{
					optionalBackground.gameObject.SetActive(false);
				}
			}
		}
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public void ManualStart()
	{
		debugSeed = 0;
		debugPrefab = "";
		// Settings are taken from the first source that has them: settings received through
		// GamesCycle, then the last MapSettings found whose object has the "Map" tag, then any
		// MapSettings in the scene.
		MapSettings mapSettings = null;
		if (GamesCycle.instance && GamesCycle.instance.recdMapSettings)
		{
			mapSettings = GamesCycle.instance.recdMapSettings;
		}
		else
		{
			MapSettings[] allSettings = UnityEngine.Object.FindObjectsOfType<MapSettings>();
			foreach (MapSettings candidate in allSettings)
			{
				if (MultiTagsHelperMethods.HasTag(candidate.gameObject, "Map"))
				{
					mapSettings = candidate;
				}
			}
			if (mapSettings == null)
			{
				mapSettings = UnityEngine.Object.FindObjectOfType<MapSettings>();
			}
		}
		if (Net.IsEditor && !string.IsNullOrEmpty(debugPrefab))
		{
			Transform levelPrefab = LevelSettings.instance.GetLevelPrefab(debugPrefab);
			if (levelPrefab)
			{
				mapSettings = levelPrefab.GetComponent<MapSettings>();
			}
		}
		if (mapSettings)
		{
			// The received settings are cleared so they are not applied twice. Every MapSettings
			// object is destroyed after use, so later lookups find none.
			GamesCycle.instance.recdMapSettings = null;
			StartFromSettings(mapSettings);
			MapSettings[] allSettings = UnityEngine.Object.FindObjectsOfType<MapSettings>();
			foreach (MapSettings candidate in allSettings)
			{
				UnityEngine.Object.Destroy(candidate.gameObject);
			}
		}
		else if (generate)
		{
			// Without settings, a generating map builds from the current shared seed. Otherwise
			// only the bounds are measured, and OnGenerated still fires so listeners run.
			Generate(RandomSeed);
		}
		else
		{
			CalculateLocalBounds();
			OnGenerated.Invoke();
		}
		// Runs on every path, including when no settings were found.
		MapInfo();
	}

	private void StartFromSettings(MapSettings ms)
	{
		MapSettings.ApplyTo(ms, gameObject, false);
		// Regenerate is reached here only with ms.generate true, so it takes its Generate branch,
		// where a nonzero settings seed replaces RandomSeed.
		if (ms.generate)
		{
			Regenerate(this, ms, terrain, RandomSeed);
		}
		else
		{
			Reload(this, ms, terrain);
		}
		// The bytes are captured before ManualStart destroys the settings object.
		if (Net.IsDedicatedInEditor)
		{
			RawMapSettings = ObjectSerializer.WriteToBytes(ms.gameObject);
		}
	}

	private void FixedUpdate()
	{
		// Both effect limiters are released once per physics step, and the background is rechecked
		// in case the forced-background setting changed.
		FracturedObject.EffectsLimiterLift();
		UberAudio.AudioManager.SoundsLimitLift();
		OptionalBackgroundSet();
	}

	private void InitRandom(int seed)
	{
		// Stored statically so later generations and the Regenerate fallback reuse the same seed.
		RandomSeed = seed;
		Maths.InitRandom(RandomSeed);
		UnityEngine.Debug.Log("Initializing random seed " + RandomSeed);
	}

	public void Generate(int seed)
	{
		// Clear removes the previous build and zeroes the bounds. The seed is set before terrain
		// or voxels draw random numbers. The bounds are measured before OnGenerated and Mirror,
		// which both read them.
		Clear();
		InitRandom(seed);
		UpdateTerrain();
		OnPreGenerate.Invoke();
		if (voxels)
		{
			voxels.Generate(seed);
		}
		CalculateLocalBounds();
		OnGenerated.Invoke();
		Mirror();
		// This runs after Mirror has widened the bounds, so the reverb zone covers the doubled
		// map. Its min and max distance both equal the diagonal length of the bounds.
		if (reverbZone)
		{
			reverbZone.transform.position = bounds.center;
			reverbZone.minDistance = reverbZone.maxDistance = bounds.size.magnitude;
		}
		SetBackgroundStatic();
		// Ids are assigned after mirroring, so mirrored copies that carry a NetworkObject also get
		// fresh ids.
		SetupNetworkObjects();
		OnPostGenerated.Invoke();
		UnityEngine.Debug.Log("Random Count [End] : " + Maths.randomCount);
	}

	public void Mirror()
	{
		TimeMeasure.Start();
		ClearMirrored();
		MapAlign[] aligners = GetComponentsInChildren<MapAlign>();
		List<Transform> list = new List<Transform>();
		foreach (MapAlign mapAlign in aligners)
		{
			// An aligner is skipped when mirroring is off and it does not force mirroring. It is
			// also skipped when its right edge (position plus half its bounds width) is not left
			// of the map's half width plus one unit, unless it allows out-of-bounds mirroring.
			if ((!mirror && !mapAlign.mirrorRegardlessOfMapSettings) || (!mapAlign.mirrorIfOutOfBounds && !(mapAlign.transform.position.x + mapAlign.bounds.extents.x < bounds.extents.x + 1f)))
			{
				continue;
			}
			if (mapAlign.mirrorSelf)
			{
				Mirror(mapAlign.gameObject, mapAlign.transform.position, mapAlign.bounds, mapAlign.mirrorZ);
			}
			if (mapAlign.mirrorChildren)
			{
				// Children are copied to a list first. Each copy is instantiated under the same
				// parent, so childCount grows while copying, and a live loop would copy the
				// copies.
				list.Clear();
				for (int j = 0; j < mapAlign.transform.childCount; j++)
				{
					list.Add(mapAlign.transform.GetChild(j));
				}
				for (int k = 0; k < list.Count; k++)
				{
					Mirror(list[k].gameObject, mapAlign.transform.position, mapAlign.bounds, mapAlign.mirrorZ);
				}
			}
		}
		// Widening comes after all copies are placed because the private Mirror uses the
		// unmirrored width. For example, bounds spanning x 0 to 64 become center 64, size 128,
		// spanning 0 to 128.
		if (mirror)
		{
			Vector3 center = bounds.center;
			Vector3 size = bounds.size;
			center.x += bounds.size.x / 2f;
			size.x *= 2f;
			bounds.center = center;
			bounds.size = size;
		}
		TimeMeasure.End("Mirrored map in: ");
	}

	private GameObject Mirror(GameObject orig, Vector3 boundsPos, Bounds objBounds, bool mirrorZ)
	{
		GameObject copy = UnityEngine.Object.Instantiate(orig, orig.transform.parent);
		copy.name = orig.name;
		mirrored.Add(copy);
		Vector3 position = copy.transform.position;
		// The reflection axis comes from the aligner but is never less than twice the map width
		// when mirroring (once the width otherwise). For example, width 64 gives an axis of 128,
		// so an object at x 10 lands at 118, a reflection about x 64. With zero width, as after
		// Clear, the axis is 0 and x is simply negated.
		float mirrorAxisX = boundsPos.x + (objBounds.center.x + objBounds.extents.x) + objBounds.size.x;
		float minAxisX = bounds.size.x * ((!mirror) ? 1 : 2);
		if (mirrorAxisX < minAxisX || bounds.size.x <= 0f)
		{
			mirrorAxisX = minAxisX;
		}
		position.x = mirrorAxisX - orig.transform.position.x;
		copy.transform.position = position;
		// Negating the z rotation and flipping the x scale turn the copy into a reflection;
		// mirrorZ also flips depth.
		Vector3 eulerAngles = copy.transform.eulerAngles;
		eulerAngles.z *= -1f;
		copy.transform.eulerAngles = eulerAngles;
		Vector3 localScale = copy.transform.localScale;
		localScale.x *= -1f;
		if (mirrorZ)
		{
			localScale.z *= -1f;
		}
		copy.transform.localScale = localScale;
		// Every Team component in the copy is set to number 1.
		Team[] teams = copy.GetComponentsInChildren<Team>();
		foreach (Team team in teams)
		{
			team.Number = 1;
		}
		DesignerDraggable draggable = copy.GetComponent<DesignerDraggable>();
		if (draggable)
		{
			// The flag lets MapObjects.Refresh leave copies out when saving designer objects.
			draggable.mirrored = true;
		}
		return copy;
	}

	private void SetupNetworkObjects()
	{
		// Every NetworkObject in the scene gets a new id, not only those under this map.
		NetworkObject[] networkObjects = UnityEngine.Object.FindObjectsOfType<NetworkObject>();
		foreach (NetworkObject networkObject in networkObjects)
		{
			networkObject.Id = NetworkObject.GetNewId();
		}
	}

	public static string GetSceneName()
	{
		return SceneManager.GetActiveScene().name;
	}

	public static string GetLevelName()
	{
		if (!instance)
		{
			return "";
		}
		return GetLevelName(instance.levelName);
	}

	/// <summary>
	/// Returns the text after the last underscore in upper case: "forest_ruins" gives "RUINS" and
	/// "a_b_c" gives "C". A name with no underscore is returned unchanged, and null or empty gives
	/// "".
	/// </summary>
	public static string GetLevelName(string actualName)
	{
		if (string.IsNullOrEmpty(actualName))
		{
			return "";
		}
		if (actualName.LastIndexOf("_") < 0)
		{
			return actualName;
		}
		return actualName.Substring(actualName.LastIndexOf("_") + 1).ToUpper();
	}

	public void CalculateLocalBounds()
	{
		// The map's rotation is zeroed while measuring and restored afterwards.
		Quaternion rotation = transform.rotation;
		transform.rotation = Quaternion.Euler(0f, 0f, 0f);
		Bounds bounds = new Bounds(transform.position, Vector3.zero);
		// Width and height are the voxel world size in chunks, times chunk size, times voxel
		// scale; depth is fixed at 1000.
		bounds.size = new Vector3((float)voxels.worldWidth * (float)voxels.chunkSize * voxels.transform.localScale.x, (float)voxels.worldHeight * (float)voxels.chunkSize * voxels.transform.localScale.y, 1000f);
		Vector3 center = bounds.center - transform.position;
		center.z = 0f;
		bounds.center = center;
		if (bounds.size.z < 0.1f)
		{
			Vector3 size = bounds.size;
			size.z = 100f;
			bounds.size = size;
		}
		Debug.Log("The local bounds of this map is " + bounds);
		transform.rotation = rotation;
		this.bounds = bounds;
		// The box is shifted so its left edge sits at local x 0, grown by heightAdd, and moved up
		// so its bottom sits at y 0. For example, 4 by 2 chunks of 16 at scale 1 with heightAdd 1
		// gives size (64, 33, 1000) and center (32, 16.5, 0).
		Vector3 center2 = this.bounds.center;
		center2.x = this.bounds.extents.x;
		this.bounds.center = center2;
		Vector3 center3 = this.bounds.center;
		Vector3 size2 = this.bounds.size;
		size2.y += heightAdd;
		this.bounds.size = size2;
		float bottomOffset = center3.y - this.bounds.extents.y;
		center3.y -= bottomOffset;
		this.bounds.center = center3;
	}

	public void UpdateTerrain()
	{
		if (!voxels || !terrain)
		{
			return;
		}
		// Terrain gets one sample per voxel column, and its x and y scale are copied from the
		// voxels so the two line up.
		terrain.resolutionx = voxels.worldWidth * voxels.chunkSize;
		Vector3 localScale = terrain.transform.localScale;
		localScale.x = voxels.transform.localScale.x;
		localScale.y = voxels.transform.localScale.y;
		terrain.transform.localScale = localScale;
		// For a hand-made map whose length curve count no longer matches the add curve, the
		// terrain is recreated. Otherwise a stored curve of matching length is loaded before the
		// terrain is refreshed or randomized.
		if (!generate && terrain.GetLengthCurveCount() != terrain.lengthAddCurve.length)
		{
			terrain.New();
		}
		else if (terrain.terrainCurve != null && terrain.terrainCurve.Length == terrain.GetLengthCurveCount())
		{
			terrain.LoadCurve();
		}
		if (generate)
		{
			terrain.GenerateRandomTerrain();
		}
		else
		{
			terrain.Refresh();
		}
	}

	public void Clear()
	{
		Debug.Log("MAP CLEAR");
		OnClear.Invoke();
		// A zero size stops MapBoundsHandling from clamping or destroying objects until the bounds
		// are measured again.
		bounds.size = Vector2.zero;
		if (construct)
		{
			construct.Clear();
		}
		if (voxels)
		{
			voxels.Clear();
		}
		if (terrain)
		{
			terrain.Clear();
		}
		ClearMirrored();
		// Objects are removed from the end because GetRidOf may shrink the dictionary.
		for (int i = NetworkObject.objs.Count - 1; i >= 0; i--)
		{
			if (i >= 0 && i < NetworkObject.objs.Count)
			{
				KeyValuePair<ushort, NetworkObject> keyValuePair = NetworkObject.objs.ElementAt(i);
				if (keyValuePair.Value)
				{
					StandardObject.GetRidOf(keyValuePair.Value.gameObject);
				}
			}
		}
		ClearGenerated();
		Pump.instance.Clear();
	}

	public void ClearGenerated()
	{
		// Children of both parents are gathered first, so removing them does not disturb the child
		// indices being walked.
		List<Transform> list = new List<Transform>();
		for (int i = 0; i < generated.childCount; i++)
		{
			list.Add(generated.GetChild(i));
		}
		for (int j = 0; j < generatedBg.childCount; j++)
		{
			list.Add(generatedBg.GetChild(j));
		}
		foreach (Transform item in list)
		{
			StandardObject.GetRidOf(item.gameObject);
		}
	}

	public void ClearMirrored()
	{
		foreach (GameObject item in mirrored)
		{
			StandardObject.GetRidOf(item);
		}
		mirrored.Clear();
	}

	private void SetBackgroundStatic()
	{
		// Back-platform objects under the map are marked static, except networked ones.
		Transform[] objectsInLayer = GetObjectsInLayer(gameObject, (int)Layer.BackPlatform);
		foreach (Transform objectInLayer in objectsInLayer)
		{
			if (objectInLayer.gameObject.GetComponent<NetworkObject>() == null)
			{
				objectInLayer.gameObject.isStatic = true;
			}
		}
	}

	private void OptionalBackgroundSet()
	{
		if (optionalBackground)
		{
			// The previous active state is saved so graphics settings are refreshed only when the
			// forced-background toggle actually changes it.
			bool activeInHierarchy = optionalBackground.gameObject.activeInHierarchy;
			optionalBackground.gameObject.SetActive(GameSettings.instance.UseForcedBackground);
			optionalBackground.customMaterial.color = GameSettings.instance.ForceBackgroundColor;
			if (activeInHierarchy != optionalBackground.gameObject.activeInHierarchy)
			{
				GraphicSettings.instance.UpdateSettings(Camera.main);
			}
		}
	}

	private void MapInfo()
	{
		// Shows "name by author", or just the name when no author is set.
		GameChat.ChatOrLog(levelName + (string.IsNullOrEmpty(authorName) ? "" : (" by " + authorName)), new Color(0.5f, 1f, 0.2f), null);
	}

	private void OnDrawGizmos()
	{
		DrawBounds(transform, bounds, Color.cyan);
	}

	public Bounds GetNonMirroredBounds()
	{
		if (mirror)
		{
			// When mirrored, only the size is set: the width is halved (128 gives 64) and z
			// becomes 0 because the size passes through a Vector2. The center stays at zero.
			Bounds result = default(Bounds);
			Vector2 size = bounds.size;
			size.x /= 2f;
			result.size = size;
			return result;
		}
		return bounds;
	}

	private static Transform[] GetObjectsInLayer(GameObject root, int layer)
	{
		List<Transform> list = new List<Transform>();
		Transform[] transforms = root.GetComponentsInChildren<Transform>();
		foreach (Transform candidate in transforms)
		{
			if (candidate.gameObject.layer == layer)
			{
				list.Add(candidate);
			}
		}
		return list.ToArray();
	}

	public static void Regenerate(Map map, MapSettings mapSettings, TerrainGenerator terrain, int seed)
	{
		// Both static paths set generateRandomPrefabs before building.
		terrain.generateRandomPrefabs = true;
		if (mapSettings.generate)
		{
			map.Generate((mapSettings.seed == 0) ? seed : mapSettings.seed);
			return;
		}
		// Without generation the voxels are rebuilt, saved objects are created and then mirrored.
		// Bounds are not recalculated here and keep their current value.
		map.voxels.Regenerate();
		MapSettings.CreateObjects(mapSettings, true);
		map.OnGenerated.Invoke();
		map.Mirror();
	}

	public static void Reload(Map map, MapSettings mapSettings, TerrainGenerator terrain)
	{
		terrain.generateRandomPrefabs = true;
		// Rebuilds from stored data: tilemap, terrain curve, then bounds, so that created objects
		// and Mirror see the measured size.
		map.Clear();
		map.voxels.LoadTilemap();
		map.UpdateTerrain();
		terrain.LoadCurve();
		map.CalculateLocalBounds();
		MapSettings.CreateObjects(mapSettings, true);
		map.OnGenerated.Invoke();
		map.Mirror();
	}

	public static void DrawBounds(Transform parent, Bounds bounds, Color color)
	{
		color.a = 0.5f;
		Gizmos.color = color;
		// Draws the x/y rectangle of the bounds, offset by the parent's position and flat at z 0;
		// depth is ignored.
		float x = bounds.extents.x;
		float y = bounds.extents.y;
		Vector3 from = new Vector3(parent.transform.position.x + bounds.center.x - x, parent.transform.position.y + bounds.center.y + y, 0f);
		Vector3 to = new Vector3(parent.transform.position.x + bounds.center.x + x, parent.transform.position.y + bounds.center.y + y, 0f);
		Vector3 from2 = new Vector3(parent.transform.position.x + bounds.center.x - x, parent.transform.position.y + bounds.center.y - y, 0f);
		Vector3 to2 = new Vector3(parent.transform.position.x + bounds.center.x + x, parent.transform.position.y + bounds.center.y - y, 0f);
		Gizmos.DrawLine(from, to);
		Gizmos.DrawLine(to, to2);
		Gizmos.DrawLine(to2, from2);
		Gizmos.DrawLine(from2, from);
	}
}
