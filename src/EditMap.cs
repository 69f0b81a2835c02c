/*
 * Form that edits a map's tiles and waypoints. The constructor sizes an off-screen bitmap to the
 * whole map and selects the map's tileset, and the combo handler then redraws every cell into that
 * buffer. Clicking the tileset picture picks a tile index, with 8 tiles per row. A left click or
 * drag on the map writes that tile and repaints just that cell. A right click toggles a waypoint
 * on the chosen path and recomputes num_paths, and Paint overlays the waypoints numbered per path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WTD_Editor.Properties;

namespace WTD_Editor
{
    public partial class EditMap : Form
    {
        // Built once; map.tilemap.tileset is an index into this list.
        public static List<TileSet> tilesets = new List<TileSet>
        {
            new TileSet(Resources.tileset_dungeon, "Dungeon"),
            new TileSet(Resources.tileset_dungeon_b, "Dungeon B"),
            new TileSet(Resources.tileset_ice_valley, "Ice valley"),
            new TileSet(Resources.tileset_ice_valley_b, "Ice valley B"),
            new TileSet(Resources.tileset_orange_b, "Orange B"),
            new TileSet(Resources.tileset_poison, "Poison"),
            new TileSet(Resources.tileset_poison_b, "Poison B"),
            new TileSet(Resources.tileset_ruins, "Ruins"),
            new TileSet(Resources.tileset_ruins_b, "Ruins B"),
            new TileSet(Resources.tileset_summer_grass, "Summer grass"),
            new TileSet(Resources.tileset_summer_grass_b, "Summer grass B")
        };
        /// <summary>
        /// One brush per path; Paint indexes it by w.path only below Map.MAX_PATHS (4), so its
        /// length must keep up with that constant.
        /// </summary>
        static Brush[] colors = { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Purple };
        static Font font = new Font(FontFamily.GenericSansSerif, 7);

        /// <summary>
        /// The whole map rendered at pixel size; edits draw into it and pictureBox1 displays it.
        /// </summary>
        public Bitmap mapbuffer;
        /// <summary>
        /// Selected tile as row * 8 + column within the tileset image.
        /// </summary>
        public int tile;
        Map map;
        /// <summary>
        /// Cell of the last handled press, so MouseMove can tell when the drag enters a new cell.
        /// </summary>
        Point last;

        public EditMap(Map map)
        {
            InitializeComponent();
            this.map = map;
            mapbuffer = new Bitmap(map.tilemap.width * TileSet.TILE_WIDTH, map.tilemap.height * TileSet.TILE_HEIGHT);
            pictureBox1.Image = mapbuffer;
            comboBox1.Items.AddRange(tilesets.ToArray());
            // Fires comboBox1_SelectedIndexChanged, which renders the map.
            comboBox1.SelectedIndex = map.tilemap.tileset;
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            TileMap tm = map.tilemap;
            // Writing the index back means changing the combo changes the map's saved tileset, not
            // only the view.
            tm.tileset = comboBox1.SelectedIndex;
            pictureBox2.Image = tilesets[tm.tileset].bmp;
            using (Graphics g = Graphics.FromImage(mapbuffer))
            {
                for (int x = 0; x < tm.width; x++)
                {
                    for (int y = 0; y < tm.height; y++)
                    {
                        tilesets[tm.tileset].drawTile(g, tm, new Point(x, y));
                    }
                }
            }
            pictureBox1.Invalidate();
        }

        private void pictureBox2_MouseDown(object sender, MouseEventArgs e)
        {
            // For example, a click in the second row, third column gives 1 * 8 + 2 = 10.
            tile = e.Y / TileSet.TILE_HEIGHT * 8 + e.X / TileSet.TILE_WIDTH;
            pictureBox2.Invalidate();
        }

        private void pictureBox2_Paint(object sender, PaintEventArgs e)
        {
            // The outline position is recovered from tile: tile 10 gives column 10 % 8 = 2 and row
            // 10 / 8 = 1.
            e.Graphics.DrawRectangle(Pens.White, tile % 8 * TileSet.TILE_WIDTH, tile / 8 * TileSet.TILE_HEIGHT, 15, 15);
            e.Graphics.DrawRectangle(Pens.Black, tile % 8 * TileSet.TILE_WIDTH + 1, tile / 8 * TileSet.TILE_HEIGHT + 1, 13, 13);
        }

        private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            TileMap tm = map.tilemap;
            Point p = new Point(e.X / TileSet.TILE_WIDTH, e.Y / TileSet.TILE_HEIGHT);
            // Raw pixels are tested too, because integer division truncates toward zero: a small
            // negative X from a drag outside the left edge would still give cell 0.
            if (e.X < 0 || e.Y < 0 || p.X >= tm.width || p.Y >= tm.height)
            {
                return;
            }
            // Updated for both buttons, so a right click also resets the drag's last cell.
            last = p;
            if (e.Button == MouseButtons.Left)
            {
                TileSet ts = tilesets[tm.tileset];
                // Tileset row of the selected tile.
                int b = tile / 8;
                using (Graphics g = Graphics.FromImage(mapbuffer))
                {
                    // If the selected tile shares a tileset row with any of the four base tiles,
                    // it goes through putAndDrawRandomBaseTile instead of putAndDrawTile.
                    if (b == ts.tile1 / 8 || b == ts.tile2 / 8 || b == ts.tile3 / 8 || b == ts.tile4 / 8)
                    {
                        ts.putAndDrawRandomBaseTile(g, tm, p, tile);
                    }
                    else
                    {
                        ts.putAndDrawTile(g, tm, p, tile);
                    }
                }
                // Only the edited cell's rectangle is repainted.
                pictureBox1.Invalidate(new Rectangle(p.X * TileSet.TILE_WIDTH, p.Y * TileSet.TILE_HEIGHT, TileSet.TILE_WIDTH, TileSet.TILE_HEIGHT));
            }
            else if (e.Button == MouseButtons.Right)
            {
                // A waypoint already on this cell is removed whatever its path; otherwise one is
                // added on the spinner's path, converted from 1-based to 0-based.
                Waypoint w = map.waypoints.Find(v => v.x == p.X && v.y == p.Y);
                if (w != null)
                {
                    map.waypoints.Remove(w);
                }
                else
                {
                    map.waypoints.Add(new Waypoint { x = p.X, y = p.Y, path = (int)numericUpDown1.Value - 1 });
                }
                // Recomputed from scratch, so removing the last waypoint of the highest path
                // lowers the count. Waypoints on paths 0 and 2 give 3; no waypoints give 1.
                map.num_paths = 1;
                foreach (Waypoint v in map.waypoints)
                {
                    map.num_paths = Math.Max(map.num_paths, v.path + 1);
                }
                // Waypoints are drawn in Paint over the image, so the whole control is
                // invalidated.
                pictureBox1.Invalidate();
            }
        }

        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            // Dragging paints each cell once, not on every move within it.
            if (e.Button == MouseButtons.Left && new Point(e.X / TileSet.TILE_WIDTH, e.Y / TileSet.TILE_HEIGHT) != last)
            {
                // Reuses the press handler, which repeats the bounds check and paints the new
                // cell.
                pictureBox1_MouseDown(sender, e);
            }
        }

        private void pictureBox1_Paint(object sender, PaintEventArgs e)
        {
            // Per-path counters, so each waypoint is labelled with its order within its path in
            // list order.
            int[] n = new int[Map.MAX_PATHS];
            foreach (Waypoint w in map.waypoints)
            {
                if (w.path >= 0 && w.path < n.Length)
                {
                    e.Graphics.FillRectangle(colors[w.path], w.x * TileSet.TILE_WIDTH + 1, w.y * TileSet.TILE_HEIGHT + 1, 14, 14);
                    // Pre-increment makes the first waypoint of a path show 1.
                    e.Graphics.DrawString((++n[w.path]).ToString(), font, Brushes.White, w.x * TileSet.TILE_WIDTH, w.y * TileSet.TILE_HEIGHT + 2);
                }
            }
        }
    }
}
