/*
 * Applies a map-settings object to a target map. It takes a serialized copy of the settings, moves
 * the main values onto the Map component and copies the JSON-marked fields of several components
 * to the target. It then rebuilds prefab generators under the current Map instance and aims the
 * scene sun. All later steps read from the copy, not the object passed in. Separate helpers create
 * the map's objects, copy animation curves and build the scene name.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using DarkRift;
using Steamworks;
using Newtonsoft.Json;

public class MapSettings : MonoBehaviour
{
	[Header("Map.cs")]
	[JsonProperty("Scene")]
	public string scene = "canyon";

	[JsonProperty("Author")]
	public string author = "";

	[JsonProperty("Generate")]
	public bool generate = true;

	[JsonProperty("Mirror")]
	public bool mirror = true;

	[JsonProperty("Scale")]
	public Vector3 scale = new Vector3(3, 2, 2);

	[JsonProperty("HeightAdd")]
	[CustomRange(0f, 30f, -100f, 100f)]
	public int heightAdd = 5;

	[JsonProperty("MonumentOffset")]
	public Vector3 monumentOffset = new Vector3(0, 0, 0);

	[JsonProperty("SunVerticalAngle")]
	[CustomRange(0f, 360f, -360f, 360f)]
	public float sunVerticalAngle = 180;

	[JsonProperty("SunHorizontalAngle")]
	[CustomRange(0f, 360f, -360f, 360f)]
	public float sunHorizontalAngle = 90;

	public Sprite icon;

	[JsonProperty("Seed")]
	public int seed = 0;

	private int genIndex = 0;

	/// <summary>
	/// Null settings or a null target log an error and leave everything unchanged.
	/// </summary>
	public static void ApplyTo(MapSettings ms, GameObject target, bool destroyAfterwards = false)
	{
		if (ms == null || target == null)
		{
			Debug.LogError("Map settings or target are null");
			return;
		}

		// Have to unparent it or else the GPUInstancerAPI.InitializeGPUInstancer inside VoxelMap3D will reset the timeScale
		ms.transform.parent = null;

		// Serialize and deserialize the object, to remove shared references
		ms = ObjectSerializer.CreateObjectFromBytes(ObjectSerializer.WriteToBytes(ms.gameObject)).GetComponent<MapSettings>();

		Map map = target.GetComponent<Map>();
		if (map)
		{
			map.generate = ms.generate;
			map.mirror = ms.mirror;

			// Move objects up or down
			map.heightAdd = ms.heightAdd;

			// A seed of 0 means no seed is set, and Map.RandomSeed keeps its previous value.
			if (ms.seed != 0)
				// Gets written next time a map starts to generate using Random
				Map.RandomSeed = ms.seed;

			map.middleMonumentOffset = ms.monumentOffset;

			VoxelMap3D v = map.GetComponentInChildren<VoxelMap3D>();
			if (v)
				v.transform.localScale = ms.scale;

			// The copy's name carries a "(Clone)" suffix, so for example "Desert(Clone)" is stored
			// as "Desert".
			map.levelName = map.mapSettingsName = ms.gameObject.name.Replace("(Clone)", "");
			map.authorName = ms.author;
		}

		// The MapSettings copy is taken from ms, which now refers to the serialized copy rather
		// than the object passed in.
		Serialization.CopyComponentJsonProperties(ms.GetComponent<MapSettings>(), target);
		Serialization.CopyComponentJsonProperties(ms.GetComponent<MapObjects>(), target);
		Serialization.CopyComponentJsonProperties(ms.GetComponent<VoxelMap3D>(), target);
		Serialization.CopyComponentJsonProperties(ms.GetComponent<MapBoundsHandling>(), target);

		Serialization.CopyComponentJsonProperties(ms.GetComponent<TerrainGenerator>(), target);
		TerrainGenerator tg = target.GetComponentInChildren<TerrainGenerator>();
		TerrainGenerator msTg = ms.GetComponent<TerrainGenerator>();
		if (tg && msTg)
		{
			// The curve is reloaded only when both the target and the settings have a
			// TerrainGenerator, after its properties have been copied over.
			tg.LoadCurve();
		}

		// Copy over prefab generators
		foreach (GeneratePrefabs g in ms.GetComponentsInChildren<GeneratePrefabs>())
		{
			// Each GeneratePrefabs child becomes a new object under Map.instance, numbered from 1
			// on the copy, for example "Trees generator 1" then "Trees generator 2".
			ms.CreateGenerator(g);
		}

		if (RenderSettings.sun)
		{
			// Vertical angle goes on x and horizontal on y, and roll is forced to 0.
			Vector3 angles = RenderSettings.sun.transform.localEulerAngles;
			angles.x = ms.sunVerticalAngle;
			angles.y = ms.sunHorizontalAngle;
			angles.z = 0;
			RenderSettings.sun.transform.localEulerAngles = angles;
		}

		// This destroys the serialized copy; the object that was passed in is never destroyed
		// here.
		if(destroyAfterwards)
		{
			GameObject.Destroy(ms.gameObject);
		}
	}

	// On master or client
	public static void CreateObjects(MapSettings ms, bool designer)
	{
		MapObjects mo = ms.GetComponent<MapObjects>();
		if (mo)
		{
			mo.AddObjects(designer);
		}
	}

	public static void CopyAnimationCurve(AnimationCurve source, AnimationCurve target)
	{
		// A null source or a source without keys leaves the target unchanged; the target itself
		// must not be null.
		if (source == null || source.keys == null) return;

		target.keys = source.keys;
		target.preWrapMode = source.preWrapMode;
		target.postWrapMode = source.postWrapMode;
	}

	void CreateGenerator(GeneratePrefabs orig)
	{
		Transform trans = Map.instance.transform;
		// genIndex is per instance and increments before use, so names start at 1.
		GameObject go = new GameObject(orig.name + " generator " + (++genIndex));
		go.transform.parent = trans;

		GeneratePrefabs g = go.AddComponent<GeneratePrefabs>();
		Serialization.CopyComponentJsonProperties(orig, go);
	}

	public string GetSceneName()
	{
		// With the default scene the result is Global.LevelPrefix followed by "canyon".
		return Global.LevelPrefix + scene;
	}
}
