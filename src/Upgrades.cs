/*
 * Dialog that edits one tower's upgrade list in place. refresh rebinds the list box to a snapshot
 * of t.upgrades. It offers in the combo only towers that are neither t nor already upgrades, so a
 * tower cannot upgrade to itself or twice to the same tower. It disables Add and Remove when they
 * would have nothing to act on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WTD_Editor
{
    public partial class Upgrades : Form
    {
        Map map;
        Tower t;

        public Upgrades(Map map, Tower t)
        {
            InitializeComponent();
            this.map = map;
            this.t = t;
            Text = "Upgrades of " + t.name;
            refresh();
        }

        void refresh()
        {
            // Rebuilt after every change, so a tower just added disappears from the choices and a
            // removed one returns.
            List<Tower> others = map.towers.FindAll(o => o != t && !t.upgrades.Contains(o));
            listBox1.DataSource = null;
            listBox1.DataSource = t.upgrades.ToArray();
            comboBox1.DataSource = null;
            comboBox1.DataSource = others;
            comboBox1.Enabled = button1.Enabled = others.Count > 0;
            button2.Enabled = t.upgrades.Count > 0;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (comboBox1.SelectedItem != null)
            {
                t.upgrades.Add((Tower)comboBox1.SelectedItem);
                refresh();
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // With nothing selected, Remove finds no match and the list is unchanged.
            t.upgrades.Remove((Tower)listBox1.SelectedItem);
            refresh();
        }
    }
}
