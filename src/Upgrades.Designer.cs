using System.Drawing;
using System.Windows.Forms;

namespace WTD_Editor
{
    partial class Upgrades
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.listBox1 = new ListBox();
            this.comboBox1 = new ComboBox();
            this.button1 = new Button();
            this.button2 = new Button();
            this.button3 = new Button();
            this.SuspendLayout();
            this.listBox1.Location = new Point(12, 12);
            this.listBox1.Size = new Size(180, 160);
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.Location = new Point(12, 180);
            this.comboBox1.Size = new Size(180, 21);
            this.button1.Location = new Point(198, 179);
            this.button1.Text = "Add";
            this.button1.Click += this.button1_Click;
            this.button2.Location = new Point(198, 12);
            this.button2.Text = "Remove";
            this.button2.Click += this.button2_Click;
            this.button3.DialogResult = DialogResult.OK;
            this.button3.Location = new Point(198, 215);
            this.button3.Text = "Close";
            this.ClientSize = new Size(285, 250);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button3);
            this.ResumeLayout(false);
        }

        private ListBox listBox1;
        private ComboBox comboBox1;
        private Button button1;
        private Button button2;
        private Button button3;
    }
}
