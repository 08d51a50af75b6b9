/*
 * Builds and feeds per-IC cell-monitor displays on the main form: for each daisy-chained IC it
 * creates a plot view and a multimeter view in docked tool windows, then one channel and one meter
 * per cell, each named through AutoUpdateCellMonitorsDmmFormat. Plots and meters are held in the
 * name-keyed dictionaries _sparePlots and _spareMultimeters. The first channel or meter added sets
 * up one subscription to _allObservable; it looks up each incoming value by name and applies it on
 * _context. CellMonitorGuiUpdate writes ADCV readings straight into the meters. A view must exist
 * before channels or meters are added to it, and the active tool window is saved before and
 * restored after each IC's views are built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Forms;
using System.Reactive.Disposables;
using OBDEREN.Controls.Multimeter;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;
using OBDEREN.Common.Utils;
using OBDEREN.MixedSignalDevices;
using SourceGrid;
using SourceGrid.Cells;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.DataModels;
using OBDEREN;
using OBDEREN.Testbench;
using WeifenLuo.WinFormsUI.Docking;
using OBDEREN.Controls.Plots;

namespace OBDEREN2947_8_9_GUI
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Spreads one flat ADCV result array over the per-cell meters. The IC boundary is found by
        /// a missing meter name rather than a known cell count. With 12 meters per IC, index 12
        /// looks up (0,12), misses, and moves on to (1,0).
        /// </summary>
        public void CellMonitorGuiUpdate(ObsVal<OBDEREN2947_8_9.CmdCode68xx, double[]> val)
        {
            // Other command codes and empty results leave the meters unchanged.
            if (val.Name != OBDEREN2947_8_9.CmdCode68xx.ADCV || (double[])val.Val == null)
                return;

            int ic = 0; ;
            int cell = 0;
            foreach (double d in (double[])val.Val)
            {
                string dmmName = string.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, ic, cell);

                Multimeter dmm;
                if (!_spareMultimeters.TryGetValue(dmmName, out dmm))
                {
                    ic += 1;
                    cell = 0;
                    dmmName = string.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, ic, cell);
                    // When the first cell of the next IC also has no meter, the remaining values
                    // are dropped.
                    if (!_spareMultimeters.TryGetValue(dmmName, out dmm))
                        return;
                }

                dmm.Value = d;
                cell += 1;
            }
        }

    #region Plot Methods

    /// <summary>
    /// Creates a Scope for plotViewName once; a name already present returns at once, so repeated
    /// calls add no second view or window.
    /// </summary>
    public void AddPlotView(string plotViewName, string plotViewTitle)
    {
      if (_sparePlotViews == null)
        _sparePlotViews = new Dictionary<string, Scope>();

      if (_sparePlotViews.ContainsKey(plotViewName))
        return;

      Scope plotScope = new Scope
      {
        BackColor = SystemColors.Control,
        Dock = DockStyle.Fill,
        Location = new Point(3, 16),
        Name = plotViewName,
        Size = new Size(494, 381),
        TabIndex = 0,
        Tag = plotViewTitle,
        ZoomFitAllPlotsDlgt = ZoomFitAllPlots
      };

      // Registered before FillDockPanel, which reads _controlsInsideToolWindows; the lookup of
      // plotScope further down relies on a tool window having been made for it there.
      _sparePlotViews[plotViewName] = plotScope;

      flowLayoutPanel1.Controls.Add(plotScope);

      plotScope.PlotControl.SetOrAddAxis("Time", "s", "t", "Bottom", PlotCtrl.AxisType.Linear, "F3");
      plotScope.PlotControl.SetOrAddAxis(plotViewTitle, "V", "V", "Left", PlotCtrl.AxisType.Linear, "g3");

      plotScope.PlotControl.EnableAutoRefresh = true;
      // On CSV export, "_m" in each key is replaced by "_".
      plotScope.PlotControl.CSVExportKeyManipulation = (key) => key.Replace("_m", "_");

        plotScope.PlotControl.RemoveThreshhMenuItem();
        plotScope.PlotControl.RemoveTrackersMenuItem();

        plotScope.PlotControl.AddExportAllContextMenuEntry();

      #region Populate Dock Panel with Content

      FillDockPanel();

      #region ToolStripMenu

      // this insures that a menu is added just once
      var dropDownMenus = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, plotScope);
      // A menu item whose text equals plotViewTitle means this view's menu is already present, so
      // nothing is appended.
      ToolStripItem[] toAppend = viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>().Any(dropDownItem => dropDownItem.Text == plotViewTitle) ? null : dropDownMenus;
      if (toAppend != null) viewToolStripMenuItem.DropDownItems.AddRange(toAppend);

      #endregion

      // Showing and activating the window makes the new view the active content; callers that loop
      // over ICs bracket this with DockPanelStoreActiveContent and DockPanelRestoreActiveContent.
      ToolWindow tw = _controlsInsideToolWindows[plotScope];
      tw.Show(_dockPanel);
      tw.DockState = tw.VisibleState;
      tw.BringToFront();
      tw.Activate();

      #endregion

      ResumeLayout(true);
    }

    public bool HasPlotChannel(string plotName)
    {
      return _sparePlots != null && _sparePlots.ContainsKey(plotName);
    }

    /// <summary>
    /// Adds a channel only when its view already exists and the name is new. The first channel of a
    /// view is visible and later ones start hidden.
    /// </summary>
    public void AddPlotChannel(string plotViewName, string plotName, string plotTitle)
    {
      Scope plotScope;
      if (!_sparePlotViews.TryGetValue(plotViewName, out plotScope))
        return;

      if (_sparePlots == null)
        _sparePlots = new Dictionary<string, Scope>();

      if (_sparePlots.ContainsKey(plotName))
        return;

      bool visible = (plotScope.PlotControl.ChannelCount == 0);

      plotScope.PlotControl.SetOrAddChannel(plotTitle, plotName, "V", "t", PlotCtrl.LineSeriesType.Circular);
      plotScope.PlotControl.SetXAxisPan(plotName, true);
      plotScope.PlotControl.SetYAxisPan(plotName, true);

      plotScope.PlotControl.SetChannelVisibility(plotName, visible);

      _sparePlots[plotName] = plotScope;

      // A single subscription serves all plot channels. It looks each value's name up in
      // _sparePlots when the value arrives, so channels added later are picked up without
      // subscribing again.
      if (_sparePlotsFilter != null)
        return;

      var sparePlotsObservable =
     _allObservable.Cast<BaseObsVal>()

       .Select(obsval =>
       {
         // Only string-named values are handled. A plain double is plotted with the value's own
         // Timestamp, while an ObjectContainer supplies both the value (Tag) and its time (Obj).
         if (obsval.NameType != typeof(string))
           return null;

         if (obsval.ValType == typeof(double))
         {
           Scope plot;
           if (!_sparePlots.TryGetValue((String)obsval.OName, out plot))
             return null;

           return (new Action(() => plot.PlotControl.UpdateChannel((string)obsval.OName, (double)obsval.OVal, obsval.Timestamp)));
         }

         if (obsval.ValType == typeof(ObjectContainer<double, DateTime>))
         {
           Scope plot;
           if (!_sparePlots.TryGetValue((String)obsval.OName, out plot))
             return null;

           var oval = (ObjectContainer<double, DateTime>)obsval.OVal;

           return new Action(() => plot.PlotControl.UpdateChannel((String)obsval.OName, oval.Tag, oval.Obj));
         }

         return (Action)null;
       })
       .Where(x => x is Action)
       .Select(x => x);

      // ObserveOn(_context) runs the plot update on that context; the subscription goes into
      // _compDisp so that disposing it stops the updates.
      _sparePlotsFilter = sparePlotsObservable
         .ObserveOn(_context)
         .Subscribe(x =>
         {
           x();
         });

      _compDisp.Add(_sparePlotsFilter);
    }

    #endregion Plot Methods

        /// <summary>
        /// For each IC index ic, view "IC{ic}" is titled with ic+1, so IC0 is shown as "IC1 Cells
        /// Plot", and its cells are numbered from 1.
        /// </summary>
        public void CellMonitorAddPlots()
        {
            var celllCunt = _obderen294X.CellMonitorCellCount;

            for (int ic = 0; ic < _obderen294X.IsoDaisyChainLength68xx; ic++)
            {
                DockPanelStoreActiveContent();

                String plotViewName = "IC" + ic.ToString();
                AddPlotView(plotViewName, "IC" + (ic+1).ToString() + " Cells Plot");

                for (int cell = 0; cell < celllCunt; cell++)
                {
                    var dmmName = string.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, ic, cell);

                    // Channels that already exist are skipped, so calling this again does not
                    // duplicate them.
                    if(!HasPlotChannel(dmmName))
                        AddPlotChannel(plotViewName, dmmName, @"Cell " + (cell + 1).ToString());
                }

                DockPanelRestoreActiveContent();
            }
        }

    #region DockPanel Methods

    public void DockPanelStoreActiveContent()
    {
      IDockContent activeContent = _dockPanel.ActiveContent;

      // Becomes null when the active content is not a ToolWindow, and restoring then does nothing.
      _dockPanelActiveTwdw = activeContent as ToolWindow;
    }

    public void DockPanelRestoreActiveContent()
    {
      // Nothing is done if nothing was stored or the stored window is still active.
      if (_dockPanelActiveTwdw == null || _dockPanelActiveTwdw == _dockPanel.ActiveContent)
        return;

      _dockPanelActiveTwdw.Show(_dockPanel);
      _dockPanelActiveTwdw.DockState = _dockPanelActiveTwdw.VisibleState;
      _dockPanelActiveTwdw.BringToFront();
      _dockPanelActiveTwdw.Activate();
    }

    #endregion DockPanel Methods

    #region Multimeter Methods

    /// <summary>
    /// Builds one meter view per IC and one meter per cell, reusing meters that already exist, and
    /// then turns on the CellMonitors auto-update group.
    /// </summary>
    public void CellMonitorAddMultimeters()
    {
        var celllCunt = _obderen294X.CellMonitorCellCount;

            for (int ic = 0; ic < _obderen294X.IsoDaisyChainLength68xx; ic++)
            {
                DockPanelStoreActiveContent();

                String dmmViewName = "IC" + ic.ToString();
                AddMultimeterView(dmmViewName, "IC" + (ic + 1).ToString() + " Cell Voltages");

                for (int cell = 0; cell < celllCunt; cell++)
                {
                    var dmmName = string.Format(_obderen294X.AutoUpdateCellMonitorsDmmFormat, ic, cell);
                    if (GetMultimeter(dmmName) == null)
                    {
                        var dmm = AddMultimeter(dmmViewName, dmmName, @"Cell " + (cell + 1).ToString());
                        dmm.SetUnit(0, "V", 1, 6, 0.0001);
                    }
                }
                
                DockPanelRestoreActiveContent();
            }

            // Enable auto-update of DC2814A cell measuremnts if available
            if (_obderen294X.IsoDaisyChainLength68xx > 0)
            {
                // Finds the menu item mapped to the CellMonitors auto-update group, or null when
                // no such item exists.
                var tsmAutoUpdate = _toolStripAutoUpdateDict.Where(kv => kv.Value == OBDEREN2947_8_9.AutoUpdateGroups.CellMonitors).Select(kv => kv.Key).FirstOrDefault();

                if (tsmAutoUpdate != null && tsmAutoUpdate.Checked == false)
                {
                    // The click handler is called as if the item were clicked;
                    // enableToolStripMenuItem.Checked is saved and written back so that it ends as
                    // it was before the click.
                    var enable = enableToolStripMenuItem.Checked;
                    autoUpdateGroupsToolStripMenuItem_Click(tsmAutoUpdate, null);
                    enableToolStripMenuItem.Checked = enable;
                }
            }
        }

    /// <summary>
    /// Returns null both before any meter exists and for unknown names.
    /// </summary>
    public Multimeter GetMultimeter(string dmmName)
    {
      Multimeter dmm;

      if (_spareMultimeters != null && _spareMultimeters.TryGetValue(dmmName, out dmm))
        return dmm;

      return null;
    }

    /// <summary>
    /// Returns null when the view is missing, and returns the meter already registered under
    /// dmmName instead of adding a second one.
    /// </summary>
    public Multimeter AddMultimeter(string dmmViewName, string dmmName, string dmmTitle)
    {
      Multimeter spareMultimeter;
      MultimeterView dmmView;

      if (!_spareMultimeterViews.TryGetValue(dmmViewName, out dmmView))
        return null;

      if (_spareMultimeters == null)
        _spareMultimeters = new Dictionary<string, Multimeter>();

      if (_spareMultimeters.TryGetValue(dmmName, out spareMultimeter))
        return spareMultimeter;

      int dmmIndex = dmmView.AddMultimeter(dmmTitle, false);

      spareMultimeter = dmmView.GetMultimeter(dmmIndex);

      spareMultimeter.DisplayForeColor = Color.White;
      spareMultimeter.DisplayBackColor = Color.Blue;

      _spareMultimeters[dmmName] = spareMultimeter;
      // Registers the meter with the testbench background worker under "GUI_" plus its name,
      // passing InvokeRequired and Invoke so calls from the worker can be marshalled to the
      // control's thread.
      _testbench.BackgrWorker.AddExecutionObject(string.Format(@"GUI_{0}", dmmName), spareMultimeter, () => spareMultimeter.InvokeRequired, spareMultimeter.Invoke);
      spareMultimeter.Name = dmmName;

      // As with plots, one subscription serves every meter and looks each value's name up in
      // _spareMultimeters when it arrives.
      if (_spareMultimetersFilter != null)
        return spareMultimeter;

      var spareMultimetersObservable_1 =
         _allObservable.Cast<BaseObsVal>()

           .Select(obsval =>
           {
             if (obsval.NameType != typeof(string))
               return null;

             if (obsval.ValType == typeof(double))
             {
               Multimeter dmm;
               if (!_spareMultimeters.TryGetValue((String)obsval.OName, out dmm))
                 return null;

               return new Action(() => dmm.Value = (double)obsval.OVal);
             }

             if (obsval.ValType == typeof(ObjectContainer<double, DateTime>))
             {
               Multimeter dmm;
               if (!_spareMultimeters.TryGetValue((String)obsval.OName, out dmm))
                 return null;

               var oval = (ObjectContainer<double, DateTime>)obsval.OVal;

               // For an ObjectContainer only the value (Tag) is shown; its time (Obj) is not used
               // here.
               return new Action(() => dmm.Value = oval.Tag);
             }

             return (Action)null;
           })
           .Where(x => x != null)
           .Select(x => x);

      _spareMultimetersFilter = spareMultimetersObservable_1
         .ObserveOn(_context)
         .Subscribe(x =>
         {
           x();
         });

      _compDisp.Add(_spareMultimetersFilter);

      return spareMultimeter;
    }

    #endregion Multimeter Methods
    }
}
