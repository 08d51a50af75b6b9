using System.ComponentModel;
using System.Windows.Forms;
using System;

namespace OBDEREN.Controls.Console
{
    partial class FilterBox
    {
        #region private components
        private IContainer components;
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region InitializeComponent
        private Button btnOK;
        private Splitter SplitterOKButton;
        private Panel panelFilter;
        private CheckedListBox _filterClb;
        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.SplitterOKButton = new System.Windows.Forms.Splitter();
            this.panelFilter = new System.Windows.Forms.Panel();
            this.btnClr = new System.Windows.Forms.Button();
            this.btnSet = new System.Windows.Forms.Button();
            this.cbSetDefault = new System.Windows.Forms.CheckBox();
            this.cbVerbose = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOK.Location = new System.Drawing.Point(16, 480);
            this.btnOK.Margin = new System.Windows.Forms.Padding(4);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(80, 28);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btn_Click);
            // 
            // SplitterOKButton
            // 
            this.SplitterOKButton.Cursor = System.Windows.Forms.Cursors.NoMove2D;
            this.SplitterOKButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.SplitterOKButton.Location = new System.Drawing.Point(0, 475);
            this.SplitterOKButton.Margin = new System.Windows.Forms.Padding(4);
            this.SplitterOKButton.Name = "SplitterOKButton";
            this.SplitterOKButton.Size = new System.Drawing.Size(655, 37);
            this.SplitterOKButton.TabIndex = 1;
            this.SplitterOKButton.TabStop = false;
            // 
            // panelFilter
            // 
            this.panelFilter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFilter.Location = new System.Drawing.Point(0, 0);
            this.panelFilter.Margin = new System.Windows.Forms.Padding(4);
            this.panelFilter.Name = "panelFilter";
            this.panelFilter.Size = new System.Drawing.Size(655, 475);
            this.panelFilter.TabIndex = 4;
            // 
            // btnClr
            // 
            this.btnClr.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnClr.Location = new System.Drawing.Point(104, 480);
            this.btnClr.Margin = new System.Windows.Forms.Padding(4);
            this.btnClr.Name = "btnClr";
            this.btnClr.Size = new System.Drawing.Size(80, 28);
            this.btnClr.TabIndex = 0;
            this.btnClr.Text = "ClearAll";
            this.btnClr.UseVisualStyleBackColor = true;
            this.btnClr.Click += new System.EventHandler(this.btnClr_Click);
            // 
            // btnSet
            // 
            this.btnSet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSet.Location = new System.Drawing.Point(192, 480);
            this.btnSet.Margin = new System.Windows.Forms.Padding(4);
            this.btnSet.Name = "btnSet";
            this.btnSet.Size = new System.Drawing.Size(80, 28);
            this.btnSet.TabIndex = 0;
            this.btnSet.Text = "SetAll";
            this.btnSet.UseVisualStyleBackColor = true;
            this.btnSet.Click += new System.EventHandler(this.btnSet_Click);
            // 
            // cbSetDefault
            // 
            this.cbSetDefault.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbSetDefault.AutoSize = true;
            this.cbSetDefault.Location = new System.Drawing.Point(281, 482);
            this.cbSetDefault.Margin = new System.Windows.Forms.Padding(4);
            this.cbSetDefault.Name = "cbSetDefault";
            this.cbSetDefault.Size = new System.Drawing.Size(117, 21);
            this.cbSetDefault.TabIndex = 5;
            this.cbSetDefault.Text = "Set as default";
            this.cbSetDefault.UseVisualStyleBackColor = true;
            // 
            // cbVerbose
            // 
            this.cbVerbose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbVerbose.AutoSize = true;
            this.cbVerbose.Location = new System.Drawing.Point(411, 482);
            this.cbVerbose.Margin = new System.Windows.Forms.Padding(4);
            this.cbVerbose.Name = "cbVerbose";
            this.cbVerbose.Size = new System.Drawing.Size(83, 21);
            this.cbVerbose.TabIndex = 5;
            this.cbVerbose.Text = "Verbose";
            this.cbVerbose.UseVisualStyleBackColor = true;
            // 
            // FilterBox
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(655, 512);
            this.Controls.Add(this.cbVerbose);
            this.Controls.Add(this.cbSetDefault);
            this.Controls.Add(this.btnSet);
            this.Controls.Add(this.btnClr);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.panelFilter);
            this.Controls.Add(this.SplitterOKButton);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FilterBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Filter";
            this.Load += new System.EventHandler(this.FilterBox_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Button btnClr;
        private Button btnSet;
        private CheckBox cbSetDefault;
        private CheckBox cbVerbose;
    }

}
