using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The level's ground: a tile map of worldWidth x worldHeight chunks of chunkSize tiles, each column
/// lifted by the terrain curve (TerrainGenerator), built into chunks (VoxelChunk3D) with solid 2D
/// colliders on this object's layer, worldDepth chunks deep. The tiles are generated from a seed, or
/// loaded from the level's saved tiles.
/// </summary>
public class VoxelMap3D : MonoBehaviour
{
	[Serializable]
	public class ChunkEvent : UnityEvent<VoxelChunk3D> { }

	/// <summary>A tunnel carved through the generated ground, in tiles.</summary>
	[Serializable]
	public class Path
	{
		public Vector2 from;
		public Vector2 to;
		public float radius = 2f;
	}

	[JsonProperty("WorldWidth")]
	public int worldWidth = 8;
	[JsonProperty("WorldHeight")]
	public int worldHeight = 3;
	[JsonProperty("WorldDepth")]
	public int worldDepth = 1;
	[JsonProperty("ChunkSize")]
	public int chunkSize = 16;
	[JsonProperty("TerrainVoxelsOffset")]
	public float terrainVoxelsOffset = 0f;
	[JsonProperty("TerrainVoxelsModulation")]
	public float terrainVoxelsModulation = 8f;
	/// <summary>Share of the height that is ground before the hills of the noise.</summary>
	[JsonProperty("GroundFill")]
	public float groundFill = 0.3f;
	[JsonProperty("Paths")]
	public List<Path> paths = new List<Path>();
	/// <summary>The saved tiles, row after row (SaveTilemap, LoadTilemap).</summary>
	[JsonProperty("Tiles")]
	public int[] tiles;

	public TerrainGenerator terrain;
	public Material chunkMaterial;
	public Material chunkBackMaterial;
	[NonSerialized]
	public ChunkEvent OnChunkGenerated = new ChunkEvent();
	[NonSerialized]
	public TileMap tilemap;
	[NonSerialized]
	public Dictionary<Vector3Int, VoxelChunk3D> chunks = new Dictionary<Vector3Int, VoxelChunk3D>();

	public Bounds worldBounds
	{
		get
		{
			Vector3 size = new Vector3(worldWidth * chunkSize, worldHeight * chunkSize, worldDepth * chunkSize);
			return new Bounds(size * 0.5f, size);
		}
	}

	void Awake()
	{
		if (!terrain)
			terrain = transform.parent ? transform.parent.GetComponentInChildren<TerrainGenerator>() : GetComponent<TerrainGenerator>();
	}

	/// <summary>How far a column of tiles is lifted by the terrain curve, in tiles.</summary>
	public float GetColumnLift(int x)
	{
		float curve = terrain ? terrain.lengthAddCurve.Evaluate((float)x / (worldWidth * chunkSize)) : 0f;
		return terrainVoxelsOffset + curve * terrainVoxelsModulation;
	}

	/// <summary>Where a tile lies before the map's scale, which the callers apply.</summary>
	public Vector2 GetTileWorldPos(int x, int y)
	{
		return new Vector2(x, y + GetColumnLift(x));
	}

	public VoxelChunk3D GetChunk(int x, int y, int z)
	{
		VoxelChunk3D chunk;
		return chunks.TryGetValue(new Vector3Int(x, y, z), out chunk) ? chunk : null;
	}

	public void Clear()
	{
		foreach (var chunk in chunks.Values)
		{
			if (chunk)
				DestroyImmediate(chunk.gameObject);
		}
		chunks.Clear();
	}

	/// <summary>An empty tile map of the current size, built.</summary>
	public void New()
	{
		tilemap = new TileMap(worldWidth * chunkSize, worldHeight * chunkSize);
		Regenerate();
	}

	/// <summary>Ground from the seed: the same seed gives the same tiles.</summary>
	public void Generate(int seed)
	{
		var random = new System.Random(seed);
		tilemap = new TileMap(worldWidth * chunkSize, worldHeight * chunkSize);
		float noiseX = random.Next(0, 10000);
		float noiseY = random.Next(0, 10000);
		for (int x = 0; x < tilemap.width; x++)
		{
			float hill = Mathf.PerlinNoise(noiseX + x * 0.04f, noiseY) * 0.25f + Mathf.PerlinNoise(noiseX + x * 0.15f, noiseY + 50f) * 0.1f;
			int top = Mathf.Clamp(Mathf.RoundToInt((groundFill + hill) * tilemap.height), 1, tilemap.height - 1);
			for (int y = 0; y < top; y++)
				tilemap.tiles[x, y] = 1;
		}
		foreach (var path in paths)
			Carve(path);
		Regenerate();
	}

	void Carve(Path path)
	{
		float length = Vector2.Distance(path.from, path.to);
		for (float t = 0f; t <= length; t += 0.5f)
		{
			Vector2 p = Vector2.Lerp(path.from, path.to, length > 0f ? t / length : 0f);
			int r = Mathf.CeilToInt(path.radius);
			for (int x = (int)p.x - r; x <= (int)p.x + r; x++)
			{
				for (int y = (int)p.y - r; y <= (int)p.y + r; y++)
				{
					if (x >= 0 && y >= 0 && x < tilemap.width && y < tilemap.height && (new Vector2(x, y) - p).magnitude <= path.radius)
						tilemap.tiles[x, y] = 0;
				}
			}
		}
	}

	/// <summary>Builds every chunk again from the tile map, creating the missing ones.</summary>
	public void Regenerate()
	{
		if (tilemap == null)
			tilemap = new TileMap(worldWidth * chunkSize, worldHeight * chunkSize);
		for (int z = 0; z < worldDepth; z++)
		{
			for (int y = 0; y < worldHeight; y++)
			{
				for (int x = 0; x < worldWidth; x++)
				{
					var pos = new Vector3Int(x, y, z) * chunkSize;
					VoxelChunk3D chunk = GetChunk(pos.x, pos.y, pos.z);
					if (!chunk)
					{
						var go = new GameObject("Chunk " + pos);
						go.layer = gameObject.layer;
						go.tag = "Platform";    // the ground that generators and bots look for
						go.transform.SetParent(transform, false);
						chunk = go.AddComponent<VoxelChunk3D>();
						chunks[pos] = chunk;
					}
					chunk.InitializeFromTilemap(this, chunkSize, pos);
				}
			}
		}
	}

	public void SaveTilemap()
	{
		if (tilemap == null)
			return;
		tiles = new int[tilemap.width * tilemap.height];
		for (int y = 0; y < tilemap.height; y++)
			for (int x = 0; x < tilemap.width; x++)
				tiles[y * tilemap.width + x] = tilemap.tiles[x, y];
	}

	/// <summary>The saved tiles, built; a saved map of another size keeps what fits.</summary>
	public void LoadTilemap()
	{
		tilemap = new TileMap(worldWidth * chunkSize, worldHeight * chunkSize);
		if (tiles != null)
		{
			for (int i = 0; i < tiles.Length && i / tilemap.width < tilemap.height; i++)
				tilemap.tiles[i % tilemap.width, i / tilemap.width] = tiles[i];
		}
		Regenerate();
	}
}
