/*
 * Whole saved model of one map: settings, the lists of monsters, towers, rounds, clans, evolutions
 * and waypoints, and the tilemap. Links between entries are XmlIgnore fields. These are a round's
 * monster, a tower's upgrades, a clan's evolutions and an evolution's towers. XML keeps only their
 * parallel index lists. fillIndexes rewrites the index lists from the links, and fillReferences
 * rebuilds the links from the indexes. Both depend on the main lists keeping the same order in
 * between. The static arrays pair names and graphics by position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using WTD_Editor.Properties;

namespace WTD_Editor
{
    public class Map
    {
        /// <summary>
        /// Limits waypoint paths to 0..3 and sets EditMap's spinner maximum; Round keeps MAX_PATHS
        /// - 1 per-path entries.
        /// </summary>
        public const int MAX_PATHS = 4;

        public enum SR { VERY_SLOW, SLOW, NORMAL, FAST, VERY_FAST }
        public enum W_SPEED { VERY_SLOW, SLOW, NORMAL, FAST, VERY_FAST }
        public enum MA_SPEED { VERY_SLOW, SLOW, NORMAL, FAST, VERY_FAST }
        public enum A_SPEED { VERY_SLOW, SLOW, NORMAL, FAST, VERY_FAST }
        public enum A_RANGE { VERY_SHORT, SHORT, MEDIUM, LONG, VERY_LONG }
        public enum A_RELOAD { VERY_SLOW, SLOW, NORMAL, FAST, VERY_FAST }
        public enum MPS_METHOD { ALL_TOGETHER, ONE_BY_ONE, RANDOM }
        /// <summary>
        /// Values start at 8, matching Monster.pal's default of 8 (NORMAL).
        /// </summary>
        public enum M_PAL { NORMAL = 8, BLUE = 9, GREEN = 10, DARK = 11 }
        public enum IMM { IMM_FREEZE, IMM_HYPERFREEZE, IMM_MASSIVEFREEZE, IMM_PREDATOR, IMM_BANISH, IMM_SLOW, IMM_POISON,
            IMM_FIRE_RSTNCE, IMM_WATER_RSTNCE, IMM_LIGHT_RSTNCE, IMM_WIND_RSTNCE }
        public enum SP { SP_FREEZE, SP_MAX_TOWERS_BONUS, SP_SLOW, SP_POISON, SP_CRITICAL, SP_ARMOR_MALUS, SP_FIRE_DAMAGE,
            SP_WATER_DAMAGE, SP_LIGHTNING_DAMAGE, SP_WIND_DAMAGE, SP_SPLASH, SP_MASSIVE_FREEZE, SP_HYPERFREEZE, SP_PREDATOR, SP_BANISH }
        /// <summary>
        /// Same order as ATTACKS_GFX, 46 entries each, so an ATTACKS value indexes its picture;
        /// adding an entry means adding it to both at the same place.
        /// </summary>
        public enum ATTACKS { ARROW, BLASTER_SHOT, BLUE_BEAM, BLUE_BLAST, BLUE_GRENADE, BLUE_PSY, BULLET, CANNON,
            FIRE_BLASTER_SHOT, FIRE_BREATH, FIRE_LIGHTNING, FIRE_SPORE, FIRE_VIRUS, FIREROCK, GREEN_BEAM, GREEN_BLAST,
            GREEN_PSY, GREENFLAME_CANNON, GRENADE, ICE_BLASTER_SHOT, ICE_BREATH, ICE_SPORE, ICE_VIRUS, ICEFLAME_CANNON,
            ICEROCK, LIGHTNING, MAGENTA_BLAST, MUDROCK, POISON_BLASTER_SHOT, POISON_BREATH, POISON_LIGHTNING, POISON_SPORE,
            POISON_VIRUS, POISONROCK, RED_BEAM, RED_BLAST, RED_PSY, REDFLAME_CANNON, ROCKET, STATIC_BLUE, STATIC_GREEN,
            STATIC_RED, TORNADO, YELLOW_BEAM, YELLOW_GRENADE, YELLOW_PSY }

        /// <summary>
        /// Parallel to MONSTERS_GFX: the name and picture at the same position belong together, 36
        /// of each.
        /// </summary>
        public static String[] MONSTERS_NAMES = { "Archer", "Axethrower", "Ballista", "Battleship", "Buffalo", "Catapult",
            "Cleric", "Daemon", "Death knight", "Dragon", "Dwarves", "Elven destroyer", "Elven tanker", "Footman", "Goblins",
            "Grunt", "Gryphon", "Helicopter", "Human tanker", "Human transport", "Juggernaut", "Knight", "Mage", "Necrolyte",
            "Ogre", "Orc transport", "Peasant", "Peon", "Seal", "Sheep", "Big sheep", "Skeleton", "Submarine",
            "Troll destroyer", "Turtle", "Zeppelin" };
        public static Bitmap[] MONSTERS_GFX = { Resources.m_archer, Resources.m_axethrower, Resources.m_ballista,
            Resources.m_battleship, Resources.m_buffalo, Resources.m_catapult, Resources.m_cleric, Resources.m_daemon,
            Resources.m_death_knight, Resources.m_dragon, Resources.m_dwarves, Resources.m_elven_destroyer,
            Resources.m_elven_tanker, Resources.m_footman, Resources.m_goblins, Resources.m_grunt, Resources.m_gryphon,
            Resources.m_helicopter, Resources.m_human_tanker, Resources.m_human_transport, Resources.m_juggernaut,
            Resources.m_knight, Resources.m_mage, Resources.m_necrolyte, Resources.m_ogre, Resources.m_orc_transport,
            Resources.m_peasant, Resources.m_peon, Resources.m_seal, Resources.m_sheep, Resources.m_sheep_big,
            Resources.m_skeleton, Resources.m_submarine, Resources.m_troll_destroyer, Resources.m_turtle, Resources.m_zeppelin };
        public static Bitmap[] ATTACKS_GFX = { Resources.s_arrow, Resources.s_blaster_shot, Resources.s_blue_beam,
            Resources.s_blue_blast, Resources.s_blue_grenade, Resources.s_blue_psy, Resources.s_bullet, Resources.s_cannon,
            Resources.s_fire_blaster_shot, Resources.s_fire_breath, Resources.s_fire_lightning, Resources.s_fire_spore,
            Resources.s_fire_virus, Resources.s_firerock, Resources.s_green_beam, Resources.s_green_blast,
            Resources.s_green_psy, Resources.s_greenflame_cannon, Resources.s_grenade, Resources.s_ice_blaster_shot,
            Resources.s_ice_breath, Resources.s_ice_spore, Resources.s_ice_virus, Resources.s_iceflame_cannon,
            Resources.s_icerock, Resources.s_lightning, Resources.s_magenta_blast, Resources.s_mudrock,
            Resources.s_poison_blaster_shot, Resources.s_poison_breath, Resources.s_poison_lightning,
            Resources.s_poison_spore, Resources.s_poison_virus, Resources.s_poisonrock, Resources.s_red_beam,
            Resources.s_red_blast, Resources.s_red_psy, Resources.s_redflame_cannon, Resources.s_rocket,
            Resources.s_static_blue, Resources.s_static_green, Resources.s_static_red, Resources.s_tornado,
            Resources.s_yellow_beam, Resources.s_yellow_grenade, Resources.s_yellow_psy };
        public static String[] SOUNDS_NAMES = { "AncestralGuardianMissileLaunch", "ArrowAttack", "BansheeMissileLaunch",
            "BoatAttack", "BristleBackMissileLaunch", "CannonMissileLaunch", "DestroyerMissile", "FarseerMissileLaunch",
            "FeralSpiritTarget", "FireBallMissileLaunch", "FlakCannon", "FragBombs", "GryphonRiderMissileLaunch",
            "GuardTowerMissileLaunch", "HeroDemonMissileLaunch", "ImpaleLaunch", "NecromancerMissileLaunch", "PhaseShift",
            "PhoenixAttack", "SearingArrowMissileLaunch", "SorceressCastAttack", "SorceressMissileLaunch",
            "StormBoltLaunch", "TrollBatriderMissile", "ZigguratMissileLaunch" };

        public string version, name, welcome, presentation, author, contact, map_version;
        public bool simple_presentation, timed_gold, w3_damage_style, use_fast_pathfinder;
        public int map_Width = 32, map_Height = 32, minimap_x_adjust, minimap_y_adjust, spawn_x, spawn_y, start_x, start_y;
        /// <summary>
        /// num_paths starts at 1; EditMap keeps it at the highest waypoint path plus one.
        /// </summary>
        public int gold_start, lifes, sell_pct, max_towers_start, init_delay, initial_bonus, minimap_colors, num_paths = 1;
        public List<Monster> monsters = new List<Monster>();
        public List<Tower> towers = new List<Tower>();
        public List<Round> rounds = new List<Round>();
        public List<Clan> clans = new List<Clan>();
        public List<Evolution> evolutions = new List<Evolution>();
        public List<Waypoint> waypoints = new List<Waypoint>();
        public TileMap tilemap;
        /// <summary>
        /// Bitmaps are not written to XML.
        /// </summary>
        [XmlIgnore]
        public Bitmap gfxmap, minimap;

        /// <summary>
        /// Each link becomes its position via IndexOf. For example, upgrades [towers[3], towers[0]]
        /// become upgrades_idx [3, 0]. A null round type, or an entry missing from its list,
        /// becomes -1.
        /// </summary>
        public void fillIndexes()
        {
            foreach (Round r in rounds)
            {
                r.type_idx = monsters.IndexOf(r.type);
            }
            foreach (Tower t in towers)
            {
                // ConvertAll builds a new list, so old indexes are replaced, not appended to.
                t.upgrades_idx = t.upgrades.ConvertAll(u => towers.IndexOf(u));
            }
            foreach (Clan c in clans)
            {
                c.evolutions_idx = c.evolutions.ConvertAll(e => evolutions.IndexOf(e));
            }
            foreach (Evolution evo in evolutions)
            {
                evo.towers_idx = evo.towers.ConvertAll(t => towers.IndexOf(t));
            }
        }

        /// <summary>
        /// Inverse of fillIndexes; run it after the lists themselves are filled, since it indexes
        /// into them.
        /// </summary>
        public void fillReferences()
        {
            foreach (Round r in rounds)
            {
                // Only round types accept -1, which gives null; the other index lists must hold
                // valid positions.
                r.type = r.type_idx >= 0 ? monsters[r.type_idx] : null;
            }
            foreach (Tower t in towers)
            {
                t.upgrades = t.upgrades_idx.ConvertAll(i => towers[i]);
            }
            foreach (Clan c in clans)
            {
                c.evolutions = c.evolutions_idx.ConvertAll(i => evolutions[i]);
            }
            foreach (Evolution evo in evolutions)
            {
                evo.towers = evo.towers_idx.ConvertAll(i => towers[i]);
            }
        }
    }
}
