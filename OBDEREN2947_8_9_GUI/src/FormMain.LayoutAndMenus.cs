/*
 * Saves, loads and resets the docking layout of the main form, and handles the menu items for
 * reports and restarts. Every layout load goes through UpdateLayoutFromStream, which resets the
 * dock panel and rebuilds it from XML. GetContentFromPersistString maps each saved entry back to
 * an existing tool window, and then FillDockPanel runs. A layout can come from a file the user
 * picks, from defaultLayout.xml in the app folder, or from an embedded resource chosen by the
 * device derivate. Report items show text from _obderen294X in _infoBox, and restart items fill
 * _restartArgs and then close the form.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls;
using OBDEREN.Controls.Console;
using OBDEREN.Controls.Grids;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Controls.Plots;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN2947_8_9_GUI.Resources;
using WeifenLuo.WinFormsUI.Docking;
using OBDEREN.Testbench;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using SourceGrid.Cells.Editors;

namespace OBDEREN2947_8_9_GUI
{
    public partial class FormMain : Form
    {

        /// <summary>
        /// Callback for LoadFromXml that splits the persist string on ';'. Field 1 is matched
        /// against the tool window caption, field 2 against the full type name of the control, and
        /// an optional field 4 carries Scope visibility. The string needs at least three fields, or
        /// indexing throws IndexOutOfRangeException. With four fields, such as "a;Main;T;b",
        /// extraArg becomes "". Returning null leaves the saved entry without content.
        /// </summary>
        private IDockContent GetContentFromPersistString(string persistString)
        {
            string[] parsedStrings = persistString.Split(';');
            string docText = parsedStrings[1];                
            string ctrlName = parsedStrings[2];
            string extraArg = parsedStrings.Length > 4 ? parsedStrings[4] : "";
            // The first entry whose caption and control type both match wins, so a duplicate pair
            // returns the one met first in enumeration order.
            foreach (var kvPair in _controlsInsideToolWindows)
            {
                Control ctrl = kvPair.Key;
                ToolWindow tw = kvPair.Value;
                string twText = tw.Text;
                string ctrlType = ctrl.GetType().ToString();
                if (ctrlName == ctrlType && docText == twText)
                {
                    // Only a Scope main control gets the extra argument.
                    Scope scp = tw.GetMainControl() as Scope;
                    if (scp != null)
                        try
                        {
                            scp.SetVisibilityFromString(extraArg);
                        }
                        catch (Exception exc)
                        {
                            _testbench.PublishMessage(MsgType.Error, exc.CombineAllExceptions());
                        }
                    return tw;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the string to a stream and loads it through UpdateLayoutFromStream.
        /// </summary>
        public void UpdateLayoutFromString(string s, bool resumePerformeLayout = true)
        {
            UpdateLayoutFromStream(s.ToUnicodeStreamReader(), resumePerformeLayout);
        }

        /// <summary>
        /// Opens the file for reading and loads it through UpdateLayoutFromStream; a missing file
        /// throws here before the panel is reset.
        /// </summary>
        public void UpdateLayoutFromFile(string path, bool resumePerformeLayout = true)
        {
            UpdateLayoutFromStream(File.OpenRead(path), resumePerformeLayout);
        }

        /// <summary>
        /// The panel is reset before layout is suspended. A failed XML load is published as an
        /// error instead of thrown, and FillDockPanel runs whether or not the load succeeded.
        /// </summary>
        public void UpdateLayoutFromStream(Stream s, bool resumePerformeLayout = true)
        {
            ResetDockPanel();
            this._dockPanel.SuspendLayout();
            try
            {
                this._dockPanel.LoadFromXml(s, GetContentFromPersistString);
            }
            catch (Exception exc)
            {
                _testbench.PublishMessage(MsgType.Error, exc.CombineAllExceptions());
            }
            FillDockPanel();
            // When resumePerformeLayout is false, the panel stays suspended and the caller must
            // call ResumeLayout and PerformLayout itself.
            if (!resumePerformeLayout) return;
            this._dockPanel.ResumeLayout(false);
            this._dockPanel.PerformLayout();
        }
 
        /// <summary>
        /// Shared handler for both the save and the open layout items, where the sender decides
        /// which. Each dialog is created once and cached in _saveFile or _openFile, so it keeps its
        /// last folder between uses.
        /// </summary>
        private void layoutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FileDialog openLayoutFile;
            var save = false;
            if (sender == saveLayoutToolStripMenuItem)
            {
                if (_saveFile == null) _saveFile = new SaveFileDialog();
                openLayoutFile = _saveFile;
                save = true;
            }
            else
            {
                if (_openFile == null) _openFile = new OpenFileDialog();
                openLayoutFile = _openFile;
            }

            // Tag marks that the one-time setup has run, so a later click does not overwrite the
            // filter and index the user last chose.
            if (openLayoutFile.Tag == null)
            {
                openLayoutFile.RestoreDirectory = true;
                openLayoutFile.FilterIndex = 1;
                openLayoutFile.InitialDirectory = Application.ExecutablePath;
                openLayoutFile.Filter = @"Layout XML files (*.xml)|*.xml|All files (*.*)|*.*";
                openLayoutFile.Tag = true;
            }

            if (openLayoutFile.ShowDialog() != DialogResult.OK) return;
            var path = openLayoutFile.FileName;
            // Saving writes the current panel as XML and never reloads it.
            if (save)
            {
                _dockPanel.SaveAsXml(path);
                return;
            }
            // A chosen path that does not exist is ignored without any message.
            if (File.Exists(path)) UpdateLayoutFromFile(path);
        }

        /// <summary>
        /// Maps the set, reset and get default layout items to the Save, Reset and Load actions;
        /// any other sender does nothing.
        /// </summary>
        private void defaultLayoutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (sender == setDefaultLayoutToolStripMenuItem)
            {
                InitDockpanelLayout(DefaultLayoutAction.Save);
            }
            else if (sender == resetDefaultLayoutToolStripMenuItem )
            {
                InitDockpanelLayout(DefaultLayoutAction.Reset);
            }
            else if (sender == getDefaultLayoutToolStripMenuItem )
            {
                InitDockpanelLayout(DefaultLayoutAction.Load);
            }
        }

        /// <summary>
        /// Works on defaultLayout.xml in the folder given by GetBestAppFolder. Load uses that file
        /// only if it exists; otherwise Load, like Reset, falls through to the built-in resource
        /// for the current derivate.
        /// </summary>
        private void InitDockpanelLayout(DefaultLayoutAction action, bool resumePerformeLayout = true)
        {
            string appfolder = _testbench.BackgrWorker.GetBestAppFolder();
            appfolder = System.IO.Path.Combine(appfolder, "defaultLayout.xml");
            if (action == DefaultLayoutAction.Save)
            {
                   // Overwrites any earlier saved default with the current arrangement.
                   _dockPanel.SaveAsXml(appfolder);
            }
            else if (action == DefaultLayoutAction.Load && File.Exists(appfolder))
            {
                UpdateLayoutFromFile(appfolder, resumePerformeLayout);
            }
            else
            {
                // Reached for Reset, and for Load when no saved file exists.
                Stream layoutFromResource = null;
                // OBDEREN2948 has no built-in layout, and the switch has no default. In those cases
                // the method returns early, and on Reset the saved file is not deleted.
                switch (_obderen294X.Derivate)
                {
                    case OBDEREN2947_8_9.Derivates.OBDEREN2947:
                        layoutFromResource = Resources2947_8_9.defaultLayout2947.ToUnicodeStreamReader();
                        break;
                    case OBDEREN2947_8_9.Derivates.OBDEREN2948:
                        layoutFromResource = null;
                        break;
                    case OBDEREN2947_8_9.Derivates.OBDEREN2949:
                        layoutFromResource = Resources2947_8_9.defaultLayout2949.ToUnicodeStreamReader();
                        break;
                }
                if(layoutFromResource == null)return;
                UpdateLayoutFromStream(layoutFromResource, resumePerformeLayout);
                // Deleting the saved file after a Reset makes a later Load fall back to the
                // built-in layout. The deletion runs only after the resource layout has been
                // applied.
                if (action == DefaultLayoutAction.Reset && File.Exists(appfolder))
                {
                    File.Delete(appfolder);                
                }
            }
        }

        /// <summary>
        /// Replaces the whole current layout with the CellMonitorsLayout resource; it resets the
        /// panel like any other load.
        /// </summary>
        public void UpdateLayoutForCellMonitors()
        {
            UpdateLayoutFromString(Resources2947_8_9.CellMonitorsLayout);
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
           Close();
        }

        private void reportLSBsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The fixed-width font keeps the columns of the report text aligned.
            this._infoBox.FixedWidthFont = true;
            this._infoBox.ShowDialog("LSB Report", _obderen294X.ReportLSBs(OBDEREN2947_8_9.ReportLSBsType.FixedMacros));
        }

        private void reportRegistersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this._infoBox.FixedWidthFont = true;
            // The register report joins three sections, registers then atoms then atom
            // sub-registers, separated by newlines. Each call passes true as the second argument.
            var report = _obderen294X.ReportRegisters(OBDEREN2947_8_9.RegReportType.RegistersOnly, true);
            report += Environment.NewLine + _obderen294X.ReportRegisters(OBDEREN2947_8_9.RegReportType.AtomsOnly, true);
            report += Environment.NewLine + _obderen294X.ReportRegisters(OBDEREN2947_8_9.RegReportType.AtomSubRegistersOnly, true);
            this._infoBox.ShowDialog("Register Report", report);
        }

        private void reportLSBsGenericToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this._infoBox.FixedWidthFont = true;
            this._infoBox.ShowDialog("Generic LSB Report", _obderen294X.ReportLSBs(OBDEREN2947_8_9.ReportLSBsType.GenericMacros));

        }

        private void reportLSBsVarToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this._infoBox.FixedWidthFont = true;
            this._infoBox.ShowDialog("Variable LSB Report", _obderen294X.ReportLSBs(OBDEREN2947_8_9.ReportLSBsType.Variable));

        }

        private void reportBitMasksToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this._infoBox.FixedWidthFont = true;
            // Shows the bit mask report in the same fixed-width info box as the other reports.
            this._infoBox.ShowDialog("Bit Mask Report", _obderen294X.ReportBitMasks(true));
        }

        private void munBinIFRestart_Click(object sender, EventArgs e)
        {
            // Does nothing unless the user answers Yes.
            if (MessageBox.Show(@"Do you want to restart the GUI for Linduino programmed to MunBinIF2949.ino? MunBinIF2949 is a GUI optimized sketch allowing faster communication to Linduino and thus to OBDEREN2949. This is especially helpful for auto fast measurement FIFO reads and plotting.", @"Restart GUI for MunBinIF2949", MessageBoxButtons.YesNo ,MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Four parameters are set: the testbench type using ComMunduinoBinIF, an Exec line
            // turning off auto-connect, expert mode on, and an empty generic attributes entry.
            _restartArgs = new []
            {
                new ObjectContainerStr<string>(TbBase.Parameters.TESTBENCH_TYPE.ToString(), "TestbenchType=\"Tba<OBDEREN2947_8_9, ComMunduinoBinIF, DC2732A_OBDEREN2949>\""),
                new ObjectContainerStr<string>(TbBase.Parameters.EXEC.ToString(), "Exec=\"Tb.AutoConnect=false;\""),
                new ObjectContainerStr<string>(TbBase.Parameters.ENABLEEXPERT.ToString(), "EnableExpert=true"),
                new ObjectContainerStr<string>(TbBase.Parameters.GENERICATRIBUTES.ToString(), "")
            };
            // Closing the form is what triggers the restart with _restartArgs.
            Close();
        }

        private void currentRestart_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(@"Do you want to restart the GUI with its current configuration?", "Restart GUI", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // An empty array, as opposed to a null one, marks a restart with no changed
            // parameters.
            _restartArgs = new ObjectContainerStr<string>[0];
            Close();
        }

        private void dc590Restart_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(@"Do you want to restart the GUI for Linduino programmed to DC590B.ino? DC590B is the factory default sketch programmed to Linduino.", @"Restart GUI for DC590B", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Same parameter set as the MunBinIF restart, except the testbench type uses ComDC590.
            _restartArgs = new[]
            {
                new ObjectContainerStr<string>(TbBase.Parameters.TESTBENCH_TYPE.ToString(), "TestbenchType=\"Tba<OBDEREN2947_8_9, ComDC590, DC2732A_OBDEREN2949>\""),
                new ObjectContainerStr<string>(TbBase.Parameters.EXEC.ToString(), "Exec=\"Tb.AutoConnect=false;\""),
                new ObjectContainerStr<string>(TbBase.Parameters.ENABLEEXPERT.ToString(), "EnableExpert=true"),
                new ObjectContainerStr<string>(TbBase.Parameters.GENERICATRIBUTES.ToString(), "")
            };
            Close();
        }

        private void restartExpert_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(@"Do you want to restart the GUI with its current configuration but Expert mode enabled?", "Restart GUI Expert", MessageBoxButtons.YesNo, MessageBoxIcon.Question) !=
                DialogResult.Yes) return;
            // Omits the testbench type entry. It sets only auto-connect off, expert mode on and
            // empty generic attributes.
            _restartArgs = new[]
            {
                new ObjectContainerStr<string>(TbBase.Parameters.EXEC.ToString(), "Exec=\"Tb.AutoConnect=false;\""),
                new ObjectContainerStr<string>(TbBase.Parameters.ENABLEEXPERT.ToString(), "EnableExpert=true"),
                new ObjectContainerStr<string>(TbBase.Parameters.GENERICATRIBUTES.ToString(), "")
            };
            // Closing the form starts the restart with these arguments.
            Close();
        }
    }
}
