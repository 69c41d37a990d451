/// <summary>
/// The level's 2D grid of tiles: 0 is empty, more than 0 is solid ground.
/// </summary>
public class TileMap
{
	public int width;
	public int height;
	public int[,] tiles;

	public TileMap(int width, int height)
	{
		this.width = width;
		this.height = height;
		tiles = new int[width, height];
	}
}
