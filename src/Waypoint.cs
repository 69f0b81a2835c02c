/*
 * A waypoint: integer x and y position plus a path number.
 */
namespace WTD_Editor
{
    public class Waypoint
    {
        public int x, y, path;
    }
}
