/*
 * Paints or erases voxel tiles under the mouse while the Tiles tool is active, then rebuilds the
 * chunks whose meshes depend on the changed tile. Update converts the cursor to tile coordinates
 * measured from the terrain surface and writes the tilemap. When a tile really changes, it
 * rebuilds that tile's chunk in every depth layer, plus each side or corner neighbour the tile
 * borders. GenerateChunk rebuilds one chunk from the tilemap and skips positions where no chunk
 * exists.
 */
using UnityEngine;

public class DesignerTiles : MonoBehaviour
{
    VoxelMap3D voxels;

    /// <summary>
    /// Chosen when the button goes down: starting on a filled tile makes the whole drag erase, and
    /// starting on an empty one makes it paint.
    /// </summary>
    bool erasing;

    void Update()
    {
        if(DesignerControl.instance.control != DesignerControl.ControlStyle.Tiles || Helper.GetUIUnderMouse().Count > 0)
        {
            return;
        }

        if (voxels == null)
        {
            // Looked up on first use and cached.
            voxels = Map.instance.GetComponentInChildren<VoxelMap3D>();
        }

        if(Input.GetMouseButton(0))
        {
            Vector2 worldMouse = Helper.GetMousePosWorld() - voxels.transform.localPosition.AsVector2(); ;
            Vector3 scale = voxels.transform.localScale;

            int chunkTiles = voxels.chunkSize;
            // Terrain height at the cursor column. The column index is divided by the total width
            // in tiles, worldWidth chunks of chunkSize each, to get the curve time from 0 to 1.
            float heightOffset = voxels.terrain.lengthAddCurve.Evaluate((float)Mathf.RoundToInt(worldMouse.x / scale.x) / (voxels.worldWidth * voxels.chunkSize));
            // Subtracting the terrain offset makes tile rows count from the terrain surface at
            // that column, not from the voxel object's origin.
            worldMouse.y -= (voxels.terrainVoxelsOffset + heightOffset * voxels.terrainVoxelsModulation) * scale.y;
            Vector2 chunkSize = new Vector2(chunkTiles * scale.x, chunkTiles * scale.y);
            // Chunk origin in tile units. With chunkSize 8 and tile scale 0.5, cursor x 5.2 rounds
            // to tile 10, 10/8 floors to chunk 1, and chunkPos.x is 8.
            Vector3Int chunkPos = new Vector3Int(Mathf.FloorToInt(Mathf.RoundToInt(worldMouse.x / (chunkSize.x / chunkTiles)) / (float)chunkTiles), Mathf.FloorToInt(Mathf.RoundToInt(worldMouse.y / (chunkSize.y / chunkTiles)) / (float)chunkTiles), 0) * chunkTiles;

            // Clicks outside any existing chunk change nothing.
            if(voxels.GetChunk(chunkPos.x, chunkPos.y, 0))
            {
                Vector2 gridSize = new Vector2(chunkSize.x / chunkTiles, chunkSize.y / chunkTiles);
                // Uses the same rounding as chunkPos, so the tile lies inside that chunk: tile 10
                // falls in the chunk covering tiles 8 to 15.
                Vector3Int mousePos = new Vector3Int(Mathf.RoundToInt(worldMouse.x / gridSize.x), Mathf.RoundToInt(worldMouse.y / gridSize.y), 0);
                int prev = voxels.tilemap.tiles[mousePos.x, mousePos.y];
                if (Input.GetMouseButtonDown(0))
                {
                    erasing = prev != 0;
                }

                voxels.tilemap.tiles[mousePos.x, mousePos.y] = erasing ? 0 : 1;

                // Chunks are rebuilt only when the tile value changed, so holding the button over
                // tiles already painted does no work.
                if (prev != voxels.tilemap.tiles[mousePos.x, mousePos.y])
                {
                    // The tilemap is flat but chunks also span depth, so each layer at z = k *
                    // chunkTiles is rebuilt.
                    for (int k = 0; k < voxels.worldDepth; k++)
                    {
                        GenerateChunk(chunkPos.x, chunkPos.y, k * chunkTiles);

                        // These flags record which diagonal chunks the column branch already
                        // rebuilt, so the row branches below do not rebuild them again.
                        bool createdUp = false, createdDown = false, createdLeft = false, createdRight = false;

                        // A tile in the first column of its chunk also shapes the chunk to the
                        // left. With chunkTiles 8, tile 16 rebuilds chunks 16 and 8; corner rows
                        // also take the diagonal here.
                        if (mousePos.x % chunkTiles == 0)
                        {
                            GenerateChunk(chunkPos.x - chunkTiles, chunkPos.y, k * chunkTiles);

                            if (mousePos.y % chunkTiles == 0)
                            {
                                GenerateChunk(chunkPos.x - chunkTiles, chunkPos.y - chunkTiles, k * chunkTiles);
                                createdLeft = true;
                            }
                            if (mousePos.y % chunkTiles == chunkTiles - 1)
                            {
                                GenerateChunk(chunkPos.x - chunkTiles, chunkPos.y + chunkTiles, k * chunkTiles);
                                createdUp = true;
                            }
                        }
                        else if (mousePos.x % chunkTiles == chunkTiles - 1)
                        {
                            // Last column of the chunk, such as tile 15 with chunkTiles 8: the
                            // chunk to the right is rebuilt too.
                            GenerateChunk(chunkPos.x + chunkTiles, chunkPos.y, k * chunkTiles);

                            if (mousePos.y % chunkTiles == 0)
                            {
                                GenerateChunk(chunkPos.x + chunkTiles, chunkPos.y - chunkTiles, k * chunkTiles);
                                createdRight = true;
                            }
                            if (mousePos.y % chunkTiles == chunkTiles - 1)
                            {
                                GenerateChunk(chunkPos.x + chunkTiles, chunkPos.y + chunkTiles, k * chunkTiles);
                                createdDown = true;
                            }
                        }

                        // First row: the chunk below is rebuilt, plus the lower diagonal on a
                        // corner column when the column branch skipped it.
                        if (mousePos.y % chunkTiles == 0)
                        {
                            GenerateChunk(chunkPos.x, chunkPos.y - chunkTiles, k * chunkTiles);
                            //corner pieces
                            if (!createdLeft && mousePos.x % chunkTiles == 0)
                            {
                                GenerateChunk(chunkPos.x - chunkTiles, chunkPos.y - chunkTiles, k * chunkTiles);
                            }
                            if (!createdRight && mousePos.x % chunkTiles == chunkTiles - 1)
                            {
                                GenerateChunk(chunkPos.x + chunkTiles, chunkPos.y - chunkTiles, k * chunkTiles);
                            }
                        }
                        // Last row: the chunk above is rebuilt, with its diagonals under the same
                        // rule.
                        if (mousePos.y % chunkTiles == chunkTiles - 1)
                        {
                            GenerateChunk(chunkPos.x, chunkPos.y + chunkTiles, k * chunkTiles);
                            //corner pieces
                            if (!createdUp && mousePos.x % chunkTiles == 0)
                            {
                                GenerateChunk(chunkPos.x - chunkTiles, chunkPos.y + chunkTiles, k * chunkTiles);
                            }
                            if (!createdDown && mousePos.x % chunkTiles == chunkTiles - 1)
                            {
                                GenerateChunk(chunkPos.x + chunkTiles, chunkPos.y + chunkTiles, k * chunkTiles);
                            }
                        }
                    }
                }
            }
        }
    }

    void GenerateChunk(int x, int y, int z)
    {
        // When no chunk exists at the position, nothing is rebuilt.
        VoxelChunk3D chunk = voxels.GetChunk(x, y, z);
        if(chunk)
        {
            chunk.InitializeFromTilemap(voxels, voxels.chunkSize, new Vector3Int(x, y, z));
        }
    }
}
