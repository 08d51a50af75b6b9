namespace OBDEREN2947_8_9_GUI {
    partial class FormMain {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.MenuStripMain = new System.Windows.Forms.MenuStrip();
            this.MenuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.saveLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setDefaultLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.getDefaultLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resetDefaultLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dc590Restart = new System.Windows.Forms.ToolStripMenuItem();
            this.munBinIFRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.restartExpert = new System.Windows.Forms.ToolStripMenuItem();
            this.currentRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuTools = new System.Windows.Forms.ToolStripMenuItem();
            this.setupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tBCCalculatorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripTextBoxNum = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateTimeToolStripTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.reportLSBsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportLSBsVarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportLSBsGenericToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportBitMasksToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportRegistersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStripMain = new System.Windows.Forms.StatusStrip();
            this.lableConnected = new System.Windows.Forms.ToolStripStatusLabel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.multimeterSlots = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimeterCET1 = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimeterCET2 = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimeterT = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimetersFast = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimeterIVP0 = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.alerts = new OBDEREN.Controls.Alerts.Alerts();
            this.mainOpCtrl = new MainCtrl();
            this.MenuStripMain.SuspendLayout();
            this.statusStripMain.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // MenuStripMain
            // 
            this.MenuStripMain.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.MenuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuFile,
            this.MenuTools,
            this.viewToolStripMenuItem,
            this.MenuHelp});
            this.MenuStripMain.Location = new System.Drawing.Point(0, 0);
            this.MenuStripMain.Name = "MenuStripMain";
            resources.ApplyResources(this.MenuStripMain, "MenuStripMain");
            // 
            // MenuFile
            // 
            this.MenuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem1,
            this.saveLayoutToolStripMenuItem,
            this.loadLayoutToolStripMenuItem,
            this.setDefaultLayoutToolStripMenuItem,
            this.getDefaultLayoutToolStripMenuItem,
            this.resetDefaultLayoutToolStripMenuItem,
            this.toolStripSeparator2,
            this.restartToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.MenuFile.Name = "MenuFile";
            resources.ApplyResources(this.MenuFile, "MenuFile");
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            // 
            // saveLayoutToolStripMenuItem
            // 
            this.saveLayoutToolStripMenuItem.Name = "saveLayoutToolStripMenuItem";
            resources.ApplyResources(this.saveLayoutToolStripMenuItem, "saveLayoutToolStripMenuItem");
            this.saveLayoutToolStripMenuItem.Click += new System.EventHandler(this.layoutToolStripMenuItem_Click);
            // 
            // loadLayoutToolStripMenuItem
            // 
            this.loadLayoutToolStripMenuItem.Name = "loadLayoutToolStripMenuItem";
            resources.ApplyResources(this.loadLayoutToolStripMenuItem, "loadLayoutToolStripMenuItem");
            this.loadLayoutToolStripMenuItem.Click += new System.EventHandler(this.layoutToolStripMenuItem_Click);
            // 
            // setDefaultLayoutToolStripMenuItem
            // 
            this.setDefaultLayoutToolStripMenuItem.Name = "setDefaultLayoutToolStripMenuItem";
            resources.ApplyResources(this.setDefaultLayoutToolStripMenuItem, "setDefaultLayoutToolStripMenuItem");
            this.setDefaultLayoutToolStripMenuItem.Click += new System.EventHandler(this.defaultLayoutToolStripMenuItem_Click);
            // 
            // getDefaultLayoutToolStripMenuItem
            // 
            this.getDefaultLayoutToolStripMenuItem.Name = "getDefaultLayoutToolStripMenuItem";
            resources.ApplyResources(this.getDefaultLayoutToolStripMenuItem, "getDefaultLayoutToolStripMenuItem");
            this.getDefaultLayoutToolStripMenuItem.Click += new System.EventHandler(this.defaultLayoutToolStripMenuItem_Click);
            // 
            // resetDefaultLayoutToolStripMenuItem
            // 
            this.resetDefaultLayoutToolStripMenuItem.Name = "resetDefaultLayoutToolStripMenuItem";
            resources.ApplyResources(this.resetDefaultLayoutToolStripMenuItem, "resetDefaultLayoutToolStripMenuItem");
            this.resetDefaultLayoutToolStripMenuItem.Click += new System.EventHandler(this.defaultLayoutToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.dc590Restart,
            this.munBinIFRestart,
            this.restartExpert,
            this.currentRestart});
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            resources.ApplyResources(this.restartToolStripMenuItem, "restartToolStripMenuItem");
            // 
            // dc590Restart
            // 
            this.dc590Restart.Name = "dc590Restart";
            resources.ApplyResources(this.dc590Restart, "dc590Restart");
            this.dc590Restart.Click += new System.EventHandler(this.dc590Restart_Click);
            // 
            // munBinIFRestart
            // 
            this.munBinIFRestart.Name = "munBinIFRestart";
            resources.ApplyResources(this.munBinIFRestart, "munBinIFRestart");
            this.munBinIFRestart.Click += new System.EventHandler(this.munBinIFRestart_Click);
            // 
            // restartExpert
            // 
            this.restartExpert.Name = "restartExpert";
            resources.ApplyResources(this.restartExpert, "restartExpert");
            this.restartExpert.Click += new System.EventHandler(this.restartExpert_Click);
            // 
            // currentRestart
            // 
            this.currentRestart.Name = "currentRestart";
            resources.ApplyResources(this.currentRestart, "currentRestart");
            this.currentRestart.Click += new System.EventHandler(this.currentRestart_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // MenuTools
            // 
            this.MenuTools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.setupToolStripMenuItem,
            this.tBCCalculatorToolStripMenuItem,
            this.autoUpdateToolStripMenuItem,
            this.reportLSBsToolStripMenuItem,
            this.reportLSBsVarToolStripMenuItem,
            this.reportLSBsGenericToolStripMenuItem,
            this.reportBitMasksToolStripMenuItem,
            this.reportRegistersToolStripMenuItem});
            this.MenuTools.Name = "MenuTools";
            resources.ApplyResources(this.MenuTools, "MenuTools");
            // 
            // setupToolStripMenuItem
            // 
            this.setupToolStripMenuItem.Name = "setupToolStripMenuItem";
            resources.ApplyResources(this.setupToolStripMenuItem, "setupToolStripMenuItem");
            this.setupToolStripMenuItem.Click += new System.EventHandler(this.setupToolStripMenuItem_Click);
            // 
            // tBCCalculatorToolStripMenuItem
            // 
            this.tBCCalculatorToolStripMenuItem.Name = "tBCCalculatorToolStripMenuItem";
            resources.ApplyResources(this.tBCCalculatorToolStripMenuItem, "tBCCalculatorToolStripMenuItem");
            this.tBCCalculatorToolStripMenuItem.Click += new System.EventHandler(this.tBCCalculatorToolStripMenuItem_Click);
            // 
            // autoUpdateToolStripMenuItem
            // 
            this.autoUpdateToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.enableToolStripMenuItem,
            this.updateTimeToolStripTextBox,
            this.toolStripTextBoxNum,
            this.toolStripMenuItem2,
            this.toolStripMenuItem3});
            this.autoUpdateToolStripMenuItem.Name = "autoUpdateToolStripMenuItem";
            resources.ApplyResources(this.autoUpdateToolStripMenuItem, "autoUpdateToolStripMenuItem");
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // toolStripTextBoxNum
            // 
            this.toolStripTextBoxNum.Name = "toolStripTextBoxNum";
            resources.ApplyResources(this.toolStripTextBoxNum, "toolStripTextBoxNum");
            this.toolStripTextBoxNum.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.toolStripTextBoxNum.KeyDown += new System.Windows.Forms.KeyEventHandler(this.AutoUpdateNumKeyDown);
            this.toolStripTextBoxNum.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.AutoUpdateNumKeyPress);
            this.toolStripTextBoxNum.Leave += new System.EventHandler(this.AutoUpdateNumLeave);
            this.toolStripTextBoxNum.MouseDown += new System.Windows.Forms.MouseEventHandler(this.AutoUpdateNumMouseDown);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            resources.ApplyResources(this.toolStripMenuItem3, "toolStripMenuItem3");
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            resources.ApplyResources(this.viewToolStripMenuItem, "viewToolStripMenuItem");
            // 
            // enableToolStripMenuItem
            // 
            this.enableToolStripMenuItem.Checked = true;
            this.enableToolStripMenuItem.Name = "enableToolStripMenuItem";
            resources.ApplyResources(this.enableToolStripMenuItem, "enableToolStripMenuItem");
            this.enableToolStripMenuItem.Checked = true;
            // 
            // updateTimeToolStripTextBox
            // 
            this.updateTimeToolStripTextBox.Name = "updateTimeToolStripTextBox";
            resources.ApplyResources(this.updateTimeToolStripTextBox, "updateTimeToolStripTextBox");
            // 
            // reportLSBsToolStripMenuItem
            // 
            this.reportLSBsToolStripMenuItem.Name = "reportLSBsToolStripMenuItem";
            resources.ApplyResources(this.reportLSBsToolStripMenuItem, "reportLSBsToolStripMenuItem");
            this.reportLSBsToolStripMenuItem.Click += new System.EventHandler(this.reportLSBsToolStripMenuItem_Click);
            // 
            // reportLSBsVarToolStripMenuItem
            // 
            this.reportLSBsVarToolStripMenuItem.Name = "reportLSBsVarToolStripMenuItem";
            resources.ApplyResources(this.reportLSBsVarToolStripMenuItem, "reportLSBsVarToolStripMenuItem");
            this.reportLSBsVarToolStripMenuItem.Click += new System.EventHandler(this.reportLSBsVarToolStripMenuItem_Click);
            // 
            // reportLSBsGenericToolStripMenuItem
            // 
            this.reportLSBsGenericToolStripMenuItem.Name = "reportLSBsGenericToolStripMenuItem";
            resources.ApplyResources(this.reportLSBsGenericToolStripMenuItem, "reportLSBsGenericToolStripMenuItem");
            this.reportLSBsGenericToolStripMenuItem.Click += new System.EventHandler(this.reportLSBsGenericToolStripMenuItem_Click);
            // 
            // reportBitMasksToolStripMenuItem
            // 
            this.reportBitMasksToolStripMenuItem.Name = "reportBitMasksToolStripMenuItem";
            resources.ApplyResources(this.reportBitMasksToolStripMenuItem, "reportBitMasksToolStripMenuItem");
            this.reportBitMasksToolStripMenuItem.Click += new System.EventHandler(this.reportBitMasksToolStripMenuItem_Click);
            // 
            // reportRegistersToolStripMenuItem
            // 
            this.reportRegistersToolStripMenuItem.Name = "reportRegistersToolStripMenuItem";
            resources.ApplyResources(this.reportRegistersToolStripMenuItem, "reportRegistersToolStripMenuItem");
            this.reportRegistersToolStripMenuItem.Click += new System.EventHandler(this.reportRegistersToolStripMenuItem_Click);
            // 
            // MenuHelp
            // 
            this.MenuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuItemAbout});
            this.MenuHelp.Name = "MenuHelp";
            resources.ApplyResources(this.MenuHelp, "MenuHelp");
            // 
            // MenuItemAbout
            // 
            this.MenuItemAbout.Name = "MenuItemAbout";
            resources.ApplyResources(this.MenuItemAbout, "MenuItemAbout");
            this.MenuItemAbout.Click += new System.EventHandler(this.MenuItemAboutClick);
            // 
            // statusStripMain
            // 
            this.statusStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lableConnected});
            resources.ApplyResources(this.statusStripMain, "statusStripMain");
            this.statusStripMain.Name = "statusStripMain";
            // 
            // lableConnected
            // 
            this.lableConnected.BorderSides = ((System.Windows.Forms.ToolStripStatusLabelBorderSides)((System.Windows.Forms.ToolStripStatusLabelBorderSides.Left | System.Windows.Forms.ToolStripStatusLabelBorderSides.Bottom)));
            this.lableConnected.Name = "lableConnected";
            resources.ApplyResources(this.lableConnected, "lableConnected");
            this.lableConnected.Spring = true;
            this.lableConnected.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.multimeterSlots);
            this.flowLayoutPanel1.Controls.Add(this.multimeterCET1);
            this.flowLayoutPanel1.Controls.Add(this.multimeterCET2);
            this.flowLayoutPanel1.Controls.Add(this.multimeterT);
            this.flowLayoutPanel1.Controls.Add(this.multimetersFast);
            this.flowLayoutPanel1.Controls.Add(this.multimeterIVP0);
            this.flowLayoutPanel1.Controls.Add(this.alerts);
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // multimeterSlots
            // 
            resources.ApplyResources(this.multimeterSlots, "multimeterSlots");
            this.multimeterSlots.BackColor = System.Drawing.SystemColors.Control;
            this.multimeterSlots.Name = "multimeterSlots";
            this.multimeterSlots.Tag = "Multimeter: Slots";
            // 
            // multimeterCET1
            // 
            resources.ApplyResources(this.multimeterCET1, "multimeterCET1");
            this.multimeterCET1.BackColor = System.Drawing.SystemColors.Control;
            this.multimeterCET1.Name = "multimeterCET1";
            this.multimeterCET1.Tag = "Multimeter: C E<sup>T</sup>1";
            // 
            // multimeterCET2
            // 
            resources.ApplyResources(this.multimeterCET2, "multimeterCET2");
            this.multimeterCET2.BackColor = System.Drawing.SystemColors.Control;
            this.multimeterCET2.Name = "multimeterCET2";
            this.multimeterCET2.Tag = "Multimeter: C E<sup>T</sup>2";
            // 
            // multimeterT
            // 
            resources.ApplyResources(this.multimeterT, "multimeterT");
            this.multimeterT.BackColor = System.Drawing.SystemColors.Control;
            this.multimeterT.Name = "multimeterT";
            this.multimeterT.Tag = "Multimeter: Temperature";
            // 
            // multimetersFast
            // 
            resources.ApplyResources(this.multimetersFast, "multimetersFast");
            this.multimetersFast.BackColor = System.Drawing.SystemColors.Control;
            this.multimetersFast.Name = "multimetersFast";
            this.multimetersFast.Tag = "Multimeter Fast";
            // 
            // multimeterIVP0
            // 
            resources.ApplyResources(this.multimeterIVP0, "multimeterIVP0");
            this.multimeterIVP0.BackColor = System.Drawing.SystemColors.Control;
            this.multimeterIVP0.Name = "multimeterIVP0";
            this.multimeterIVP0.Tag = "Multimeter: Current, Voltage, Power";
            // 
            // alerts
            // 
            this.alerts.AllowDrop = true;
            this.alerts.BackColor = System.Drawing.SystemColors.Control;
            resources.ApplyResources(this.alerts, "alerts");
            this.alerts.Name = "alerts";
            this.alerts.Tag = "Alerts";
            // 
            // mainOpCtrl
            // 
            this.mainOpCtrl.BackColor = System.Drawing.SystemColors.Control;
            this.mainOpCtrl.Dock = System.Windows.Forms.DockStyle.Top;
            this.mainOpCtrl.Location = new System.Drawing.Point(0, 24);
            this.mainOpCtrl.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.mainOpCtrl.Name = "mainOpCtrl";
            this.mainOpCtrl.Size = new System.Drawing.Size(1181, 225);
            this.mainOpCtrl.TabIndex = 0;
            // 
            // FormMain
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.mainOpCtrl);
            this.Controls.Add(this.statusStripMain);
            this.Controls.Add(this.MenuStripMain);
            this.MainMenuStrip = this.MenuStripMain;
            this.Name = "FormMain";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.MenuStripMain.ResumeLayout(false);
            this.MenuStripMain.PerformLayout();
            this.statusStripMain.ResumeLayout(false);
            this.statusStripMain.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.MenuStrip MenuStripMain;
        private System.Windows.Forms.ToolStripMenuItem MenuFile;
        private System.Windows.Forms.ToolStripMenuItem MenuTools;
        private System.Windows.Forms.ToolStripMenuItem MenuHelp;
        private System.Windows.Forms.ToolStripMenuItem MenuItemAbout;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tBCCalculatorToolStripMenuItem;
        private OBDEREN.Controls.Alerts.Alerts alerts;
        private System.Windows.Forms.ToolStripMenuItem setupToolStripMenuItem;
        private MainCtrl mainOpCtrl;
        private System.Windows.Forms.StatusStrip statusStripMain;
        private System.Windows.Forms.ToolStripStatusLabel lableConnected;
        private OBDEREN.Controls.Multimeter.MultimeterView multimeterIVP0;
        private OBDEREN.Controls.Multimeter.MultimeterView multimeterCET1;
        private OBDEREN.Controls.Multimeter.MultimeterView multimeterT;
        private System.Windows.Forms.ToolStripMenuItem saveLayoutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loadLayoutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setDefaultLayoutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem getDefaultLayoutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem autoUpdateToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripTextBox updateTimeToolStripTextBox;
        private System.Windows.Forms.ToolStripMenuItem enableToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem resetDefaultLayoutToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private OBDEREN.Controls.Multimeter.MultimeterView multimeterCET2;
        private System.Windows.Forms.ToolStripMenuItem reportLSBsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem reportRegistersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem reportLSBsGenericToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem reportLSBsVarToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem reportBitMasksToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem dc590Restart;
        private System.Windows.Forms.ToolStripMenuItem munBinIFRestart;
        private System.Windows.Forms.ToolStripMenuItem restartExpert;
        private System.Windows.Forms.ToolStripMenuItem currentRestart;

    }
}
