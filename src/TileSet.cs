using System;
using System.Collections.Generic;
using System.Linq;

using System.Drawing;

namespace WTD_Editor
{
    public class TileSet
    {
        public const int NUM_TILES  = 128;
        public const int TILE_WIDTH = 16;
        public const int TILE_HEIGHT = 16;

        public string name;

        public int tile1, tile2, tile3, tile4;

        public List<Bitmap> tiles;
        public Bitmap bmp;

        Random rand;

        /// <summary>
        /// Tiles are cut into 16x16 bitmaps once, up front; every later draw copies from the
        /// `tiles` list rather than from `bmp`.
        /// </summary>
        public TileSet(Bitmap bmp, string name)
        {
            this.bmp = bmp;
            rand = new Random();

            tiles = new List<Bitmap>();

            //splits a tilemap (dirt.bmp) into tilles and and draws each one to a seperate bitmap
            Rectangle srcRect = new Rectangle(0, 0, TILE_WIDTH, TILE_HEIGHT);

            //loop,
            for (int n = 0; n < NUM_TILES; n++)
            {
                //where to cut the source (from tilemap)
                Rectangle rect = new Rectangle(
                    (n * TILE_WIDTH) % NUM_TILES, //tileset is 128 pixels wide so tile 4 3 would give 128, use %
                    (n * TILE_WIDTH) / NUM_TILES * TILE_HEIGHT, //and divide by 128 to get pixels above 128 (going onto next row)
                    TILE_WIDTH, TILE_HEIGHT); //size to cut

                //create new bmp to draw src bitmap to
                Bitmap cut = new Bitmap(TILE_WIDTH, TILE_HEIGHT);
                Graphics gfx = Graphics.FromImage(cut);

                //draw
                gfx.DrawImage(bmp, srcRect, rect, GraphicsUnit.Pixel);

                gfx.Dispose();

                tiles.Add(cut);
            }

            //hard coded values specifying the base tiles that can be a random variety of
            tile1 = 0;      //dark base tiles
            tile2 = 8;      //light base tiles
            tile3 = 16;     //brick tiles 1
            // Passed to `putRandomBaseTile`, 126 rounds down to 120, so its variants fall between
            // 120 and 127.
            tile4 = 126;    //brick tiles 2

            //set name,
            this.name = name;
        }

        //used by putRandomBaseTile 
        //bunch of ifs that determine whether to chose somethign between
        //0 to 3, 4 to 5 or 6 to 9
        //this idea comes from age of empires

        //i changed it for creating the differnt tilesets I though it looked cooler
        private int randomDistrib()
        {
            // num is 0 to 69. Each of 0 to 3 comes back 16 times in 70, 4 and 5 twice each, and 6
            // and 7 once each. The result is always 0 to 7, so it stays inside one 8-tile block.
            int num = rand.Next(0, 70);

            if (num < 64)
            {
                return num / 16;
            }
            else if (num < 68)
            {
                return 4 + (num-64) / 2;
            }
            else
            {
                return 6 + num - 68;
            }
        }

        //puts a random tile for a base tile, i.e. grass or brick wall, i.e
        //so maps have variation
        public void putRandomBaseTile(TileMap map, Point pos, int tile_num)
        {
            //check within bounds,
            if (pos.X >= 0 && pos.X < map.width &&
                pos.Y >= 0 && pos.Y < map.height)
            {
                //tile_num given here is to know whether to use light or dark grass or if
                //it is the walls

                //base tile will be 0 or 8 for the two grasses.
                //dividing by 8, multipying by 8 just rounds down to the nearest 8, for the 8 block
                //so dark grass = 0, light grass = 8
                int base_tile = (tile_num / 8) * 8;

                //puts into map array
                map.tilemap[pos.X][pos.Y] = base_tile + randomDistrib();
            }
        }

        //same thing but draws to the graphics object too
        public void putAndDrawRandomBaseTile(Graphics gfx, TileMap map, Point pos, int tile_num)
        {
            // The tile must be stored before drawing, because `drawTile` reads its index back from
            // the map.
            putRandomBaseTile(map, pos, tile_num);
            drawTile(gfx, map, pos);
        }

        public void putAndDrawTile(Graphics gfx, TileMap map, Point pos, int tile_num)
        {
            putTile(map, pos, tile_num);
            drawTile(gfx, map, pos);
        }

        public void putTile(TileMap map, Point pos, int tile_num)
        {
            //check within bounds,
            if (pos.X >= 0 && pos.X < map.width &&
                pos.Y >= 0 && pos.Y < map.height)
            {
                map.tilemap[pos.X][pos.Y] = tile_num;
            }
        }

        public void drawTile(Graphics gfx, TileMap map, Point pos)
        {
            Rectangle srcRect = new Rectangle(0, 0, TILE_WIDTH, TILE_HEIGHT);
            Rectangle dstRect = new Rectangle(pos.X * TILE_WIDTH, pos.Y * TILE_HEIGHT, TILE_WIDTH, TILE_HEIGHT);

            //check within bounds,
            if (pos.X >= 0 && pos.X < map.width &&
                pos.Y >= 0 && pos.Y < map.height)
            {
                // Map values must be 0 to 127, or the `tiles` lookup throws.
                gfx.DrawImage(tiles[map.tilemap[pos.X][pos.Y]], dstRect, srcRect, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Reads the tile at `pos` but draws it at grid cell `to`. Only `pos` is bounds-checked;
        /// `to` is not.
        /// </summary>
        public void drawTile(Graphics gfx, TileMap map, Point pos, Point to)
        {
            Rectangle srcRect = new Rectangle(0, 0, TILE_WIDTH, TILE_HEIGHT);
            Rectangle dstRect = new Rectangle(to.X * TILE_WIDTH, to.Y * TILE_HEIGHT, TILE_WIDTH, TILE_HEIGHT);

            //check within bounds,
            if (pos.X >= 0 && pos.X < map.width &&
                pos.Y >= 0 && pos.Y < map.height)
            {
                gfx.DrawImage(tiles[map.tilemap[pos.X][pos.Y]], dstRect, srcRect, GraphicsUnit.Pixel);
            }
        }

        public override string ToString()
        {
            return name;
        }
    }
}
