/*
 * One round: its monster type is saved as type_idx, where -1 means none. Each per-path array holds
 * MAX_PATHS - 1 entries, three while MAX_PATHS is 4.
 */
using System.Xml.Serialization;

namespace WTD_Editor
{
    public class Round
    {
        public static int curr;

        public string comment;
        [XmlIgnore]
        public Monster type;
        public int type_idx, number, spawn_rate, nextround_delay, gold_bonus, mps_method;
        public int[] paths_number = new int[Map.MAX_PATHS - 1];
        public int[] paths_spawn_rate = new int[Map.MAX_PATHS - 1];

        public override string ToString()
        {
            return comment;
        }
    }
}
