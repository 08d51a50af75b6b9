using System;
using System.Windows.Forms;

namespace OBDEREN.Controls
{
    partial class ExpertControls
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

    #region ColumnHeaders
        private TextBox tbTmpl;
        private Button btnAdd;
        private Button btnFile;
        private Button button1;
        private TabControl tabControl1;
        private GroupBox groupBox1;
        private Button buttonDock;
        private Button rldLast;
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tbTmpl = new System.Windows.Forms.TextBox();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnFile = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonDock = new System.Windows.Forms.Button();
            this.rldLast = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbTmpl
            // 
            this.tbTmpl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbTmpl.Location = new System.Drawing.Point(0, 0);
            this.tbTmpl.Multiline = true;
            this.tbTmpl.Name = "tbTmpl";
            this.tbTmpl.Size = new System.Drawing.Size(553, 87);
            this.tbTmpl.TabIndex = 0;
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(4, 10);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(39, 23);
            this.btnAdd.TabIndex = 2;
            this.btnAdd.Text = "Add Command";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnFile
            // 
            this.btnFile.Location = new System.Drawing.Point(44, 10);
            this.btnFile.Name = "btnFile";
            this.btnFile.Size = new System.Drawing.Size(39, 23);
            this.btnFile.TabIndex = 2;
            this.btnFile.Text = "File";
            this.btnFile.UseVisualStyleBackColor = true;
            this.btnFile.Click += new System.EventHandler(this.btnFile_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(4, 34);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(74, 35);
            this.button1.TabIndex = 2;
            this.button1.Text = "Clear All Commands";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Location = new System.Drawing.Point(0, 93);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(200, 100);
            this.tabControl1.TabIndex = 3;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.rldLast);
            this.groupBox1.Controls.Add(this.btnAdd);
            this.groupBox1.Controls.Add(this.buttonDock);
            this.groupBox1.Controls.Add(this.btnFile);
            this.groupBox1.Controls.Add(this.button1);
            this.groupBox1.Location = new System.Drawing.Point(555, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(135, 87);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            // 
            // buttonDock
            // 
            this.buttonDock.Location = new System.Drawing.Point(84, 10);
            this.buttonDock.Name = "buttonDock";
            this.buttonDock.Size = new System.Drawing.Size(47, 23);
            this.buttonDock.TabIndex = 2;
            this.buttonDock.Text = "Dock";
            this.buttonDock.UseVisualStyleBackColor = true;
            this.buttonDock.Click += new System.EventHandler(this.buttonDock_Click);
            // 
            // rldLast
            // 
            this.rldLast.Location = new System.Drawing.Point(79, 34);
            this.rldLast.Name = "rldLast";
            this.rldLast.Size = new System.Drawing.Size(52, 35);
            this.rldLast.TabIndex = 3;
            this.rldLast.Text = "Reload last";
            this.rldLast.UseVisualStyleBackColor = true;
            this.rldLast.Click += new System.EventHandler(this.rldLast_Click);
            // 
            // ExpertControls
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(693, 608);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.tbTmpl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "ExpertControls";
            this.Text = "Expert Commands";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExpertControls_FormClosing);
            this.Shown += new System.EventHandler(this.ExpertControls_Shown);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
