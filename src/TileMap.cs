/*
 * Tile grid as a jagged array indexed tilemap[x][y], column first; tileset indexes
 * EditMap.tilesets. The parameterless constructor leaves tilemap null, for XML deserialization to
 * fill.
 */
namespace WTD_Editor
{
    public class TileMap
    {
        public int width, height, tileset;
        public int[][] tilemap;

        public TileMap()
        {
        }

        public TileMap(int width, int height, int tileset)
        {
            this.width = width;
            this.height = height;
            this.tileset = tileset;
            tilemap = new int[width][];
            for (int x = 0; x < width; x++)
            {
                tilemap[x] = new int[height];
            }
        }
    }
}
