/*
 * A monster type's stats and immunities; pal defaults to 8 (Map.M_PAL.NORMAL) and size to 1.
 */
using System.Collections.Generic;

namespace WTD_Editor
{
    public class Monster
    {
        public string name;
        public int type, pal = 8, size = 1, gold_bonus, life, armor, speed, anim_speed;
        public bool invisible, ghost;
        public List<Effect> immunes = new List<Effect>();

        public override string ToString()
        {
            return name;
        }
    }
}
