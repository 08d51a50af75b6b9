namespace OBDEREN.Controls.Alerts
{
    public partial class Alerts
    {
        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        SourceGrid.Grid AlertsGrid;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AlertsGrid = new SourceGrid.Grid();
            this.ButtonWrite = new System.Windows.Forms.Button();
            this.ButtonRead = new System.Windows.Forms.Button();
            this.ButtonReset = new System.Windows.Forms.Button();
            this.BottomPanel = new System.Windows.Forms.Panel();
            this.BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // AlertsGrid
            // 
            this.AlertsGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.AlertsGrid.EnableSort = false;
            this.AlertsGrid.Location = new System.Drawing.Point(0, 0);
            this.AlertsGrid.Name = "AlertsGrid";
            this.AlertsGrid.OptimizeMode = SourceGrid.CellOptimizeMode.ForRows;
            this.AlertsGrid.SelectionMode = SourceGrid.GridSelectionMode.Cell;
            this.AlertsGrid.Size = new System.Drawing.Size(647, 502);
            this.AlertsGrid.TabIndex = 9;
            this.AlertsGrid.TabStop = true;
            this.AlertsGrid.ToolTipText = "";
            // 
            // ButtonWrite
            // 
            this.ButtonWrite.Location = new System.Drawing.Point(135, 3);
            this.ButtonWrite.Name = "ButtonWrite";
            this.ButtonWrite.Size = new System.Drawing.Size(60, 23);
            this.ButtonWrite.TabIndex = 11;
            this.ButtonWrite.Text = "Write";
            this.ButtonWrite.UseVisualStyleBackColor = true;
            this.ButtonWrite.Click += new System.EventHandler(this.Button_Click);
            // 
            // ButtonRead
            // 
            this.ButtonRead.Location = new System.Drawing.Point(69, 3);
            this.ButtonRead.Name = "ButtonRead";
            this.ButtonRead.Size = new System.Drawing.Size(60, 23);
            this.ButtonRead.TabIndex = 11;
            this.ButtonRead.Text = "Read Registers";
            this.ButtonRead.UseVisualStyleBackColor = true;
            this.ButtonRead.Click += new System.EventHandler(this.Button_Click);
            // 
            // ButtonReset
            // 
            this.ButtonReset.Location = new System.Drawing.Point(3, 3);
            this.ButtonReset.Name = "ButtonReset";
            this.ButtonReset.Size = new System.Drawing.Size(60, 23);
            this.ButtonReset.TabIndex = 11;
            this.ButtonReset.Text = "Clear Icons";
            this.ButtonReset.UseVisualStyleBackColor = true;
            this.ButtonReset.Click += new System.EventHandler(this.Button_Click);
            // 
            // BottomPanel
            // 
            this.BottomPanel.AutoScroll = true;
            this.BottomPanel.Controls.Add(this.ButtonWrite);
            this.BottomPanel.Controls.Add(this.ButtonReset);
            this.BottomPanel.Controls.Add(this.ButtonRead);
            this.BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomPanel.Location = new System.Drawing.Point(0, 502);
            this.BottomPanel.Margin = new System.Windows.Forms.Padding(0);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new System.Drawing.Size(647, 29);
            this.BottomPanel.TabIndex = 12;
            // 
            // Alerts
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.Controls.Add(this.AlertsGrid);
            this.Controls.Add(this.BottomPanel);
            this.Name = "Alerts";
            this.Size = new System.Drawing.Size(647, 531);
            this.BottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.Button ButtonReset;
        private System.Windows.Forms.Button ButtonWrite;
        private System.Windows.Forms.Button ButtonRead;
        private System.Windows.Forms.Panel BottomPanel;
    }
}
