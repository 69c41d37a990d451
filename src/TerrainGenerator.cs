using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The height profile of the level: lengthAddCurve, from 0 at the left edge to 1 at the right, lifts
/// every column of the voxel tiles (VoxelMap3D). The curve is stored in the map settings as terrainCurve,
/// one (time, value) point per key, a type the game's JSON writer keeps.
/// </summary>
public class TerrainGenerator : MonoBehaviour
{
	/// <summary>A band of the ground's look, from the surface down.</summary>
	[Serializable]
	public class Layers
	{
		public Material material;
		public float depth;
	}

	[JsonProperty("TerrainCurve")]
	public Vector2[] terrainCurve;
	[JsonProperty("Steepness")]
	public float steepnessm = 1f;
	[JsonProperty("ColumnsPerKey")]
	public int columnsPerKey = 16;
	public float curvesTangent = 0f;
	public List<Layers> layers = new List<Layers>();
	[HideInInspector]
	public AnimationCurve lengthAddCurve = new AnimationCurve();
	[HideInInspector]
	public int resolutionx = 128;
	[HideInInspector]
	public bool generateRandomPrefabs = true;

	public int GetLengthCurveCount()
	{
		return Mathf.Max(2, resolutionx / Mathf.Max(1, columnsPerKey) + 1);
	}

	/// <summary>A flat curve with one key every columnsPerKey columns.</summary>
	public void New()
	{
		int count = GetLengthCurveCount();
		var keys = new Keyframe[count];
		for (int i = 0; i < count; i++)
			keys[i] = new Keyframe((float)i / (count - 1), 0f, curvesTangent, curvesTangent);
		lengthAddCurve = new AnimationCurve(keys);
	}

	/// <summary>Hills from the game's seeded random numbers (Map.InitRandom), within the steepness.</summary>
	public void GenerateRandomTerrain()
	{
		New();
		Keyframe[] keys = lengthAddCurve.keys;
		float value = 0f;
		for (int i = 0; i < keys.Length; i++)
		{
			value = Mathf.Clamp(value + Maths.RandomRange(-1f, 1f) * steepnessm, -steepnessm * 2f, steepnessm * 2f);
			keys[i].value = value;
		}
		lengthAddCurve = new AnimationCurve(keys);
		Refresh();
	}

	public void LoadCurve()
	{
		if (terrainCurve != null && terrainCurve.Length > 0)
			lengthAddCurve = new AnimationCurve(Array.ConvertAll(terrainCurve, k => new Keyframe(k.x, k.y, curvesTangent, curvesTangent)));
	}

	public void SaveCurve()
	{
		terrainCurve = Array.ConvertAll(lengthAddCurve.keys, k => new Vector2(k.time, k.value));
	}

	/// <summary>Rebuilds the voxel chunks on the changed curve (the level designer edits it live).</summary>
	public void Refresh()
	{
		VoxelMap3D voxels = transform.parent ? transform.parent.GetComponentInChildren<VoxelMap3D>() : GetComponent<VoxelMap3D>();
		if (voxels && voxels.chunks.Count > 0)
			voxels.Regenerate();
	}

	/// <summary>The curve is the level's data and stays; the terrain holds nothing generated of its own.</summary>
	public void Clear()
	{
	}
}
