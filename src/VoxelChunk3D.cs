using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One chunk of the voxel ground: chunkSize x chunkSize tiles from the tile map, a mesh of their
/// columns and, in the front layer, a polygon collider of the solid runs that soldiers stand on and
/// bullets hit.
/// </summary>
public class VoxelChunk3D : MonoBehaviour
{
	public Vector3Int worldPos;

	VoxelMap3D map;

	/// <summary>World position of a tile of this chunk, 0 to chunkSize on each axis.</summary>
	public Vector2 GetWorldPosFromChunk(int x, int y)
	{
		int column = worldPos.x + x;
		return map.transform.TransformPoint(new Vector3(column, worldPos.y + y + map.GetColumnLift(column), 0f));
	}

	public void InitializeFromTilemap(VoxelMap3D voxels, int chunkSize, Vector3Int pos)
	{
		map = voxels;
		worldPos = pos;
		TileMap tilemap = voxels.tilemap;

		// Each vertical run of solid tiles in a column is a quad around the tiles' centres (a tile
		// lies at its whole coordinates, GetTileWorldPos), its corners on the lift of the terrain
		// curve halfway to the next columns.
		var paths = new List<Vector2[]>();
		for (int x = pos.x; x < pos.x + chunkSize && x < tilemap.width; x++)
		{
			float lift = voxels.GetColumnLift(x);
			float liftLeft = (voxels.GetColumnLift(x - 1) + lift) * 0.5f;
			float liftRight = (lift + voxels.GetColumnLift(x + 1)) * 0.5f;
			int y = pos.y;
			int end = Mathf.Min(pos.y + chunkSize, tilemap.height);
			while (y < end)
			{
				if (tilemap.tiles[x, y] <= 0)
				{
					y++;
					continue;
				}
				int start = y;
				while (y < end && tilemap.tiles[x, y] > 0)
					y++;
				float left = x - pos.x - 0.5f, right = left + 1f, bottom = start - pos.y - 0.5f, top = y - pos.y - 0.5f;
				paths.Add(new[] {
					new Vector2(left, bottom + liftLeft),
					new Vector2(right, bottom + liftRight),
					new Vector2(right, top + liftRight + SurfaceStep(tilemap, x, x + 1, y)),
					new Vector2(left, top + liftLeft + SurfaceStep(tilemap, x, x - 1, y))
				});
			}
		}

		transform.localPosition = new Vector3(pos.x, pos.y, pos.z);
		BuildMesh(paths);

		PolygonCollider2D collider = GetComponent<PolygonCollider2D>();
		if (pos.z == 0)
		{
			if (!collider)
				collider = gameObject.AddComponent<PolygonCollider2D>();
			collider.pathCount = paths.Count;
			for (int i = 0; i < paths.Count; i++)
				collider.SetPath(i, paths[i]);
		}
		voxels.OnChunkGenerated.Invoke(this);
	}

	/// <summary>
	/// Where a surface meets the next column one tile higher or lower, both tops meet halfway, so
	/// that soldiers walk up and down a slope instead of a step. Higher steps stay walls.
	/// </summary>
	static float SurfaceStep(TileMap tilemap, int x, int next, int top)
	{
		if (next < 0 || next >= tilemap.width || (top < tilemap.height && tilemap.tiles[x, top] > 0))
			return 0f;
		bool Solid(int y) => y >= 0 && y < tilemap.height && tilemap.tiles[next, y] > 0;
		if (!Solid(top - 1) && Solid(top - 2))
			return -0.5f;
		if (Solid(top) && !Solid(top + 1))
			return 0.5f;
		return 0f;
	}

	void BuildMesh(List<Vector2[]> quads)
	{
		MeshFilter filter = GetComponent<MeshFilter>();
		if (!filter)
		{
			filter = gameObject.AddComponent<MeshFilter>();
			gameObject.AddComponent<MeshRenderer>().sharedMaterial = worldPos.z == 0 ? map.chunkMaterial : map.chunkBackMaterial;
		}
		var vertices = new Vector3[quads.Count * 4];
		var triangles = new int[quads.Count * 6];
		for (int i = 0; i < quads.Count; i++)
		{
			for (int k = 0; k < 4; k++)
				vertices[i * 4 + k] = quads[i][k];
			int[] quad = { 0, 2, 1, 0, 3, 2 };
			for (int k = 0; k < 6; k++)
				triangles[i * 6 + k] = i * 4 + quad[k];
		}
		Mesh mesh = new Mesh();
		mesh.vertices = vertices;
		mesh.triangles = triangles;
		mesh.RecalculateBounds();
		filter.mesh = mesh;
	}
}
