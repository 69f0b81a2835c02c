/*
 * Drives the editor's main form from xUnit by reading its private fields with reflection and
 * invoking protected On... event methods, so no real input or shown dialogs are needed. Each test
 * gets its own Form1, shown in the constructor and disposed afterwards, and parallel test runs are
 * turned off for the assembly because every test works on live UI state. Get and Raise are the
 * base helpers. Click, Text, Tab and FileOk build on them, and InDialog uses a timer to act inside
 * modal windows that block the calling code.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.GZip;
using WTD_Editor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EditorTests : IDisposable
{
    /// <summary>
    /// Private instance members only, so Get finds only fields declared on the owner's runtime
    /// type.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts from an untouched form.
    /// </summary>
    Form1 form = new Form1();

    public EditorTests()
    {
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
    }

    static T Get<T>(object owner, string name)
    {
        // An unknown field name makes GetField return null, and the call then throws.
        return (T)owner.GetType().GetField(name, Private).GetValue(owner);
    }

    T Field<T>(string name)
    {
        return Get<T>(form, name);
    }

    /// <summary>
    /// The field is read again on each use, so after a load replaces the map object, later reads
    /// see the new one.
    /// </summary>
    Map map
    {
        get { return Field<Map>("map"); }
    }

    /// <summary>
    /// Protected methods such as OnClick are declared on a base class like Control, not on Button
    /// itself. The loop therefore climbs the base types until one declares the method. If none
    /// does, it reaches a null type and throws.
    /// </summary>
    static void Raise(object target, string method, EventArgs e)
    {
        MethodInfo m = null;
        for (Type t = target.GetType(); m == null; t = t.BaseType)
        {
            m = t.GetMethod(method, Private | BindingFlags.DeclaredOnly);
        }
        m.Invoke(target, new object[] { e });
    }

    void Click(string control)
    {
        Raise(Field<Control>(control), "OnClick", EventArgs.Empty);
    }

    void Text(string textBox, string value)
    {
        Field<TextBox>(textBox).Text = value;
    }

    void Tab(int index)
    {
        Field<TabControl>("tabControl1").SelectedIndex = index;
    }

    /// <summary>
    /// The dialog is never shown. The file name is set directly and FileOk is raised, so the form's
    /// handler sees a chosen file.
    /// </summary>
    void FileOk(string dialog, string file)
    {
        Field<FileDialog>(dialog).FileName = file;
        Raise(Field<FileDialog>(dialog), "OnFileOk", new CancelEventArgs());
    }

    // Runs `open`, which shows a modal window; `act` gets that window, which is closed after.
    static void InDialog(Action open, Action<Form> act)
    {
        // The timer ticks in the message loop that the modal window runs, so it can act while
        // open() is still blocked.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog != null)
            {
                // Stopped before act so a slow act cannot be re-entered by the next tick.
                timer.Stop();
                act(dialog);
                // Closing the window ends the modal loop and lets open() return.
                dialog.Close();
            }
        };
        timer.Start();
        open();
        // If open() never shows a modal window, act never runs and the timer is just disposed
        // here.
        timer.Dispose();
    }

    static void Mouse(Form dialog, MouseButtons button, int cellX, int cellY)
    {
        // Clicks 4 pixels inside a 16-pixel cell, so cell (3,2) becomes point (52,36).
        Raise(Get<PictureBox>(dialog, "pictureBox1"), "OnMouseDown", new MouseEventArgs(button, 1, cellX * 16 + 4, cellY * 16 + 4, 0));
    }

    /// <summary>
    /// Width goes into textBox5 and height into textBox4, then button3 opens the editor window.
    /// There it paints tile 40 at cell (3,2) with a left click and places each waypoint with a
    /// right click. DesignANewMapWithWaypoints reads that tile back as tilemap[3][2], so the grid
    /// is indexed [x][y].
    /// </summary>
    void NewMap(int width, int height, params Point[] waypoints)
    {
        Text("textBox5", width.ToString());
        Text("textBox4", height.ToString());
        InDialog(() => Click("button3"), f =>
        {
            ((EditMap)f).tile = 40;
            Mouse(f, MouseButtons.Left, 3, 2);
            foreach (Point p in waypoints)
            {
                Mouse(f, MouseButtons.Right, p.X, p.Y);
            }
        });
    }

    /// <summary>
    /// Tab indices follow the page order checked in the first test: 2 Rounds, 3 Monsters, 4 Towers,
    /// 5 Clans, 6 Evolutions.
    /// </summary>
    void Add(int tab, string addButton)
    {
        Tab(tab);
        Click(addButton);
    }

    [Fact]
    public void StartsWithAllTabsAndFilledChoices()
    {
        Assert.Equal(new[] { "Properties", "Design", "Rounds", "Monsters", "Towers", "Clans", "Evolutions" },
            Field<TabControl>("tabControl1").TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Equal(36, Field<ComboBox>("comboBox12").Items.Count);
        Assert.Equal(46, Field<ComboBox>("comboBox4").Items.Count);
        Assert.Equal(25, Field<ComboBox>("comboBox5").Items.Count);
        Assert.Equal(15, Field<ComboBox>("comboBox11").Items.Count);
        Assert.Equal("NORMAL", Field<ComboBox>("comboBox14").Items[0]);
        Assert.Equal("32", Field<TextBox>("textBox5").Text);
        Assert.Equal("Map Editor v0.5", form.Text);
        // button9 starts disabled. DesignANewMapWithWaypoints shows it turning on once a map has a
        // round and a clan.
        Assert.False(Field<Button>("button9").Enabled);
    }

    [Fact]
    public void PropertiesReachTheMapAndSaveWritesThem()
    {
        Text("textBox1", "Forest");
        Text("textBox3", "A long walk");
        Text("textBox17", "7");
        Text("textBox33", "300");
        Text("textBox53", "Me");
        Text("textBox55", "1.2");
        Field<CheckBox>("checkBox9").Checked = true;
        Field<CheckBox>("checkBox12").Checked = true;
        Field<RadioButton>("radioButton3").Checked = true;
        string file = Path.GetTempFileName();
        FileOk("saveFileMap", file);
        string xml = File.ReadAllText(file);
        // start_y was typed as 300 but is expected as 128, the same cap the width box gets in the
        // next test. radioButton3 is expected to save as minimap_colors 2.
        foreach (string s in new[] { "<name>Forest</name>", "<presentation>A long walk</presentation>", "<start_x>7</start_x>",
            "<start_y>128</start_y>", "<author>Me</author>", "<map_version>1.2</map_version>",
            "<w3_damage_style>true</w3_damage_style>", "<use_fast_pathfinder>true</use_fast_pathfinder>", "<minimap_colors>2</minimap_colors>" })
        {
            Assert.Contains(s, xml);
        }
    }

    [Fact]
    public void PropertyRulesClampRestoreAndRefuse()
    {
        Text("textBox5", "200");
        // Over-range input is clamped in both the map and the box.
        Assert.Equal(128, map.map_Width);
        Assert.Equal("128", Field<TextBox>("textBox5").Text);
        Text("textBox10", "50");
        // Non-numeric input is refused, and the box is put back to the last accepted value.
        Text("textBox10", "5x");
        Assert.Equal(50, map.gold_start);
        Assert.Equal("50", Field<TextBox>("textBox10").Text);
        Text("textBox2", "a\r\nb\r\nc");
        // A fourth welcome line is refused, so the three-line text stays.
        Text("textBox2", "a\r\nb\r\nc\r\nd");
        Assert.Equal("a\r\nb\r\nc", map.welcome);
    }

    [Fact]
    public void RoundsTakeAMonsterAndValuesPerPath()
    {
        // A monster is added first so the round's combo has one to pick.
        Add(3, "button7");
        Add(2, "button5");
        Assert.Equal("Round 1", Field<ListBox>("listBox2").GetItemText(Field<ListBox>("listBox2").Items[0]));
        Field<ComboBox>("comboBox1").SelectedIndex = 0;
        Text("textBox16", "10");
        Field<ComboBox>("comboBox13").SelectedIndex = 3;
        Text("textBox18", "90");
        Round r = map.rounds[0];
        Assert.Same(map.monsters[0], r.type);
        // comboBox13 index 3 is expected to give spawn_rate 3.
        Assert.Equal(new[] { 10, 3, 90 }, new[] { r.number, r.spawn_rate, r.nextround_delay });
        map.num_paths = 2;
        Field<NumericUpDown>("numericUpDown3").Value = 2;
        Text("textBox16", "25");
        Field<ComboBox>("comboBox13").SelectedIndex = 1;
        // With path 2 selected, edits go to paths_number[0] and paths_spawn_rate[0], while the
        // path-1 values in number and spawn_rate stay as they were.
        Assert.Equal(new[] { 10, 25, 3, 1 }, new[] { r.number, r.paths_number[0], r.spawn_rate, r.paths_spawn_rate[0] });
        // a path above num_paths falls back to path 1
        Field<NumericUpDown>("numericUpDown3").Value = 3;
        Assert.Equal(1, Field<NumericUpDown>("numericUpDown3").Value);
        // The box shows path 1's number again.
        Assert.Equal("10", Field<TextBox>("textBox16").Text);
        // choosing another monster on the Monsters tab leaves the round's own
        Add(3, "button7");
        Assert.Same(map.monsters[0], r.type);
        // a removed monster leaves its rounds without one
        Field<ListBox>("listBox3").SelectedIndex = 0;
        Click("button8");
        Assert.Null(r.type);
    }

    [Fact]
    public void MonstersAndTheirImmunities()
    {
        Add(3, "button7");
        Text("textBox28", "Ogre boss");
        // The tuple asserted below ties comboBox12 to type, comboBox14 to pal, checkBox11 to size,
        // textBox27 to life and comboBox2 to speed.
        Field<ComboBox>("comboBox12").SelectedIndex = 5;
        Field<ComboBox>("comboBox14").SelectedIndex = 1;
        Field<CheckBox>("checkBox11").Checked = true;
        Text("textBox27", "300");
        Field<ComboBox>("comboBox2").SelectedIndex = 4;
        Monster m = map.monsters[0];
        Assert.Equal("Ogre boss", Field<ListBox>("listBox3").GetItemText(Field<ListBox>("listBox3").Items[0]));
        Assert.Equal(new[] { 5, 9, 2, 300, 4 }, new[] { m.type, m.pal, m.size, m.life, m.speed });
        // button10 adds an immunity and button11 removes it.
        Click("button10");
        Field<ComboBox>("comboBox10").SelectedIndex = (int)Map.IMM.IMM_SLOW;
        Text("textBox31", "7");
        Assert.Equal(7, m.immunes[0].param2);
        // IMM_SLOW uses all three parameter boxes, and textBox31 feeds param2.
        Assert.True(Field<TextBox>("textBox30").Enabled && Field<TextBox>("textBox31").Enabled && Field<TextBox>("textBox32").Enabled);
        Field<ComboBox>("comboBox10").SelectedIndex = (int)Map.IMM.IMM_FIRE_RSTNCE;
        Assert.Equal("Fire resistance :", Field<Label>("label35").Text);
        Assert.True(Field<TextBox>("textBox30").Enabled);
        // Fire resistance uses only the first box, and label35 is relabelled.
        Assert.False(Field<TextBox>("textBox31").Enabled || Field<TextBox>("textBox32").Enabled);
        Click("button11");
        Assert.Empty(m.immunes);
    }

    [Fact]
    public void TowersTheirSpecialsAndUpgrades()
    {
        Add(4, "button12");
        // The extra click makes a second tower, which the upgrade dialog below offers.
        Click("button12");
        Field<ListBox>("listBox4").SelectedIndex = 0;
        Text("textBox43", "Arrow");
        Text("textBox42", "120");
        // "12a" is refused and the price stays 120.
        Text("textBox42", "12a");
        Field<ComboBox>("comboBox8").SelectedIndex = 2;
        Field<CheckBox>("checkBox4").Checked = true;
        Tower t = map.towers[0];
        Assert.Equal(120, t.price);
        Assert.Equal("120", Field<TextBox>("textBox42").Text);
        Assert.Equal(Map.A_RELOAD.NORMAL, t.reload);
        Assert.True(t.air);
        Click("button14");
        // SP_SLOW relabels label44, and textBox38 writes param1.
        Field<ComboBox>("comboBox11").SelectedIndex = (int)Map.SP.SP_SLOW;
        Text("textBox38", "500");
        Assert.Equal("Effect time (ms) :", Field<Label>("label44").Text);
        Assert.Equal(500, t.specials[0].param1);
        // Clicking button1 in the dialog that button27 opens is expected to add the other tower as
        // the only upgrade.
        InDialog(() => Click("button27"), f => Raise(Get<Button>(f, "button1"), "OnClick", EventArgs.Empty));
        Assert.Same(map.towers[1], t.upgrades.Single());
        // the look runs through a sheet's looks, then the next palette
        t.gfx_idx = Field<PictureBox>("pictureBox2").Image.Height / 32 - 1;
        Click("pictureBox2");
        Assert.Equal(new[] { 0, 2 }, new[] { t.gfx_idx, t.pal });
    }

    [Fact]
    public void RemovingATowerDropsItsReferences()
    {
        Add(4, "button12");
        Click("button12");
        Tower kept = map.towers[0], gone = map.towers[1];
        kept.upgrades.Add(gone);
        map.evolutions.Add(new Evolution { towers = { kept, gone } });
        // button13 is expected to remove the second tower and also clear it from the kept tower's
        // upgrades and from the evolution's tower list.
        Click("button13");
        Assert.Equal(new[] { kept }, map.towers);
        Assert.Empty(kept.upgrades);
        Assert.Equal(new[] { kept }, map.evolutions[0].towers);
    }

    [Fact]
    public void ClansAndEvolutionsAreLinked()
    {
        Add(4, "button12");
        Add(6, "button20");
        Text("textBox47", "Fire");
        Text("textBox50", "400");
        Field<ComboBox>("comboBox16").SelectedIndex = 4;
        // Clicking pictureBox8 is expected to set build_icon_idx to 1.
        Click("pictureBox8");
        Assert.Single(Field<ComboBox>("comboBox15").Items);
        Click("button23");
        Evolution evo = map.evolutions[0];
        Assert.Equal(new[] { 400, 4, 1 }, new[] { evo.price, evo.min_round, evo.build_icon_idx });
        Assert.Same(map.towers[0], evo.towers.Single());
        // Once its only tower is in the evolution, comboBox15 is expected to be disabled.
        Assert.False(Field<ComboBox>("comboBox15").Enabled);
        Field<ListBox>("listBox8").SelectedIndex = 0;
        // button24 removes the selected tower, and button23 then adds it back for the clan part.
        Click("button24");
        Assert.Empty(evo.towers);
        Click("button23");
        Add(5, "button16");
        Text("textBox45", "Orcs");
        // button18 adds the selected evolution to the clan.
        Click("button18");
        Clan c = map.clans[0];
        Assert.Equal("Orcs", c.name);
        Assert.Same(evo, c.evolutions.Single());
        // removing an evolution removes it from its clans
        Tab(6);
        Click("button21");
        Assert.Empty(c.evolutions);
    }

    [Fact]
    public void DesignANewMapWithWaypoints()
    {
        NewMap(20, 10, new Point(2, 1), new Point(5, 4));
        Assert.Equal(40, map.tilemap.tilemap[3][2]);
        Assert.Equal(2, map.waypoints.Count);
        // textBox8 shows the waypoint count and textBox52 shows the size.
        Assert.Equal("2", Field<TextBox>("textBox8").Text);
        Assert.Equal("20x10", Field<TextBox>("textBox52").Text);
        // 16 pixels per cell: 20x10 cells give a 320x160 picture.
        Assert.Equal(new Size(320, 160), Field<PictureBox>("pictureBox10").Image.Size);
        Bitmap minimap = map.minimap;
        Assert.Equal(new Size(58, 62), minimap.Size);
        Assert.Equal(PixelFormat.Format8bppIndexed, minimap.PixelFormat);
        Assert.False(Field<Button>("button9").Enabled);
        Add(2, "button5");
        Add(5, "button16");
        Assert.True(Field<Button>("button9").Enabled);
        Tab(1);
        // button33 on the Design tab clears both the tilemap and the waypoints.
        Click("button33");
        Assert.Null(map.tilemap);
        Assert.Empty(map.waypoints);
    }

    [Fact]
    public void DesignRulesBaseTilesAndSize()
    {
        // A ready 4x4 map lets button4 open the editor on it instead of making a new one.
        map.tilemap = new TileMap(4, 4, 0);
        InDialog(() => Click("button4"), f =>
        {
            ((EditMap)f).tile = 9;
            Mouse(f, MouseButtons.Left, 1, 1);
            Mouse(f, MouseButtons.Right, 2, 2);
            Get<NumericUpDown>(f, "numericUpDown1").Value = 3;
            Mouse(f, MouseButtons.Right, 3, 3);
            Mouse(f, MouseButtons.Right, 2, 2);
        });
        // After the editor closes, the test expects the painted cell in 8..15, one waypoint left
        // on path 2, and num_paths raised to 3 by the path selector.
        Assert.InRange(map.tilemap.tilemap[1][1], 8, 15);
        Assert.Equal(2, map.waypoints.Single().path);
        Assert.Equal(3, map.num_paths);
        // a 0 size makes no map
        Click("button33");
        Text("textBox5", "0");
        // Opened through InDialog so any modal window that appears gets closed.
        InDialog(() => Click("button3"), f => { });
        Assert.Null(map.tilemap);
    }

    [Fact]
    public void QuantizerKeepsAtMost255CloseColours()
    {
        Bitmap b = new Bitmap(64, 64);
        for (int x = 0; x < 64; x++)
        {
            for (int y = 0; y < 64; y++)
            {
                // Each channel stays within 0..252. At (40,10) the source is R 160, G 40, B 100.
                b.SetPixel(x, y, Color.FromArgb(x * 4, y * 4, (x + y) * 2));
            }
        }
        Bitmap q = new OctreeQuantizer(255, 8).Quantize(b);
        Assert.Equal(PixelFormat.Format8bppIndexed, q.PixelFormat);
        Assert.InRange(Enumerable.Range(0, 64 * 64).Select(i => q.GetPixel(i % 64, i / 64)).Distinct().Count(), 100, 255);
        Color c = q.GetPixel(40, 10);
        // A 20-unit window around the source's R 160 and G 40 allows for quantizing error.
        Assert.InRange(c.R, 140, 180);
        Assert.InRange(c.G, 20, 60);
    }

    [Fact]
    public void BuildWritesTheCompiledMap()
    {
        NewMap(8, 8, new Point(0, 0), new Point(7, 7));
        map.name = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        Add(3, "button7");
        // Two monsters, so comboBox1 index 1 picks the second one.
        Click("button7");
        Add(2, "button5");
        Text("textBox15", "Wave A");
        Field<ComboBox>("comboBox1").SelectedIndex = 1;
        Add(4, "button12");
        Add(6, "button20");
        Add(5, "button16");
        string file = Path.GetTempFileName();
        FileOk("saveFileBuild", file);
        MemoryStream ms = new MemoryStream();
        using (GZipInputStream gz = new GZipInputStream(File.OpenRead(file)))
        {
            gz.CopyTo(ms);
        }
        byte[] data = ms.ToArray();
        string text = Encoding.ASCII.GetString(data);
        // The 26-letter name is expected cut to its first 23 letters, followed by a NUL.
        Assert.StartsWith("MAP0.5\0\0\0\0\0\0ABCDEFGHIJKLMNOPQRSTUVW\0", text, StringComparison.Ordinal);
        int comment = text.IndexOf("Wave A", StringComparison.Ordinal);
        // The int 64 bytes past the start of the round's text is expected to hold 1, the monster
        // index chosen in comboBox1.
        Assert.Equal(1, BitConverter.ToInt32(data, comment + 64));
        // the map ends with the quantized map picture: 128 x 128 pixels after its palette
        Assert.Equal(128, BitConverter.ToInt32(data, data.Length - 128 * 128 - 768 - 8));
    }

    [Fact]
    public void LoadOpensASavedMapAgain()
    {
        // Builds every kind of link: round to monster, tower to upgrade, evolution to tower, clan
        // to evolution. Load can then be checked for restoring each one.
        NewMap(6, 5, new Point(1, 1), new Point(4, 3));
        Add(3, "button7");
        Add(2, "button5");
        Field<ComboBox>("comboBox1").SelectedIndex = 0;
        Add(4, "button12");
        Click("button12");
        map.towers[0].upgrades.Add(map.towers[1]);
        Add(6, "button20");
        Click("button23");
        Add(5, "button16");
        Click("button18");
        string file = Path.GetTempFileName();
        FileOk("saveFileMap", file);
        // Reassigning the field means Dispose at the end of the test disposes this new form.
        form.Dispose();
        form = new Form1();
        form.Show();
        FileOk("openFileMap", file);
        Map m = map;
        // Same-instance checks show loading rebuilds links as shared objects, not as separate
        // copies.
        Assert.Same(m.monsters[0], m.rounds[0].type);
        Assert.Same(m.towers[1], m.towers[0].upgrades.Single());
        Assert.Same(m.towers[0], m.evolutions[0].towers.Single());
        Assert.Same(m.evolutions[0], m.clans[0].evolutions.Single());
        Assert.Equal(40, m.tilemap.tilemap[3][2]);
        Assert.Equal("6x5", Field<TextBox>("textBox52").Text);
        Assert.NotNull(Field<PictureBox>("pictureBox10").Image);
        Assert.True(Field<Button>("button9").Enabled);
        // a file that is not a map leaves the map as it was
        File.WriteAllText(file, "not a map");
        // Any modal window the failed load shows is closed by InDialog.
        InDialog(() => FileOk("openFileMap", file), f => { });
        Assert.Same(m, map);
    }
}
