/*
 * A named clan whose evolutions are saved only as positions in evolutions_idx; ToString shows its
 * name in lists.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WTD_Editor
{
    public class Clan
    {
        public string name, info;
        public int icon_idx;
        [XmlIgnore]
        public List<Evolution> evolutions = new List<Evolution>();
        public List<int> evolutions_idx = new List<int>();

        public override string ToString()
        {
            return name;
        }
    }
}
