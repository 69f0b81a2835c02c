/*
 * A tower's stats, attack, specials and upgrades. Upgrades link to other towers and are saved only
 * as upgrades_idx. pal defaults to 1, and reload and range use Map's five-step enums.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WTD_Editor
{
    public class Tower
    {
        public string name, desc;
        public int evo_min, price, min_damage, max_damage, speed, attack_type, sound, icon_idx, gfx_idx, pal = 1;
        public bool air, ground;
        public Map.A_RELOAD reload;
        public Map.A_RANGE range;
        public List<Effect> specials = new List<Effect>();
        [XmlIgnore]
        public List<Tower> upgrades = new List<Tower>();
        public List<int> upgrades_idx = new List<int>();

        public override string ToString()
        {
            return name;
        }
    }
}
