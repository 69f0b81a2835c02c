/*
 * Edits one Map document through a single window and saves it in two forms: XML for later editing,
 * and a gzip-compressed binary build. The document covers map properties, rounds, monsters,
 * towers, clans, evolutions and a tile design. Each section has a refresh method that copies the
 * selected list item into the detail controls. Change handlers write edits back into that item,
 * which they find through small accessors keyed on the list box selection. The shared refresh flag
 * is cleared while a refresh fills controls, so filling them neither writes back nor re-enters a
 * refresh. Saving calls map.fillIndexes first, and loading calls fillReferences before the loaded
 * map replaces the current one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WTD_Editor.Properties;
using System.IO;
using System.Xml.Serialization;
using System.Drawing.Imaging;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.GZip;
using System.Text;

namespace WTD_Editor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shown in the window title, stamped into the map before each save, and written into the
        /// build's 9-byte version field. writeString always leaves the last byte of that field
        /// zero, so at most 8 bytes of this text fit.
        /// </summary>
        private String version = "0.5";
        /// <summary>
        /// The one document that every handler reads and writes. It is replaced only by a
        /// successful load, after which refreshAll rebinds every list box to the new map's lists.
        /// </summary>
        private Map map;
        /// <summary>
        /// While false, every guarded change handler skips writing to the model. Refresh methods
        /// clear it around the lines that fill controls. It starts false, so nothing is written
        /// back during construction until it is set at the end of the constructor.
        /// </summary>
        private bool refresh;

        public Form1()
        {
            InitializeComponent();
            Text = Text + " v" + version;
            map = new Map();
            // The map carries the editor version so that a saved file records which editor
            // produced it.
            map.version = version;
            
            // These MaxLength values double as field sizes: writeMap writes each string into
            // MaxLength + 1 bytes. Changing one here changes the layout of the build file; for
            // example, textBox53 at 32 gives a 33-byte author field.
            textBox53.MaxLength = 32;
            textBox54.MaxLength = 64;
            textBox55.MaxLength = 8;

            //properties
            textBox1.MaxLength = 23;
            textBox2.MaxLength = 95;
            textBox3.MaxLength = 255;
            // Combos are filled with enum names in Enum.GetNames order. Handlers later store
            // SelectedIndex, or Enum.Parse the shown text, so this order is what maps a choice
            // back to a number.
            String[] wpUpdateFreqList = Enum.GetNames(typeof(Map.MPS_METHOD));
            comboBox18.DataSource = wpUpdateFreqList;

            //round
            textBox15.MaxLength = 63;
            String[] sprList = Enum.GetNames(typeof(Map.SR));
            comboBox13.DataSource = sprList;

            //monster
            textBox28.MaxLength = 19;
            // Both bounds start at 1 so the effect selector shows entry 1. refreshMonster raises
            // Maximum to the number of immunities once any exist.
            numericUpDown1.Maximum = 1;
            numericUpDown1.Minimum = 1;
            String[] imList = Enum.GetNames(typeof(Map.IMM));
            comboBox10.DataSource = imList;
            String[] maList = Enum.GetNames(typeof(Map.MA_SPEED));
            comboBox3.DataSource = maList;
            String[] wList = Enum.GetNames(typeof(Map.W_SPEED));
            comboBox2.DataSource = wList;
            comboBox12.DataSource = Map.MONSTERS_NAMES;
            String[] mpList = Enum.GetNames(typeof(Map.M_PAL));
            comboBox14.DataSource = mpList;

            //tower
            textBox43.MaxLength = 19;
            textBox44.MaxLength = 79;
            // Same one-based selector for tower specials; refreshTower raises Maximum to the
            // number of specials.
            numericUpDown2.Maximum = 1;
            numericUpDown2.Minimum = 1;
            String[] atList = Enum.GetNames(typeof(Map.ATTACKS));
            comboBox4.DataSource = atList;
            comboBox5.DataSource = (Map.SOUNDS_NAMES);
            String[] asList = Enum.GetNames(typeof(Map.A_SPEED));
            comboBox6.DataSource = asList;
            String[] arList = Enum.GetNames(typeof(Map.A_RANGE));
            comboBox7.DataSource = arList;
            String[] arlList = Enum.GetNames(typeof(Map.A_RELOAD));
            comboBox8.DataSource = arlList;
            String[] spList = Enum.GetNames(typeof(Map.SP));
            comboBox11.DataSource = spList;
            // The combo shows 1 to 8, while towers store the zero-based index. evo_min 0 appears
            // as "1", and evo_min 7 appears as "8".
            List<int> evolist = new List<int>();
            for (int i = 0; i < 8; i++)
            {
                evolist.Add(i + 1);
            }
            comboBox9.DataSource = evolist;
            // a combo bound to map.monsters would otherwise move listBox3's selection
            comboBox1.BindingContext = new BindingContext();

            //clan
            textBox45.MaxLength = 19;
            textBox46.MaxLength = 127;

            //evolution
            textBox47.MaxLength = 19;
            textBox49.MaxLength = 127;
            // Same mapping for evolution min_round: the combo shows 1 to 256 and stores the index,
            // so min_round 9 appears as "10".
            List<int> roundlist = new List<int>();
            for (int i = 0; i < 256; i++)
            {
                roundlist.Add(i + 1);
            }
            comboBox16.DataSource = roundlist;
            
            //generate
            refreshAll();
            
            // From here on, guarded handlers write user edits into the selected items.
            refresh = true;
        }

        /// <summary>
        /// Rebinds the lists first so that the detail refreshes read valid SelectedIndex values. It
        /// then fills every section. refreshDesign ends by calling refreshProperties again, so the
        /// width, height, minimap adjust and spawn values it derives from the tilemap replace what
        /// the first pass showed.
        /// </summary>
        private void refreshAll()
        {
            refreshValues();
            refreshProperties();
            refreshMonster();
            refreshTower();
            refreshRound();
            refreshClan();
            refreshEvolution();
            refreshDesign();
           
        }

        /// <summary>
        /// Copies every map property into its control. The handlers of these boxes are not guarded
        /// by refresh, so each assignment runs its parse-and-clamp handler, which stores the same
        /// value again.
        /// </summary>
        private void refreshProperties()
        {
            textBox1.Text = map.name;
            textBox2.Text = map.welcome;
            textBox3.Text = map.presentation;
            checkBox1.Checked = map.simple_presentation;
            textBox5.Text = map.map_Width.ToString();
            textBox4.Text = map.map_Height.ToString();
            textBox6.Text = map.minimap_x_adjust.ToString();
            textBox7.Text = map.minimap_y_adjust.ToString();
            textBox8.Text = map.spawn_x.ToString();
            textBox9.Text = map.spawn_y.ToString();
            textBox10.Text = map.gold_start.ToString();
            textBox11.Text = map.lifes.ToString();
            textBox12.Text = map.sell_pct.ToString();
            textBox13.Text = map.max_towers_start.ToString();
            textBox14.Text = map.init_delay.ToString();
            checkBox3.Checked = map.timed_gold;
            textBox34.Text = map.initial_bonus.ToString();
            textBox33.Text = map.start_y.ToString();
            textBox17.Text = map.start_x.ToString();
            textBox53.Text = map.author;
            textBox54.Text = map.contact;
            textBox55.Text = map.map_version;
            checkBox9.Checked = map.w3_damage_style;
            checkBox12.Checked = map.use_fast_pathfinder;
            

            // Values 0 to 3 check one of the four radio buttons, matching the index
            // radioButton1_CheckedChanged stores. Any other value leaves the buttons as they were.
            switch (map.minimap_colors)
            { 
                case 0:
                    radioButton1.Checked = true;
                    break;
                case 1:
                    radioButton2.Checked = true;
                    break;
                case 2:
                    radioButton3.Checked = true;
                    break;
                case 3:
                    radioButton4.Checked = true;
                    break;
            }
        }

        private void refreshMonster()
        {
            // The monster panel is filled only while its tab is showing; on other tabs only
            // checkBuild runs. Switching tabs calls this again through
            // tabControl1_SelectedIndexChanged.
            if (tabControl1.SelectedTab == tabPage4)
            {
                textBox21.Text = map.monsters.Count.ToString();
                
                // The panel is hidden when nothing is selected or the list is empty, so the
                // monster() accessor is not reached with index -1 through panel controls.
                if (listBox3.SelectedIndex >= 0 && map.monsters.Count > 0)
                {
                    if (!groupBox5.Visible)
                    {
                        groupBox5.Show();
                    }
                    // The title uses the one-based position, so the first list entry reads
                    // "Monster 1".
                    groupBox5.Text = "Monster " + (listBox3.SelectedIndex + 1).ToString();
                    Monster monster = map.monsters[listBox3.SelectedIndex];
                    refresh = false;
                    textBox28.Text = monster.name;
                    checkBox2.Checked = monster.invisible;
                    checkBox10.Checked = monster.ghost;
                    // Any size other than 1 shows as checked. The checkBox11 handler writes back
                    // only 2 or 1.
                    checkBox11.Checked = monster.size != 1;
                    textBox26.Text = monster.gold_bonus.ToString();
                    textBox27.Text = monster.life.ToString();
                    textBox29.Text = monster.armor.ToString();
                    textBox25.Text = monster.immunes.Count.ToString();
                    // The combo index is the monster type itself. It also indexes MONSTERS_GFX a
                    // few lines below.
                    comboBox12.SelectedIndex = monster.type;
                    comboBox14.Text = Enum.GetName(typeof(Map.M_PAL),monster.pal);
                    comboBox3.Text = Enum.GetName(typeof(Map.MA_SPEED), monster.anim_speed);
                    comboBox2.Text = Enum.GetName(typeof(Map.W_SPEED), monster.speed);
                    refresh = true;
                    // The sprite is picked by monster type and shifted 32 pixels up, so its top 32
                    // pixel rows fall outside the picture box.
                    pictureBox1.Image = Map.MONSTERS_GFX[monster.type];
                    pictureBox1.Location = new Point(0, -32);
                    // Palettes 8 to 11 replace the sprite image's palette with the palette of a
                    // resource image. Any other pal value leaves the image's palette as it is.
                    switch (monster.pal)
                    {
                        case 8:
                            pictureBox1.Image.Palette = Resources.m_peon.Palette;
                            break;
                        case 9:
                            pictureBox1.Image.Palette = Resources.m_blue.Palette;
                            break;
                        case 11:
                            pictureBox1.Image.Palette = Resources.m_dark.Palette;
                            break;
                        case 10:
                            pictureBox1.Image.Palette = Resources.m_green.Palette;
                            break;
                    }
                    if (monster.immunes.Count > 0)
                    {
                        // Cleared again because changing numericUpDown1's Maximum or Value raises
                        // ValueChanged. That guarded handler would otherwise call refreshMonster
                        // from inside itself, and the combo and boxes below would write into the
                        // effect while being filled.
                        refresh = false;
                        // The enabled set is reset first: the selector and type combo are enabled,
                        // every parameter label and box is disabled, and the switch below enables
                        // only what the effect type uses.
                        comboBox10.Enabled = true;
                        label35.Text = "Imm param1 :";
                        label36.Text = "Imm param2 :";
                        label37.Text = "Imm param3 :";
                        label60.Enabled = true;
                        label35.Enabled = false;
                        label36.Enabled = false;
                        label37.Enabled = false;
                        textBox30.Enabled = false;
                        textBox31.Enabled = false;
                        textBox32.Enabled = false;
                        numericUpDown1.Enabled = true;
                        numericUpDown1.Maximum = monster.immunes.Count;
                        // Keeps the selector inside 1..Count before it indexes the list. The Value
                        // - 1 lookups below would throw on 0 or on a value past the end.
                        if (numericUpDown1.Value < 1 || numericUpDown1.Value > monster.immunes.Count)
                        {
                            numericUpDown1.Value = 1;
                        }
                        // The effect at position Value - 1 fills the type combo, by enum name, and
                        // the three parameter boxes.
                        comboBox10.Text = Enum.GetName(typeof(Map.IMM), monster.immunes[((int)numericUpDown1.Value) - 1].type);
                        textBox30.Text = monster.immunes[((int)numericUpDown1.Value) - 1].param1.ToString();
                        textBox31.Text = monster.immunes[((int)numericUpDown1.Value) - 1].param2.ToString();
                        textBox32.Text = monster.immunes[((int)numericUpDown1.Value) - 1].param3.ToString();
                        refresh = true;
                        // The first five types take no parameter, so all boxes stay disabled. Slow
                        // enables three boxes, poison two, and each of the four resistance types
                        // one.
                        switch (monster.immunes[((int)numericUpDown1.Value) - 1].type)
                        {
                            case (int)Map.IMM.IMM_FREEZE:
                            case (int)Map.IMM.IMM_HYPERFREEZE:
                            case (int)Map.IMM.IMM_MASSIVEFREEZE:
                            case (int)Map.IMM.IMM_PREDATOR:
                            case (int)Map.IMM.IMM_BANISH:
                                break;
                            case (int)Map.IMM.IMM_SLOW:
                                label35.Text = "Effect time malus (ms) :";
                                label36.Text = "Move delay malus (vbl) :";
                                label37.Text = "Effect delay bonus (vbl) :";
                                label35.Enabled = true;
                                label36.Enabled = true;
                                label37.Enabled = true;
                                textBox30.Enabled = true;
                                textBox31.Enabled = true;
                                textBox32.Enabled = true;
                                break;
                            case (int)Map.IMM.IMM_POISON:
                                label35.Text = "Effect time malus (ms) :";
                                label36.Text = "Poison resistance :";
                                label35.Enabled = true;
                                label36.Enabled = true;
                                textBox30.Enabled = true;
                                textBox31.Enabled = true;
                                break;
                            case (int)Map.IMM.IMM_FIRE_RSTNCE:
                                label35.Text = "Fire resistance :";
                                label35.Enabled = true;
                                textBox30.Enabled = true;
                                break;
                            case (int)Map.IMM.IMM_WATER_RSTNCE:
                                label35.Text = "Water resistance :";
                                label35.Enabled = true;
                                textBox30.Enabled = true;
                                break;
                            case (int)Map.IMM.IMM_LIGHT_RSTNCE:
                                label35.Text = "Lightning resistance :";
                                label35.Enabled = true;
                                textBox30.Enabled = true;
                                break;
                            case (int)Map.IMM.IMM_WIND_RSTNCE:
                                label35.Text = "Wind resistance :";
                                label35.Enabled = true;
                                textBox30.Enabled = true;
                                break;
                        }
                    }
                    else
                    {
                        // With no immunities, every effect control is disabled, so none of the
                        // immune() handlers can be driven from the panel.
                        label60.Enabled = false;
                        label35.Enabled = false;
                        label36.Enabled = false;
                        label37.Enabled = false;
                        comboBox10.Enabled = false;
                        textBox30.Enabled = false;
                        textBox31.Enabled = false;
                        textBox32.Enabled = false;
                        numericUpDown1.Enabled = false;
                    }
                    
                }
                else
                {
                    groupBox5.Hide();
                }
            }

            checkBuild();
        }

        private void refreshTower()
        {
            // Same pattern as refreshMonster: work happens only on the tower tab, and the panel
            // hides when nothing is selected.
            if (tabControl1.SelectedTab == tabPage5)
            {
                textBox22.Text = map.towers.Count.ToString();
                
                if (listBox4.SelectedIndex >= 0 && map.towers.Count > 0)
                {
                    if (!groupBox7.Visible)
                    {
                        groupBox7.Show();
                    }
                    groupBox7.Text = "Tower " + (listBox4.SelectedIndex + 1).ToString();
                    Tower t = map.towers[listBox4.SelectedIndex];
                    textBox43.Text = t.name;
                    refresh = false;
                    // Index into the 1..8 list set up in the constructor; evo_min 2 shows "3".
                    comboBox9.SelectedIndex = t.evo_min;
                    textBox44.Text = t.desc;
                    checkBox4.Checked = t.air;
                    checkBox5.Checked = t.ground;
                    textBox42.Text = t.price.ToString();
                    textBox41.Text = t.min_damage.ToString();
                    textBox40.Text = t.max_damage.ToString();
                    // reload and range hold enum values. ToString gives the member name, which
                    // matches an entry of the combo filled from Enum.GetNames.
                    comboBox8.Text = t.reload.ToString();
                    comboBox7.Text = t.range.ToString();
                    comboBox6.Text = Enum.GetName(typeof(Map.A_SPEED), t.speed);
                    comboBox4.SelectedIndex = t.attack_type;
                    comboBox5.SelectedIndex = t.sound;
                    textBox39.Text = t.specials.Count.ToString();
                    refresh = true;
                    // The icon sheet is a vertical strip of 16-pixel icons. Shifting by -16 ×
                    // icon_idx brings one into view; icon_idx 3 gives y = -48, the fourth icon.
                    pictureBox3.Image = Resources.icons;
                    pictureBox3.Location = new Point(0, -16*t.icon_idx);
                    // pal 1 to 3 picks one of three tower sheets. Any other value leaves
                    // pictureBox2 showing whatever image it had before.
                    switch (t.pal)
                    {
                        case 1:
                            pictureBox2.Image = Resources.t_all_normal;
                            break;
                        case 2:
                            pictureBox2.Image = Resources.t_all_frozen;
                            break;
                        case 3:
                            pictureBox2.Image = Resources.t_all_poison;
                            break;
                    }
                    // Tower frames are 32 pixels tall, so gfx_idx 2 shifts the sheet up 64 pixels.
                    pictureBox2.Location = new Point(0, -32 * t.gfx_idx);
                    // The attack picture uses the same index as comboBox4, so changing the attack
                    // type changes this image on the next refresh.
                    pictureBox4.Image = Map.ATTACKS_GFX[t.attack_type];
                    if (t.specials.Count > 0)
                    {
                        // Cleared for the same reason as in refreshMonster: changing
                        // numericUpDown2's range or value would otherwise re-enter refreshTower
                        // and write into the special.
                        refresh = false;
                        comboBox11.Enabled = true;
                        label44.Text = "Sp param1 :";
                        label42.Text = "Sp param2 :";
                        label41.Text = "Sp param3 :";
                        label61.Enabled = true;
                        label44.Enabled = false;
                        label42.Enabled = false;
                        label41.Enabled = false;
                        textBox38.Enabled = false;
                        textBox37.Enabled = false;
                        textBox36.Enabled = false;
                        numericUpDown2.Enabled = true;
                        numericUpDown2.Maximum = t.specials.Count;
                        if (numericUpDown2.Value < 1 || numericUpDown2.Value > t.specials.Count)
                        {
                            numericUpDown2.Value = 1;
                        }
                        comboBox11.Text = Enum.GetName(typeof(Map.SP), t.specials[((int)numericUpDown2.Value) - 1].type);
                        textBox38.Text = t.specials[((int)numericUpDown2.Value) - 1].param1.ToString();
                        textBox37.Text = t.specials[((int)numericUpDown2.Value) - 1].param2.ToString();
                        textBox36.Text = t.specials[((int)numericUpDown2.Value) - 1].param3.ToString();
                        refresh = true;
                        // Types 1, 4, 5, 10 and 11 enable one parameter box, 6 to 9 enable two,
                        // and 2 and 3 enable all three. Any other type leaves all three disabled.
                        switch (t.specials[((int)numericUpDown2.Value) - 1].type)
                        {
                            case 1:
                                label44.Text = "Max towers bonus :";
                                label44.Enabled = true;
                                textBox38.Enabled = true;
                                break;
                            case 2:
                                label44.Text = "Effect time (ms) :";
                                label42.Text = "Move delay (vbl) :";
                                label41.Text = "Effect delay (vbl) :";
                                label44.Enabled = true;
                                label42.Enabled = true;
                                label41.Enabled = true;
                                textBox38.Enabled = true;
                                textBox37.Enabled = true;
                                textBox36.Enabled = true;
                                break;
                            case 3:
                                label44.Text = "Effect time (ms) :";
                                label42.Text = "Min. damage :";
                                label41.Text = "Max. damage :";
                                label44.Enabled = true;
                                label42.Enabled = true;
                                label41.Enabled = true;
                                textBox38.Enabled = true;
                                textBox37.Enabled = true;
                                textBox36.Enabled = true;
                                break;
                            case 4:
                                label44.Text = "% chance of dbl damage :";
                                label44.Enabled = true;
                                textBox38.Enabled = true;
                                break;
                            case 5:
                                label44.Text = "Armor malus :";
                                label44.Enabled = true;
                                textBox38.Enabled = true;
                                break;
                            case 6:
                                label44.Text = "Min. damage :";
                                label42.Text = "Max. damage :";
                                label44.Enabled = true;
                                label42.Enabled = true;
                                textBox38.Enabled = true;
                                textBox37.Enabled = true;
                                break;
                            case 7:
                                label44.Text = "Min. damage :";
                                label42.Text = "Max. damage :";
                                label44.Enabled = true;
                                label42.Enabled = true;
                                textBox38.Enabled = true;
                                textBox37.Enabled = true;
                                break;
                            case 8:
                                label44.Text = "Min. damage :";
                                label42.Text = "Max. damage :";
                                label44.Enabled = true;
                                label42.Enabled = true;
                                textBox38.Enabled = true;
                                textBox37.Enabled = true;
                                break;
                            case 9:
                                label44.Text = "Min. damage :";
                                label42.Text = "Max. damage :";
                                label44.Enabled = true;
                                label42.Enabled = true;
                                textBox38.Enabled = true;
                                textBox37.Enabled = true;
                                break;
                            case 10:
                                label44.Text = "Radius :";
                                label44.Enabled = true;
                                textBox38.Enabled = true;
                                break;
                            case 11:
                                label44.Text = "Radius :";
                                label44.Enabled = true;
                                textBox38.Enabled = true;
                                break;
                        }
                    }
                    else
                    {
                        label61.Enabled = false;
                        label44.Enabled = false;
                        label42.Enabled = false;
                        label41.Enabled = false;
                        comboBox11.Enabled = false;
                        textBox38.Enabled = false;
                        textBox37.Enabled = false;
                        textBox36.Enabled = false;
                        numericUpDown2.Enabled = false;
                    }
                }
                else
                {
                    groupBox7.Hide();
                }
            }
            checkBuild();
        }

        private void refreshRound()
        {
            // Unlike the monster and tower refreshes, this runs on any tab.
            textBox20.Text = map.rounds.Count.ToString();
            
            if (listBox2.SelectedIndex >= 0 && map.rounds.Count > 0)
            {
                if (!groupBox4.Visible)
                {
                    groupBox4.Show();
                }
                groupBox4.Text = "Round " + (listBox2.SelectedIndex + 1).ToString();
                Round r = map.rounds[listBox2.SelectedIndex];
                refresh = false;
                textBox15.Text = r.comment;
                textBox18.Text = r.nextround_delay.ToString();
                textBox19.Text = r.gold_bonus.ToString();
                // Setting the source to null and then to the monster list makes the combo re-read
                // the list, so added or removed monsters appear. refresh is false here, so the
                // selection change this causes does not overwrite r.type.
                comboBox1.DataSource = null;
                comboBox1.DataSource = map.monsters;
                // IndexOf returns -1 when the round's monster is null, for example after button8
                // removed it, so the combo shows no selection.
                comboBox1.SelectedIndex = map.monsters.IndexOf(r.type);
                textBox56.Text = map.num_paths.ToString();
                // numericUpDown3 picks a path. A value outside 1..num_paths resets to 1, which is
                // also the result when num_paths is 0.
                if (numericUpDown3.Value > map.num_paths || numericUpDown3.Value < 1) numericUpDown3.Value = 1;
                // Path 1 uses the round's own number and spawn_rate. Path n uses slot n - 2 of the
                // paths arrays, so path 3 reads paths_number[1].
                if (numericUpDown3.Value == 1)
                {
                    textBox16.Text = r.number.ToString();
                    comboBox13.Text = Enum.GetName(typeof(Map.SR),r.spawn_rate);
                }
                else
                {
                    textBox16.Text = r.paths_number[((int)numericUpDown3.Value) - 2].ToString();
                    comboBox13.Text = Enum.GetName(typeof(Map.SR), r.paths_spawn_rate[((int)numericUpDown3.Value) - 2]);
                }
                comboBox18.Text = Enum.GetName(typeof(Map.MPS_METHOD), r.mps_method);
                refresh = true;
            }
            else
            {
                groupBox4.Hide();
            }

            // checkBuild, called right after, sets button9 again with its own test that also needs
            // more than one waypoint and a tilemap, so that test decides.
            if (map.waypoints.Count > 0 && map.rounds.Count > 0 && map.clans.Count > 0)
            {
                button9.Enabled = true;
            }
            else
            {
                button9.Enabled = false;
            }
            checkBuild();
        }

        private void refreshClan()
        {
            // Clan counts and details are refreshed on any tab.
            textBox23.Text = map.clans.Count.ToString();
            
            if (listBox6.SelectedIndex >= 0 && map.clans.Count > 0)
            {
                if (!groupBox10.Visible)
                {
                    groupBox10.Show();
                }
                groupBox10.Text = "Clan " + (listBox6.SelectedIndex + 1).ToString();
                Clan c = map.clans[listBox6.SelectedIndex];
                refresh = false;
                textBox45.Text = c.name;
                textBox46.Text = c.info;
                pictureBox6.Image = Resources.icons;
                pictureBox6.Location = new Point(0, -16*c.icon_idx);
                textBox35.Text = c.evolutions.Count.ToString();
                refresh = true;
                // Rebinding through null makes listBox7 re-read the clan's evolution list after an
                // add or remove.
                listBox7.DataSource = null;
                listBox7.DataSource = c.evolutions;
                // Offers only the evolutions not yet in this clan. If the map has A, B and C and
                // the clan holds B, the combo lists A and C. Each Remove drops one matching entry
                // from the copy.
                List<Evolution> tmp = new List<Evolution>(map.evolutions);
                foreach (Evolution e2 in c.evolutions)
                {
                    tmp.Remove(e2);
                }
                if (tmp.Count > 0)
                {
                    if (!comboBox17.Enabled)
                    {
                        comboBox17.Enabled = true;
                    }
                    comboBox17.DataSource = tmp;
                }
                else
                {
                    // With nothing left to add, the combo is cleared and disabled, so button18
                    // sees a null SelectedItem and does nothing.
                    comboBox17.SelectedIndex = -1;
                    comboBox17.Enabled = false;
                }
            }
            else
            {
                groupBox10.Hide();
            }
            checkBuild();
        }

        private void refreshEvolution()
        {
            textBox24.Text = map.evolutions.Count.ToString();
            
            if (listBox5.SelectedIndex >= 0 && map.evolutions.Count > 0)
            {
                if (!groupBox12.Visible)
                {
                    groupBox12.Show();
                }
                groupBox12.Text = "Evolution " + (listBox5.SelectedIndex + 1).ToString();
                Evolution evo = map.evolutions[listBox5.SelectedIndex];
                refresh = false;
                textBox47.Text = evo.name;
                textBox49.Text = evo.info;
                textBox50.Text = evo.price.ToString();
                textBox51.Text = evo.max_towers.ToString();
                // Index into the 1..256 list; min_round 0 shows round "1".
                comboBox16.SelectedIndex = evo.min_round;
                pictureBox7.Image = Resources.icons;
                pictureBox7.Location = new Point(0, -16*evo.icon_idx);
                pictureBox8.Image = Resources.icons;
                // Same 16-pixel icon strip as the main icon, selected by build_icon_idx.
                pictureBox8.Location = new Point(0, -16 * evo.build_icon_idx);
                textBox48.Text = evo.towers.Count.ToString();
                refresh = true;
                listBox8.DataSource = null;
                listBox8.DataSource = evo.towers;
                // Same candidate filtering as refreshClan: only towers not already in this
                // evolution are offered to button23.
                List<Tower> tmp = new List<Tower>(map.towers);
                foreach (Tower t2 in evo.towers)
                {
                    tmp.Remove(t2);
                }
                if (tmp.Count > 0)
                {
                    if (!comboBox15.Enabled)
                    {
                        comboBox15.Enabled = true;
                    }
                    comboBox15.DataSource = tmp;
                }
                else
                {
                    comboBox15.SelectedIndex = -1;
                    comboBox15.Enabled = false;
                }
            }
            else
            {
                groupBox12.Hide();
            }
            checkBuild();
        }

        private void refreshDesign()
        {
            if (map.tilemap != null)
            {
                // EditMap renders the current map into mapbuffer. The full image is shown in
                // pictureBox10 and kept as map.gfxmap, which writeMap quantizes into the build.
                EditMap em = new EditMap(map);
                if (pictureBox10.Image != null) pictureBox10.Image.Dispose();
                pictureBox10.Image = em.mapbuffer;
                map.gfxmap = em.mapbuffer;
                button33.Enabled = true;
                textBox52.Text = map.tilemap.width + "x" + map.tilemap.height;
                // The minimap is a 58×62 thumbnail: the map image is scaled to fit inside it with
                // its aspect kept, centred on black.
                Bitmap b = new Bitmap(58, 62);
                int width = 58;
                int height = 62;
                // Wide map: 256×128 gives ratio 2 and height = round(58 / 2) = 29. Width stays 58,
                // so x = 0 and y = (62 - 29) / 2 = 16.
                if (em.mapbuffer.Width > em.mapbuffer.Height)
                {
                    float ratio = (float)em.mapbuffer.Width / (float)em.mapbuffer.Height;
                    height = (int)Math.Round((58 / ratio), 0);
                }
                else
                {
                    // Tall map: 128×256 gives ratio 2 and width = round(62 / 2) = 31. Height stays
                    // 62, so x = (58 - 31) / 2 = 13 and y = 0.
                    float ratio = (float)em.mapbuffer.Height / (float)em.mapbuffer.Width;
                    width = (int)Math.Round((62 / ratio), 0);
                }
                Graphics g = Graphics.FromImage(b);
                g.FillRectangle(Brushes.Black, new Rectangle(0,0,58,62));
                int x = (58 - width) / 2;
                int y = (62 - height) / 2;
                // The target size is 58 - 2x by 62 - 2y, so the picture stays centred. The integer
                // halving can make it one pixel larger than computed: the wide example draws 30
                // rows, not 29.
                g.DrawImage(em.mapbuffer, new Rectangle(x, y, 58 - (2*x), 62 - (2*y)), new Rectangle(0, 0, em.mapbuffer.Width, em.mapbuffer.Height), GraphicsUnit.Pixel);
                g.Dispose();
                // The thumbnail is quantized into the bitmap that becomes map.minimap. writeImage
                // later locks it as an 8-bit indexed image.
                OctreeQuantizer quantizer = new OctreeQuantizer(255, 8);
                Bitmap minimap = quantizer.Quantize(b);
                b.Dispose();
                if (pictureBox9.Image != null) pictureBox9.Image.Dispose();
                pictureBox9.Image = minimap;
                map.minimap = minimap;
                em.Dispose();
                // A square map gives ratio 1, width 62 and x = -2. Drawing uses -2, so the
                // 62-pixel picture is centred with a pixel cut on each side, but the stored adjust
                // is clamped to 0.
                if (x < 0) x = 0;
                if (y < 0) y = 0;
                map.minimap_x_adjust = x;
                map.minimap_y_adjust = y;
                // Size comes from the tilemap, and spawn from the first waypoint, replacing values
                // typed on the properties tab. refreshProperties below shows the new values.
                map.map_Width = map.tilemap.width;
                map.map_Height = map.tilemap.height;
                if (map.waypoints.Count > 0)
                {
                    map.spawn_x = map.waypoints[0].x;
                    map.spawn_y = map.waypoints[0].y;
                }
            }
            else
            {
                // Without a tilemap, the size text and both previews are cleared and the button
                // that clears the design is disabled.
                textBox52.Text = "";
                if (pictureBox10.Image != null)
                {
                    pictureBox10.Image = null;
                }
                if(pictureBox9.Image != null)
                {
                    pictureBox9.Image = null;
                }
                button33.Enabled = false;
            }
            refreshProperties();
            checkBuild();
        }

        /// <summary>
        /// Rebinds every section list. Assigning null first makes the next assignment a real
        /// change, so each list box re-reads its List, which raises no change events of its own.
        /// Rebinding can move SelectedIndex and so raise the lists' SelectedIndexChanged refreshes.
        /// </summary>
        private void refreshValues()
        {
            Round.curr = 1;
            listBox2.DataSource = null;
            listBox2.DataSource = map.rounds;
            textBox20.Text = map.rounds.Count.ToString();
            listBox3.DataSource = null;
            listBox3.DataSource = map.monsters;
            textBox21.Text = map.monsters.Count.ToString();
            listBox4.DataSource = null;
            listBox4.DataSource = map.towers;
            textBox22.Text = map.towers.Count.ToString();
            listBox6.DataSource = null;
            listBox6.DataSource = map.clans;
            textBox23.Text = map.clans.Count.ToString();
            listBox5.DataSource = null;
            listBox5.DataSource = map.evolutions;
            textBox24.Text = map.evolutions.Count.ToString();
            checkBuild();
        }

        /// <summary>
        /// Build needs more than one waypoint, at least one round, at least one clan, and a
        /// tilemap. writeMap reads map.tilemap and the minimap that refreshDesign makes only when a
        /// tilemap exists.
        /// </summary>
        private void checkBuild()
        {
            if (map.waypoints.Count > 1 && map.rounds.Count > 0 && map.clans.Count > 0 && map.tilemap != null)
            {
                button9.Enabled = true;
            }
            else
            {
                button9.Enabled = false;
            }
            // The design editor opened by button4 works on an existing tilemap, so it is enabled
            // only when one is present.
            if (map.tilemap == null)
            {
                button4.Enabled = false;
            }
            else
            {
                button4.Enabled = true;
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {

        }

        private void button27_Click(object sender, EventArgs e)
        {
            // Opens the upgrades dialog modally for the selected tower. button13 later strips a
            // removed tower out of every tower's upgrades list.
            Tower t = map.towers[listBox4.SelectedIndex];
            Upgrades u = new Upgrades(map, t);
            u.ShowDialog(this); 
        }

        private void button22_Click(object sender, EventArgs e)
        {
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Property toggles like this one are not guarded by refresh. Filling the control
            // during refreshProperties just stores the same value again.
            map.simple_presentation = checkBox1.Checked;
        }

        private void checkBox3_CheckedChanged(object sender, EventArgs e)
        {
            map.timed_gold = checkBox3.Checked;
        }
        
        private void textBox5_TextChanged(object sender, EventArgs e)
        {
            // Accepts 0 to 128. Larger numbers become 128, negatives keep the old width, and empty
            // or non-numeric text throws and is replaced by the old value. Typing "200" stores 128
            // and rewrites the box to "128".
            try
            {
                int tmp = Convert.ToInt32(textBox5.Text);
                if (tmp >= 0 && tmp <= 128)
                {
                    map.map_Width = tmp;
                }
                else if (tmp > 128)
                {
                    map.map_Width = 128;
                }
                // Writing the accepted value back normalizes the box, for example "064" becomes
                // "64". That raises TextChanged once more with text that parses to the same value.
                textBox5.Text = map.map_Width.ToString();
            }
            catch (Exception)
            {
                textBox5.Text = map.map_Width.ToString();
            }
        }

        private void textBox4_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Same rules as the width box: 0 to 128, larger clamps to 128, and negatives or
                // bad text keep the old height.
                int tmp = Convert.ToInt32(textBox4.Text);
                if (tmp >= 0 && tmp <= 128)
                {
                    map.map_Height = tmp;
                }
                else if (tmp > 128)
                {
                    map.map_Height = 128;
                }
                textBox4.Text = map.map_Height.ToString();
            }
            catch (Exception)
            {
                textBox4.Text = map.map_Height.ToString();
            }
        }

        private void textBox6_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // No range check: any int, including a negative, is stored. refreshDesign
                // overwrites both adjust values whenever a tilemap exists.
                int tmp = Convert.ToInt32(textBox6.Text);
                map.minimap_x_adjust = tmp;
                textBox6.Text = map.minimap_x_adjust.ToString();
            }
            catch (Exception)
            {
                textBox6.Text = map.minimap_x_adjust.ToString();
            }
        }

        private void textBox7_TextChanged(object sender, EventArgs e)
        {
            try
            {
                int tmp = Convert.ToInt32(textBox7.Text);
                map.minimap_y_adjust = tmp;
                textBox7.Text = map.minimap_y_adjust.ToString();
            }
            catch (Exception)
            {
                textBox7.Text = map.minimap_y_adjust.ToString();
            }
        }

        private void textBox8_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Spawn coordinates use the same 0..128 clamp as the map size; refreshDesign
                // replaces them with the first waypoint when there is one.
                int tmp = Convert.ToInt32(textBox8.Text);
                if (tmp >= 0 && tmp <= 128)
                {
                    map.spawn_x = tmp;
                }
                else if (tmp > 128)
                {
                    map.spawn_x = 128;
                }
                textBox8.Text = map.spawn_x.ToString();
            }
            catch (Exception)
            {
                textBox8.Text = map.spawn_x.ToString();
            }
        }

        private void textBox9_TextChanged(object sender, EventArgs e)
        {
            try
            {
                int tmp = Convert.ToInt32(textBox9.Text);
                if (tmp >= 0 && tmp <= 128)
                {
                    map.spawn_y = tmp;
                }
                else if (tmp > 128)
                {
                    map.spawn_y = 128;
                }
                textBox9.Text = map.spawn_y.ToString();
            }
            catch (Exception)
            {
                textBox9.Text = map.spawn_y.ToString();
            }
        }

        private void textBox34_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // The short cast wraps large input. 40000 becomes -25536 and is rejected, keeping
                // the old value, while 70000 becomes 4464 and is accepted.
                int tmp = (short)Convert.ToInt32(textBox34.Text);
                if (tmp >= 0)
                {
                    map.initial_bonus = tmp;
                }
                textBox34.Text = map.initial_bonus.ToString();
            }
            catch (Exception)
            {
                textBox34.Text = map.initial_bonus.ToString();
            }
        }

        private void textBox10_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Same short-cast rule as initial_bonus: only values that land at 0 or above after
                // the cast are stored.
                int tmp = (short)Convert.ToInt32(textBox10.Text);
                if (tmp >= 0)
                {
                    map.gold_start = tmp;
                }
                textBox10.Text = map.gold_start.ToString();
            }
            catch (Exception)
            {
                textBox10.Text = map.gold_start.ToString();
            }
        }

        private void textBox11_TextChanged(object sender, EventArgs e)
        {
            try
            {
                int tmp = (short)Convert.ToInt32(textBox11.Text);
                if (tmp >= 0)
                {
                    map.lifes = tmp;
                }
                textBox11.Text = map.lifes.ToString();
            }
            catch (Exception)
            {
                textBox11.Text = map.lifes.ToString();
            }
        }

        private void textBox12_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Sell percentage is held to 0..100; "150" stores 100.
                int tmp = Convert.ToInt32(textBox12.Text);
                if (tmp >= 0 && tmp <= 100)
                {
                    map.sell_pct = tmp;
                }
                else if (tmp > 100)
                {
                    map.sell_pct = 100;
                }
                textBox12.Text = map.sell_pct.ToString();
            }
            catch (Exception)
            {
                textBox12.Text = map.sell_pct.ToString();
            }
        }

        private void textBox13_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Starting tower limit is held to 0..40; "55" stores 40.
                int tmp = Convert.ToInt32(textBox13.Text);
                if (tmp >= 0 && tmp <= 40)
                {
                    map.max_towers_start = tmp;
                }
                else if (tmp > 40)
                {
                    map.max_towers_start = 40;
                }
                textBox13.Text = map.max_towers_start.ToString();
            }
            catch (Exception)
            {
                textBox13.Text = map.max_towers_start.ToString();
            }
        }

        private void textBox14_TextChanged(object sender, EventArgs e)
        {
            try
            {
                int tmp = (short)Convert.ToInt32(textBox14.Text);
                if (tmp >= 0)
                {
                    map.init_delay = tmp;
                }
                textBox14.Text = map.init_delay.ToString();
            }
            catch (Exception)
            {
                textBox14.Text = map.init_delay.ToString();
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Only shows the dialog; the actual writing happens in saveFileMap_FileOk when a file
            // is chosen.
            saveFileMap.ShowDialog();
        }

        private void button9_Click(object sender, EventArgs e)
        {
            // Enabled only by checkBuild's test; the build is written in saveFileBuild_FileOk.
            saveFileBuild.ShowDialog();
        }

        private void saveFileMap_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Stream fileStream;
            if ((fileStream = saveFileMap.OpenFile()) != null)
            {
                // fillIndexes runs before serializing. openFileMap_FileOk pairs with this by
                // calling fillReferences on the loaded map.
                map.fillIndexes();
                map.version = version;
                BinaryWriter sw = null;
                // The XML is produced in memory first. If XmlSerializer throws, nothing has been
                // written to the chosen file's stream.
                MemoryStream ms = new MemoryStream();
                try
                {
                    XmlSerializer serial = new XmlSerializer(map.GetType());
                    serial.Serialize(ms, map);
                    sw = new BinaryWriter(fileStream);
                    sw.Write(ms.ToArray());
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Error: "+ex.Message);
                }
                finally
                {
                    // Closing the writer closes fileStream too. Closing an already closed stream
                    // again does nothing, so the second close is only for the case where the
                    // writer was never created.
                    if (sw != null)
                    {
                        sw.Close();
                    }
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            // Not guarded: refreshProperties writes map.name back into this box, and the handler
            // stores the same text again.
            map.name = textBox1.Text;
        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            // The welcome text is held to three lines. Entering a fourth line reverts the box to
            // the stored welcome, dropping the whole change.
            if (textBox2.Lines.GetLength(0) <= 3)
            {
                map.welcome = textBox2.Text;
            }
            else
            {
                textBox2.Text = map.welcome;
            }
        }

        /// <summary>
        /// Shared parse-and-clamp for item fields. It returns the value for the caller to store:
        /// 0..max is accepted, above max becomes max, and negatives or unparsable text keep value.
        /// With value 5 and max 10, "-3" returns 5, "12" returns 10, and the box is rewritten to
        /// match.
        /// </summary>
        private int readNumber(TextBox textBox, int value, int max = int.MaxValue)
        {
            try
            {
                int tmp = Convert.ToInt32(textBox.Text);
                if (tmp >= 0 && tmp <= max)
                {
                    value = tmp;
                }
                else if (tmp > max)
                {
                    value = max;
                }
                textBox.Text = value.ToString();
            }
            catch (Exception)
            {
                textBox.Text = value.ToString();
            }
            return value;
        }

        /// <summary>
        /// Cycles through the 16-pixel icons in the icon sheet. A sheet 160 pixels tall holds 10
        /// icons, so index 9 wraps to 0.
        /// </summary>
        private int nextIcon(int icon_idx)
        {
            return (icon_idx + 1) % (Resources.icons.Height / 16);
        }

        private Round round()
        {
            // Valid only while a round is selected. Index -1 would throw, so callers rely on the
            // round panel being shown only when there is a selection.
            return map.rounds[listBox2.SelectedIndex];
        }

        private Monster monster()
        {
            return map.monsters[listBox3.SelectedIndex];
        }

        private Effect immune()
        {
            // The effect selector is one-based: value 1 picks immunes[0].
            return monster().immunes[((int)numericUpDown1.Value) - 1];
        }

        private Tower tower()
        {
            return map.towers[listBox4.SelectedIndex];
        }

        private Effect special()
        {
            // Same one-based mapping as immune(), through numericUpDown2 and the selected tower's
            // specials.
            return tower().specials[((int)numericUpDown2.Value) - 1];
        }

        private Clan clan()
        {
            return map.clans[listBox6.SelectedIndex];
        }

        private Evolution evolution()
        {
            return map.evolutions[listBox5.SelectedIndex];
        }

        private void addItem<T>(List<T> list, T item, ListBox listBox)
        {
            // After adding, the lists are rebound and the new last item is selected. That raises
            // the list's SelectedIndexChanged, which fills the panel for the new item.
            list.Add(item);
            refreshValues();
            listBox.SelectedIndex = list.Count - 1;
        }

        // a list bound to a control keeps its position: past its new end, rebinding it throws
        private void removeFrom<T>(List<T> list, T item)
        {
            list.Remove(item);
            ((CurrencyManager)BindingContext[list]).Refresh();
        }

        private void removeItem<T>(List<T> list, T item)
        {
            // removeFrom runs before refreshValues so the binding knows the list has shrunk before
            // it is rebound. The tab handler then refreshes every section, since the remaining
            // items may have shifted under the selection.
            removeFrom(list, item);
            refreshValues();
            tabControl1_SelectedIndexChanged(this, EventArgs.Empty);
        }

        private void addEffect(List<Effect> effects, NumericUpDown numericUpDown)
        {
            // Maximum is raised before Value because Value above Maximum throws. Setting Value to
            // Count selects the new effect, so with two effects the new one shows as 3.
            effects.Add(new Effect());
            numericUpDown.Maximum = effects.Count;
            numericUpDown.Value = effects.Count;
        }

        private void removeEffect(List<Effect> effects, NumericUpDown numericUpDown)
        {
            // Removes the effect the selector points at. The caller's refresh then pulls the
            // selector back inside the new range, or disables the effect controls when none
            // remain.
            if (effects.Count > 0)
            {
                effects.RemoveAt(((int)numericUpDown.Value) - 1);
            }
        }

        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Monster and tower refreshes work only on their own tabs, so changing tabs fills the
            // one that just became visible. The other three refresh regardless.
            refreshMonster();
            refreshTower();
            refreshRound();
            refreshClan();
            refreshEvolution();
        }

        //properties
        private void textBox3_TextChanged(object sender, EventArgs e)
        {
            // Not guarded: refreshProperties writes this box, and the handler stores the same text
            // again.
            map.presentation = textBox3.Text;
        }

        private void textBox53_TextChanged(object sender, EventArgs e)
        {
            map.author = textBox53.Text;
        }

        private void textBox54_TextChanged(object sender, EventArgs e)
        {
            map.contact = textBox54.Text;
        }

        private void textBox55_TextChanged(object sender, EventArgs e)
        {
            map.map_version = textBox55.Text;
        }

        private void textBox17_TextChanged(object sender, EventArgs e)
        {
            // Start position uses the shared readNumber with the 0..128 range that the other
            // coordinate boxes use.
            map.start_x = readNumber(textBox17, map.start_x, 128);
        }

        private void textBox33_TextChanged(object sender, EventArgs e)
        {
            map.start_y = readNumber(textBox33, map.start_y, 128);
        }

        private void checkBox9_CheckedChanged(object sender, EventArgs e)
        {
            map.w3_damage_style = checkBox9.Checked;
        }

        private void checkBox12_CheckedChanged(object sender, EventArgs e)
        {
            map.use_fast_pathfinder = checkBox12.Checked;
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            // Reads the choice from the four buttons rather than the sender, so the same code
            // gives the right index whichever button raised the event. FindIndex returns -1 when
            // none is checked, and then the stored value is left alone.
            RadioButton[] colors = { radioButton1, radioButton2, radioButton3, radioButton4 };
            int checkedIdx = Array.FindIndex(colors, r => r.Checked);
            if (checkedIdx >= 0)
            {
                map.minimap_colors = checkedIdx;
            }
        }

        //design
        private void button3_Click(object sender, EventArgs e)
        {
            // A new tilemap needs a size, so zero width or height stops here with a message.
            // Waypoints are cleared along with the old design, and the editor opens at once
            // through button4_Click.
            if (map.map_Width == 0 || map.map_Height == 0)
            {
                System.Windows.Forms.MessageBox.Show("Set the width and height of the map first.");
                return;
            }
            map.tilemap = new TileMap(map.map_Width, map.map_Height, 0);
            map.waypoints.Clear();
            button4_Click(sender, e);
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // The editor is shown modally and disposed when closed. refreshDesign then builds
            // fresh previews from the edited map with its own EditMap.
            using (EditMap em = new EditMap(map))
            {
                em.ShowDialog(this);
            }
            refreshDesign();
        }

        private void button33_Click(object sender, EventArgs e)
        {
            // Dropping the tilemap also clears the waypoints. refreshDesign then blanks the
            // previews and checkBuild disables build and edit.
            map.tilemap = null;
            map.waypoints.Clear();
            refreshDesign();
        }

        //round
        private void listBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting a round fills its panel; refreshRound runs on every tab.
            refreshRound();
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // New rounds are named by their position, so the third round added reads "Round 3".
            addItem(map.rounds, new Round { comment = "Round " + (map.rounds.Count + 1) }, listBox2);
        }

        private void button6_Click(object sender, EventArgs e)
        {
            if (listBox2.SelectedIndex >= 0)
            {
                removeItem(map.rounds, round());
            }
        }

        private void textBox15_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Invalidate repaints the list box so the edited item's text shows without
                // rebinding the whole list.
                round().comment = textBox15.Text;
                listBox2.Invalidate();
            }
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // SelectedItem is null when the combo has no selection, which stores a round with
                // no monster.
                round().type = (Monster)comboBox1.SelectedItem;
            }
        }

        private void textBox18_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                round().nextround_delay = readNumber(textBox18, round().nextround_delay);
            }
        }

        private void textBox19_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                round().gold_bonus = readNumber(textBox19, round().gold_bonus);
            }
        }

        private void numericUpDown3_ValueChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Changing the path number refills the count and spawn-rate boxes from that path's
                // slots.
                refreshRound();
            }
        }

        private void textBox16_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                Round r = round();
                int path = (int)numericUpDown3.Value;
                if (path == 1)
                {
                    // Path 1 edits the round's own count. Path n edits paths_number[n - 2], the
                    // same mapping refreshRound uses.
                    r.number = readNumber(textBox16, r.number);
                }
                else
                {
                    r.paths_number[path - 2] = readNumber(textBox16, r.paths_number[path - 2]);
                }
            }
        }

        private void comboBox13_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                int path = (int)numericUpDown3.Value;
                if (path == 1)
                {
                    // The spawn rate is stored as the combo index, which follows the SR names in
                    // Enum.GetNames order.
                    round().spawn_rate = comboBox13.SelectedIndex;
                }
                else
                {
                    round().paths_spawn_rate[path - 2] = comboBox13.SelectedIndex;
                }
            }
        }

        private void comboBox18_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                round().mps_method = comboBox18.SelectedIndex;
            }
        }

        //monster
        private void listBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting a monster fills its panel, which is done only while the monster tab is
            // showing.
            refreshMonster();
        }

        private void button7_Click(object sender, EventArgs e)
        {
            // New monsters are named by position, like rounds.
            addItem(map.monsters, new Monster { name = "Monster " + (map.monsters.Count + 1) }, listBox3);
        }

        private void button8_Click(object sender, EventArgs e)
        {
            if (listBox3.SelectedIndex >= 0)
            {
                Monster m = monster();
                // Rounds that point at this monster are set to null before it goes, so
                // refreshRound shows them with no monster selected.
                foreach (Round r in map.rounds)
                {
                    if (r.type == m)
                    {
                        r.type = null;
                    }
                }
                removeItem(map.monsters, m);
            }
        }

        private void textBox28_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                monster().name = textBox28.Text;
                listBox3.Invalidate();
            }
        }

        private void comboBox12_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Type changes the sprite, so the panel is refreshed to show the new picture.
                monster().type = comboBox12.SelectedIndex;
                refreshMonster();
            }
        }

        private void comboBox14_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Enum.Parse turns the shown name into the enum's value rather than its index, so
                // palette values such as 8 to 11 are stored as they are.
                monster().pal = (int)Enum.Parse(typeof(Map.M_PAL), comboBox14.Text);
                refreshMonster();
            }
        }

        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                monster().invisible = checkBox2.Checked;
            }
        }

        private void checkBox10_CheckedChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                monster().ghost = checkBox10.Checked;
            }
        }

        private void checkBox11_CheckedChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Only two sizes are written: 2 when checked, 1 otherwise.
                monster().size = checkBox11.Checked ? 2 : 1;
            }
        }

        private void textBox26_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Numeric item fields go through readNumber, which has no upper bound here.
                // Negatives or bad text keep the current value.
                monster().gold_bonus = readNumber(textBox26, monster().gold_bonus);
            }
        }

        private void textBox27_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                monster().life = readNumber(textBox27, monster().life);
            }
        }

        private void textBox29_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                monster().armor = readNumber(textBox29, monster().armor);
            }
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                monster().speed = comboBox2.SelectedIndex;
            }
        }

        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                monster().anim_speed = comboBox3.SelectedIndex;
            }
        }

        private void button10_Click(object sender, EventArgs e)
        {
            // After adding, the refresh enables the effect editors and shows the new entry, which
            // addEffect already selected.
            addEffect(monster().immunes, numericUpDown1);
            refreshMonster();
        }

        private void button11_Click(object sender, EventArgs e)
        {
            removeEffect(monster().immunes, numericUpDown1);
            refreshMonster();
        }

        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Moving the selector re-reads the chosen effect into the panel.
                refreshMonster();
            }
        }

        private void comboBox10_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // A new type changes which parameter boxes apply, so the panel is refreshed to
                // relabel and enable them.
                immune().type = comboBox10.SelectedIndex;
                refreshMonster();
            }
        }

        private void textBox30_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                immune().param1 = readNumber(textBox30, immune().param1);
            }
        }

        private void textBox31_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                immune().param2 = readNumber(textBox31, immune().param2);
            }
        }

        private void textBox32_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                immune().param3 = readNumber(textBox32, immune().param3);
            }
        }

        //tower
        private void listBox4_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Filled only while the tower tab is showing.
            refreshTower();
        }

        private void button12_Click(object sender, EventArgs e)
        {
            // New towers are named by position, like rounds and monsters.
            addItem(map.towers, new Tower { name = "Tower " + (map.towers.Count + 1) }, listBox4);
        }

        private void button13_Click(object sender, EventArgs e)
        {
            if (listBox4.SelectedIndex >= 0)
            {
                Tower t = tower();
                // References to the tower are removed from every evolution and from every tower's
                // upgrades before the tower itself. removeFrom keeps any list box bound to an
                // evolution's towers in step.
                foreach (Evolution evo in map.evolutions)
                {
                    removeFrom(evo.towers, t);
                }
                foreach (Tower t2 in map.towers)
                {
                    t2.upgrades.Remove(t);
                }
                removeItem(map.towers, t);
            }
        }

        private void textBox43_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().name = textBox43.Text;
                // Repaints the tower list so the new name shows.
                listBox4.Invalidate();
            }
        }

        private void textBox44_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().desc = textBox44.Text;
            }
        }

        private void comboBox9_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Stores the zero-based index of the 1..8 combo.
                tower().evo_min = comboBox9.SelectedIndex;
            }
        }

        private void checkBox4_CheckedChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().air = checkBox4.Checked;
            }
        }

        private void checkBox5_CheckedChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().ground = checkBox5.Checked;
            }
        }

        private void textBox42_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().price = readNumber(textBox42, tower().price);
            }
        }

        private void textBox41_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().min_damage = readNumber(textBox41, tower().min_damage);
            }
        }

        private void textBox40_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().max_damage = readNumber(textBox40, tower().max_damage);
            }
        }

        private void comboBox8_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // The combo index is cast straight to the enum. This relies on the index order of
                // Enum.GetNames matching the enum's numeric values.
                tower().reload = (Map.A_RELOAD)comboBox8.SelectedIndex;
            }
        }

        private void comboBox7_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().range = (Map.A_RANGE)comboBox7.SelectedIndex;
            }
        }

        private void comboBox6_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().speed = comboBox6.SelectedIndex;
            }
        }

        private void comboBox4_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // The attack type also picks the attack picture, so the panel is refreshed.
                tower().attack_type = comboBox4.SelectedIndex;
                refreshTower();
            }
        }

        private void comboBox5_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                tower().sound = comboBox5.SelectedIndex;
            }
        }

        private void pictureBox3_Click(object sender, EventArgs e)
        {
            // Each click moves to the next icon in the sheet, wrapping at the end.
            tower().icon_idx = nextIcon(tower().icon_idx);
            refreshTower();
        }

        private void pictureBox2_Click(object sender, EventArgs e)
        {
            // Each click moves to the next 32-pixel frame. Past the last frame of the current
            // sheet, it wraps to frame 0 and moves pal to the next sheet: 1→2→3→1. With a
            // 256-pixel sheet, frame 7 plus one wraps to 0 and pal 1 becomes 2.
            Tower t = tower();
            t.gfx_idx++;
            // The frame count is taken from the image still shown. refreshTower switches to the
            // new sheet only afterwards.
            if (t.gfx_idx >= pictureBox2.Image.Height / 32)
            {
                t.gfx_idx = 0;
                t.pal = t.pal % 3 + 1;
            }
            refreshTower();
        }

        private void button14_Click(object sender, EventArgs e)
        {
            // Same flow as for monster immunities, on the tower's specials and numericUpDown2.
            addEffect(tower().specials, numericUpDown2);
            refreshTower();
        }

        private void button15_Click(object sender, EventArgs e)
        {
            removeEffect(tower().specials, numericUpDown2);
            refreshTower();
        }

        private void numericUpDown2_ValueChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                refreshTower();
            }
        }

        private void comboBox11_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // The special type decides which parameter boxes apply, so the panel is refreshed.
                special().type = comboBox11.SelectedIndex;
                refreshTower();
            }
        }

        private void textBox38_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                special().param1 = readNumber(textBox38, special().param1);
            }
        }

        private void textBox37_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                special().param2 = readNumber(textBox37, special().param2);
            }
        }

        private void textBox36_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                special().param3 = readNumber(textBox36, special().param3);
            }
        }

        //clan
        private void listBox6_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting a clan refills its panel and its list of evolutions not yet in the clan.
            refreshClan();
        }

        private void button16_Click(object sender, EventArgs e)
        {
            // New clans are named by position.
            addItem(map.clans, new Clan { name = "Clan " + (map.clans.Count + 1) }, listBox6);
        }

        private void button17_Click(object sender, EventArgs e)
        {
            if (listBox6.SelectedIndex >= 0)
            {
                removeItem(map.clans, clan());
            }
        }

        private void textBox45_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                clan().name = textBox45.Text;
                listBox6.Invalidate();
            }
        }

        private void textBox46_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                clan().info = textBox46.Text;
            }
        }

        private void pictureBox6_Click(object sender, EventArgs e)
        {
            clan().icon_idx = nextIcon(clan().icon_idx);
            refreshClan();
        }

        private void button18_Click(object sender, EventArgs e)
        {
            if (comboBox17.SelectedItem != null)
            {
                // The combo only offers evolutions not already in the clan. refreshClan then
                // removes the added one from the offer.
                clan().evolutions.Add((Evolution)comboBox17.SelectedItem);
                refreshClan();
            }
        }

        private void button19_Click(object sender, EventArgs e)
        {
            if (listBox7.SelectedItem != null)
            {
                // removeFrom keeps listBox7, which is bound to this list, from pointing past its
                // new end.
                removeFrom(clan().evolutions, (Evolution)listBox7.SelectedItem);
                refreshClan();
            }
        }

        //evolution
        private void listBox5_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting an evolution refills its panel and its list of towers not yet in it.
            refreshEvolution();
        }

        private void button20_Click(object sender, EventArgs e)
        {
            addItem(map.evolutions, new Evolution { name = "Evolution " + (map.evolutions.Count + 1) }, listBox5);
        }

        private void button21_Click(object sender, EventArgs e)
        {
            if (listBox5.SelectedIndex >= 0)
            {
                // Every clan drops the evolution before it leaves the map list, so no clan keeps a
                // reference to it.
                Evolution evo = evolution();
                foreach (Clan c in map.clans)
                {
                    removeFrom(c.evolutions, evo);
                }
                removeItem(map.evolutions, evo);
            }
        }

        private void textBox47_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                evolution().name = textBox47.Text;
                listBox5.Invalidate();
            }
        }

        private void textBox49_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                evolution().info = textBox49.Text;
            }
        }

        private void textBox50_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                evolution().price = readNumber(textBox50, evolution().price);
            }
        }

        private void textBox51_TextChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                evolution().max_towers = readNumber(textBox51, evolution().max_towers);
            }
        }

        private void comboBox16_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refresh)
            {
                // Stores the zero-based index of the 1..256 round combo.
                evolution().min_round = comboBox16.SelectedIndex;
            }
        }

        private void pictureBox7_Click(object sender, EventArgs e)
        {
            evolution().icon_idx = nextIcon(evolution().icon_idx);
            refreshEvolution();
        }

        private void pictureBox8_Click(object sender, EventArgs e)
        {
            // The build icon cycles on its own, independent of the evolution's main icon.
            evolution().build_icon_idx = nextIcon(evolution().build_icon_idx);
            refreshEvolution();
        }

        private void button23_Click(object sender, EventArgs e)
        {
            if (comboBox15.SelectedItem != null)
            {
                // The combo offers only towers not yet in the evolution; refreshEvolution rebuilds
                // that offer.
                evolution().towers.Add((Tower)comboBox15.SelectedItem);
                refreshEvolution();
            }
        }

        private void button24_Click(object sender, EventArgs e)
        {
            if (listBox8.SelectedItem != null)
            {
                // removeFrom keeps listBox8, which is bound to this list, consistent with the
                // shorter list.
                removeFrom(evolution().towers, (Tower)listBox8.SelectedItem);
                refreshEvolution();
            }
        }

        //load
        private void button1_Click(object sender, EventArgs e)
        {
            // Loading happens in openFileMap_FileOk once a file is chosen.
            openFileMap.ShowDialog();
        }

        private void openFileMap_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Stream fileStream = null;
            try
            {
                fileStream = openFileMap.OpenFile();
                XmlSerializer serial = new XmlSerializer(typeof(Map));
                // The file is read into a local map, which replaces the current one only after
                // fillReferences succeeds. Any exception leaves the open map and the screen as
                // they were.
                Map loaded = (Map)serial.Deserialize(fileStream);
                loaded.fillReferences();
                map = loaded;
                // Every list box is rebound to the new map's lists, and all sections and previews
                // are rebuilt.
                refreshAll();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        //build
        private void saveFileBuild_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // fillIndexes runs first so the index lists that writeMap writes (upgrades_idx,
            // towers_idx, evolutions_idx, type_idx) match the current references.
            map.fillIndexes();
            map.version = version;
            BinaryWriter bw = null;
            try
            {
                // The binary writer sits on a gzip stream over the chosen file. Closing the writer
                // in finally closes the gzip stream, which completes the compressed data.
                bw = new BinaryWriter(new GZipOutputStream(saveFileBuild.OpenFile()));
                writeMap(bw);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
            }
            finally
            {
                if (bw != null)
                {
                    bw.Close();
                }
            }
        }

        /// <summary>
        /// Writes s into a fixed block of size bytes. At most size - 1 bytes are copied, so the
        /// block always ends in zero. With size 24, "Hello" takes 5 bytes followed by 19 zeros, and
        /// longer text is cut at 23 bytes. A null string is written as all zeros.
        /// </summary>
        private void writeString(BinaryWriter bw, String s, int size)
        {
            byte[] buffer = new byte[size];
            byte[] text = Encoding.GetEncoding(28591).GetBytes(s ?? "");
            Array.Copy(text, buffer, Math.Min(text.Length, size - 1));
            bw.Write(buffer);
        }

        /// <summary>
        /// A count followed by that many values, each written with BinaryWriter's Int32 form.
        /// </summary>
        private void writeList(BinaryWriter bw, List<int> values)
        {
            bw.Write(values.Count);
            foreach (int v in values)
            {
                bw.Write(v);
            }
        }

        /// <summary>
        /// A count, then four values per effect in the order type, param1, param2, param3.
        /// </summary>
        private void writeEffects(BinaryWriter bw, List<Effect> effects)
        {
            bw.Write(effects.Count);
            foreach (Effect ef in effects)
            {
                bw.Write(ef.type);
                bw.Write(ef.param1);
                bw.Write(ef.param2);
                bw.Write(ef.param3);
            }
        }

        /// <summary>
        /// Writes width and height, then a fixed 256-entry palette of R, G, B bytes: 768 bytes,
        /// with black for missing entries and alpha dropped. Then come Height rows of exactly Width
        /// bytes each.
        /// </summary>
        private void writeImage(BinaryWriter bw, Bitmap image)
        {
            bw.Write(image.Width);
            bw.Write(image.Height);
            Color[] palette = image.Palette.Entries;
            for (int i = 0; i < 256; i++)
            {
                Color c = i < palette.Length ? palette[i] : Color.Black;
                bw.Write(c.R);
                bw.Write(c.G);
                bw.Write(c.B);
            }
            // Rows are copied from Scan0 + y × Stride, so any padding at the end of a locked row
            // is left out. A 58-pixel-wide image writes 58 bytes per row.
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            byte[] row = new byte[image.Width];
            for (int y = 0; y < image.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, image.Width);
                bw.Write(row);
            }
            image.UnlockBits(data);
        }

        /// <summary>
        /// The order of writes here is the build file layout. Adding, removing or reordering a
        /// field changes what a reader of the file must expect.
        /// </summary>
        private void writeMap(BinaryWriter bw)
        {
            // Three ASCII bytes open the file, followed by the editor version in a 9-byte block.
            bw.Write(Encoding.ASCII.GetBytes("MAP"));
            writeString(bw, map.version, 9);
            writeString(bw, map.name, textBox1.MaxLength + 1);
            writeString(bw, map.welcome, textBox2.MaxLength + 1);
            writeString(bw, map.presentation, textBox3.MaxLength + 1);
            writeString(bw, map.author, textBox53.MaxLength + 1);
            writeString(bw, map.contact, textBox54.MaxLength + 1);
            writeString(bw, map.map_version, textBox55.MaxLength + 1);
            // A bool goes out as one byte through BinaryWriter.
            bw.Write(map.simple_presentation);
            // These ten values are written as Int32 in exactly this order, followed by the
            // timed_gold byte.
            foreach (int v in new int[] { map.map_Width, map.map_Height, map.spawn_x, map.spawn_y, map.start_x, map.start_y,
                map.minimap_x_adjust, map.minimap_y_adjust, map.gold_start, map.initial_bonus })
            {
                bw.Write(v);
            }
            bw.Write(map.timed_gold);
            foreach (int v in new int[] { map.lifes, map.sell_pct, map.max_towers_start, map.init_delay })
            {
                bw.Write(v);
            }
            bw.Write(map.w3_damage_style);
            bw.Write(map.use_fast_pathfinder);
            bw.Write(map.minimap_colors);
            bw.Write(map.num_paths);

            bw.Write(map.monsters.Count);
            foreach (Monster m in map.monsters)
            {
                writeString(bw, m.name, textBox28.MaxLength + 1);
                bw.Write(m.type);
                bw.Write(m.pal);
                bw.Write(m.invisible);
                bw.Write(m.ghost);
                // Monster numbers after the two flag bytes: size, gold bonus, life, armor, speed
                // and animation speed, in this order.
                foreach (int v in new int[] { m.size, m.gold_bonus, m.life, m.armor, m.speed, m.anim_speed })
                {
                    bw.Write(v);
                }
                writeEffects(bw, m.immunes);
            }

            bw.Write(map.towers.Count);
            foreach (Tower t in map.towers)
            {
                writeString(bw, t.name, textBox43.MaxLength + 1);
                writeString(bw, t.desc, textBox44.MaxLength + 1);
                bw.Write(t.evo_min);
                bw.Write(t.air);
                bw.Write(t.ground);
                // Tower numbers, including reload and range cast from their enums, are written in
                // this order before the specials and the upgrade indexes.
                foreach (int v in new int[] { t.price, t.min_damage, t.max_damage, (int)t.reload, (int)t.range, t.speed,
                    t.attack_type, t.sound, t.icon_idx, t.gfx_idx, t.pal })
                {
                    bw.Write(v);
                }
                writeEffects(bw, t.specials);
                // upgrades_idx was filled by fillIndexes at the start of the build save.
                writeList(bw, t.upgrades_idx);
            }

            bw.Write(map.rounds.Count);
            foreach (Round r in map.rounds)
            {
                writeString(bw, r.comment, textBox15.MaxLength + 1);
                // The round's monster goes out as an index prepared by fillIndexes, not as the
                // object.
                bw.Write(r.type_idx);
                bw.Write(r.number);
                bw.Write(r.spawn_rate);
                // Path 1 is covered by number and spawn_rate just above. This writes the MAX_PATHS
                // - 1 extra paths as count/rate pairs, including slots past num_paths.
                for (int i = 0; i < Map.MAX_PATHS - 1; i++)
                {
                    bw.Write(r.paths_number[i]);
                    bw.Write(r.paths_spawn_rate[i]);
                }
                bw.Write(r.nextround_delay);
                bw.Write(r.gold_bonus);
                bw.Write(r.mps_method);
            }

            bw.Write(map.evolutions.Count);
            foreach (Evolution evo in map.evolutions)
            {
                writeString(bw, evo.name, textBox47.MaxLength + 1);
                writeString(bw, evo.info, textBox49.MaxLength + 1);
                foreach (int v in new int[] { evo.price, evo.max_towers, evo.min_round, evo.icon_idx, evo.build_icon_idx })
                {
                    bw.Write(v);
                }
                writeList(bw, evo.towers_idx);
            }

            bw.Write(map.clans.Count);
            foreach (Clan c in map.clans)
            {
                writeString(bw, c.name, textBox45.MaxLength + 1);
                writeString(bw, c.info, textBox46.MaxLength + 1);
                bw.Write(c.icon_idx);
                writeList(bw, c.evolutions_idx);
            }

            // Each waypoint is written as x, y and the path it belongs to, in list order.
            bw.Write(map.waypoints.Count);
            foreach (Waypoint w in map.waypoints)
            {
                bw.Write(w.x);
                bw.Write(w.y);
                bw.Write(w.path);
            }

            // Tiles are written row by row (y outer, x inner) from tilemap[x][y], one byte each.
            // Only the low byte of each tile value is kept.
            bw.Write(map.tilemap.tileset);
            bw.Write(map.tilemap.width);
            bw.Write(map.tilemap.height);
            for (int y = 0; y < map.tilemap.height; y++)
            {
                for (int x = 0; x < map.tilemap.width; x++)
                {
                    bw.Write((byte)map.tilemap.tilemap[x][y]);
                }
            }
            // The 58×62 minimap comes first, then the full map picture quantized at write time
            // with the same quantizer settings.
            writeImage(bw, map.minimap);
            writeImage(bw, new OctreeQuantizer(255, 8).Quantize(map.gfxmap));
        }

    }
}
