/*
 * An evolution's settings and towers; only towers_idx is saved, and Map's fillIndexes and
 * fillReferences convert between it and towers.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WTD_Editor
{
    public class Evolution
    {
        public string name, info;
        public int price, max_towers, min_round, icon_idx, build_icon_idx;
        [XmlIgnore]
        public List<Tower> towers = new List<Tower>();
        public List<int> towers_idx = new List<int>();

        public override string ToString()
        {
            return name;
        }
    }
}
