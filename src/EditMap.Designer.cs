using System.Drawing;
using System.Windows.Forms;

namespace WTD_Editor
{
    partial class EditMap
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
            this.panel1 = new Panel();
            this.pictureBox1 = new PictureBox();
            this.pictureBox2 = new PictureBox();
            this.comboBox1 = new ComboBox();
            this.label1 = new Label();
            this.numericUpDown1 = new NumericUpDown();
            this.button1 = new Button();
            this.SuspendLayout();
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.AutoScroll = true;
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Location = new Point(12, 12);
            this.panel1.Size = new Size(400, 396);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pictureBox1.Paint += this.pictureBox1_Paint;
            this.pictureBox1.MouseDown += this.pictureBox1_MouseDown;
            this.pictureBox1.MouseMove += this.pictureBox1_MouseMove;
            this.pictureBox2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.pictureBox2.Location = new Point(420, 12);
            this.pictureBox2.Size = new Size(128, 256);
            this.pictureBox2.Paint += this.pictureBox2_Paint;
            this.pictureBox2.MouseDown += this.pictureBox2_MouseDown;
            this.comboBox1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.Location = new Point(420, 276);
            this.comboBox1.Size = new Size(128, 21);
            this.comboBox1.SelectedIndexChanged += this.comboBox1_SelectedIndexChanged;
            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(420, 309);
            this.label1.Text = "Path";
            this.numericUpDown1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numericUpDown1.Location = new Point(460, 306);
            this.numericUpDown1.Maximum = Map.MAX_PATHS;
            this.numericUpDown1.Minimum = 1;
            this.numericUpDown1.Size = new Size(88, 20);
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button1.DialogResult = DialogResult.OK;
            this.button1.Location = new Point(473, 385);
            this.button1.Text = "Close";
            this.ClientSize = new Size(560, 420);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.numericUpDown1);
            this.Text = "Edit map";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Panel panel1;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private ComboBox comboBox1;
        private Label label1;
        private NumericUpDown numericUpDown1;
        private Button button1;
    }
}
