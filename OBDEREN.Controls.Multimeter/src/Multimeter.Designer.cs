namespace OBDEREN.Controls.Multimeter
{
    partial class Multimeter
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
            this.components = new System.ComponentModel.Container();
            this.GrpValue = new System.Windows.Forms.GroupBox();
            this.CapMax = new System.Windows.Forms.Label();
            this.CapMin = new System.Windows.Forms.Label();
            this.LblMax = new System.Windows.Forms.Label();
            this.LblMin = new System.Windows.Forms.Label();
            this.LblCurrent = new System.Windows.Forms.Label();
            this.cmsUnitFormat = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.dummyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.GrpValue.SuspendLayout();
            this.cmsUnitFormat.SuspendLayout();
            this.SuspendLayout();
            // 
            // GrpValue
            // 
            this.GrpValue.Controls.Add(this.CapMax);
            this.GrpValue.Controls.Add(this.CapMin);
            this.GrpValue.Controls.Add(this.LblMax);
            this.GrpValue.Controls.Add(this.LblMin);
            this.GrpValue.Controls.Add(this.LblCurrent);
            this.GrpValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.GrpValue.Location = new System.Drawing.Point(4, 4);
            this.GrpValue.Margin = new System.Windows.Forms.Padding(0);
            this.GrpValue.Name = "GrpValue";
            this.GrpValue.Padding = new System.Windows.Forms.Padding(0);
            this.GrpValue.Size = new System.Drawing.Size(371, 77);
            this.GrpValue.TabIndex = 2;
            this.GrpValue.TabStop = false;
            this.GrpValue.Text = "Current";
            // 
            // CapMax
            // 
            this.CapMax.AutoSize = true;
            this.CapMax.Location = new System.Drawing.Point(183, 38);
            this.CapMax.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CapMax.Name = "CapMax";
            this.CapMax.Size = new System.Drawing.Size(40, 18);
            this.CapMax.TabIndex = 5;
            this.CapMax.Text = "Max:";
            // 
            // CapMin
            // 
            this.CapMin.AutoSize = true;
            this.CapMin.Location = new System.Drawing.Point(183, 10);
            this.CapMin.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CapMin.Name = "CapMin";
            this.CapMin.Size = new System.Drawing.Size(36, 18);
            this.CapMin.TabIndex = 6;
            this.CapMin.Text = "Min:";
            // 
            // LblMax
            // 
            this.LblMax.AutoEllipsis = true;
            this.LblMax.AutoSize = true;
            this.LblMax.BackColor = System.Drawing.Color.Black;
            this.LblMax.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.LblMax.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblMax.ForeColor = System.Drawing.Color.White;
            this.LblMax.Location = new System.Drawing.Point(236, 37);
            this.LblMax.Margin = new System.Windows.Forms.Padding(0);
            this.LblMax.Name = "LblMax";
            this.LblMax.Size = new System.Drawing.Size(120, 25);
            this.LblMax.TabIndex = 4;
            this.LblMax.Text = "##.### UU";
            this.LblMax.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LblMin
            // 
            this.LblMin.AutoEllipsis = true;
            this.LblMin.AutoSize = true;
            this.LblMin.BackColor = System.Drawing.Color.Black;
            this.LblMin.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.LblMin.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblMin.ForeColor = System.Drawing.Color.White;
            this.LblMin.Location = new System.Drawing.Point(236, 11);
            this.LblMin.Margin = new System.Windows.Forms.Padding(0);
            this.LblMin.Name = "LblMin";
            this.LblMin.Size = new System.Drawing.Size(120, 25);
            this.LblMin.TabIndex = 3;
            this.LblMin.Text = "##.### UU";
            this.LblMin.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LblCurrent
            // 
            this.LblCurrent.AutoEllipsis = true;
            this.LblCurrent.AutoSize = true;
            this.LblCurrent.BackColor = System.Drawing.Color.Black;
            this.LblCurrent.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.LblCurrent.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.LblCurrent.Font = new System.Drawing.Font("Courier New", 16.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblCurrent.ForeColor = System.Drawing.Color.White;
            this.LblCurrent.Location = new System.Drawing.Point(5, 19);
            this.LblCurrent.Margin = new System.Windows.Forms.Padding(0);
            this.LblCurrent.Name = "LblCurrent";
            this.LblCurrent.Size = new System.Drawing.Size(169, 33);
            this.LblCurrent.TabIndex = 2;
            this.LblCurrent.Text = "##.### UU";
            this.LblCurrent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // cmsUnitFormat
            // 
            this.cmsUnitFormat.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.cmsUnitFormat.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.dummyToolStripMenuItem});
            this.cmsUnitFormat.Name = "cmsUnitFormat";
            this.cmsUnitFormat.Size = new System.Drawing.Size(129, 28);
            // 
            // dummyToolStripMenuItem
            // 
            this.dummyToolStripMenuItem.Name = "dummyToolStripMenuItem";
            this.dummyToolStripMenuItem.Size = new System.Drawing.Size(128, 24);
            this.dummyToolStripMenuItem.Text = "dummy";
            // 
            // Multimeter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ContextMenuStrip = this.cmsUnitFormat;
            this.Controls.Add(this.GrpValue);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "Multimeter";
            this.Size = new System.Drawing.Size(375, 81);
            this.GrpValue.ResumeLayout(false);
            this.GrpValue.PerformLayout();
            this.cmsUnitFormat.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox GrpValue;
        private System.Windows.Forms.Label CapMax;
        private System.Windows.Forms.Label CapMin;
        private System.Windows.Forms.Label LblMax;
        private System.Windows.Forms.Label LblMin;
        private System.Windows.Forms.Label LblCurrent;
        private System.Windows.Forms.ContextMenuStrip cmsUnitFormat;
        private System.Windows.Forms.ToolStripMenuItem dummyToolStripMenuItem;
    }
}
