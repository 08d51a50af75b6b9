/*
 * Shows a settings window with a multiline text box and a Check menu item that hands the full text
 * box contents to the owner's ParseConfig callback. When the user closes the window it is only
 * hidden, so the instance and its edited text can be shown again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DradeNex
{
    public class SettingsForm : Form
    {
        private IContainer components;
        public TextBox SettingsTextBox;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem checkToolStripMenuItem;

        public delegate void ParseTextDelegate(string text);

        public ParseTextDelegate ParseConfig { get; set; }

        public SettingsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ParseConfig must be assigned before Check is clicked, because it is called without a
        /// null check.
        /// </summary>
        private void checkToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ParseConfig(SettingsTextBox.Text);
        }

        private void SettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closes for other reasons, such as application exit, are allowed through so the form
            // really closes.
            if (e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }

            e.Cancel = true;
            Hide();
        }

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
            SettingsTextBox = new TextBox();
            menuStrip1 = new MenuStrip();
            checkToolStripMenuItem = new ToolStripMenuItem();
            menuStrip1.SuspendLayout();
            SuspendLayout();

            SettingsTextBox.Dock = DockStyle.Fill;
            SettingsTextBox.Location = new Point(0, 24);
            SettingsTextBox.Multiline = true;
            SettingsTextBox.Name = "SettingsTextBox";
            SettingsTextBox.ScrollBars = ScrollBars.Both;
            SettingsTextBox.Size = new Size(377, 264);
            SettingsTextBox.TabIndex = 0;
            SettingsTextBox.Text = "IsoSpiTools.AllowPosReturnPulse = false;\r\n";
            SettingsTextBox.WordWrap = false;

            menuStrip1.Items.AddRange(new ToolStripItem[] {checkToolStripMenuItem});
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(377, 24);
            menuStrip1.TabIndex = 1;
            menuStrip1.Text = "menuStrip1";

            checkToolStripMenuItem.Name = "checkToolStripMenuItem";
            checkToolStripMenuItem.Size = new Size(52, 20);
            checkToolStripMenuItem.Text = "Check";
            checkToolStripMenuItem.Click += checkToolStripMenuItem_Click;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(377, 288);
            Controls.Add(SettingsTextBox);
            Controls.Add(menuStrip1);
            MainMenuStrip = menuStrip1;
            Name = "SettingsForm";
            Text = "Settings";
            FormClosing += SettingsForm_FormClosing;
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
