using System.ComponentModel;
using System.Windows.Forms;

namespace OBDEREN.Controls.Console
{
    partial class ConsoleControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private RichTextBox _internalRichTextBox;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._internalRichTextBox = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // _internalRichTextBox
            // 
            this._internalRichTextBox.AcceptsTab = true;
            this._internalRichTextBox.BackColor = System.Drawing.Color.Black;
            this._internalRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._internalRichTextBox.Font = new System.Drawing.Font("Consolas", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._internalRichTextBox.ForeColor = System.Drawing.Color.White;
            this._internalRichTextBox.HideSelection = false;
            this._internalRichTextBox.Location = new System.Drawing.Point(0, 0);
            this._internalRichTextBox.MaxLength = 65535;
            this._internalRichTextBox.Name = "_internalRichTextBox";
            this._internalRichTextBox.ReadOnly = true;
            this._internalRichTextBox.Size = new System.Drawing.Size(150, 150);
            this._internalRichTextBox.TabIndex = 0;
            this._internalRichTextBox.Text = "";
            // 
            // ConsoleControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._internalRichTextBox);
            this.Name = "ConsoleControl";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
