/*
 * Holds texts the GUI loads as data: three dock layouts in DockPanel XML, one expert command
 * script and three mode texts that are null. Each property is expression-bodied, so every read
 * returns the same constant. In the layouts, every top-level Content has an ID and a PersistString
 * of three ';'-separated parts: the window class, the window text and the view type. Each Pane
 * lists those contents again by RefID, and each DockWindow nests panes by RefID, so renumbering
 * one level means updating the references in the others. The cell-monitor layout holds only the
 * IC1 plot, as a document, and the IC1 cell voltages, docked left.
 */
namespace OBDEREN2947_8_9_GUI.Resources
{
    /// <summary>
    /// Built-in dock layouts (DockPanel.SaveAsXml format; FormMain.GetContentFromPersistString finds
    /// the windows by text and view type) and the cell monitor commands.
    /// </summary>
    internal static class Resources2947_8_9
    {
        // The texts that unlock the extended and expert modes are hidden resources of the product
        // and are not part of this source: they hold no text, so no typed string unlocks anything.
        internal static string EnableExtendedHiddenText => null;
        /// <summary>
        /// Evaluates to null on every read, as the two texts beside it do, so any comparison of
        /// typed input against it sees null rather than a string.
        /// </summary>
        internal static string EnableExtendedLinearDesigner => null;
        /// <summary>
        /// As a property rather than a field, it is evaluated at each use. Changing its expression
        /// reaches every caller, with no copy held here.
        /// </summary>
        internal static string EnableExpertHiddenText => null;

        /// <summary>Multimeters left, plots and register map in the middle, alerts and console below.</summary>
        internal static string defaultLayout2947 => @"<?xml version=""1.0"" encoding=""utf-16""?>
<DockPanel FormatVersion=""1.0"" DockLeftPortion=""0.3"" DockRightPortion=""0.25"" DockTopPortion=""0.25"" DockBottomPortion=""0.3"">
  <Contents Count=""10"">
    <Content ID=""0"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: Current, Voltage, Power;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""1"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: C E&lt;sup&gt;T&lt;/sup&gt;1;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""2"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: C E&lt;sup&gt;T&lt;/sup&gt;2;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""3"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: Temperature;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""4"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Plot: Curr., Volt., Pwr, Temp.;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""5"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Plot: Charge, Energy;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""6"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Register Map;SourceGrid.Grid"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""7"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Alerts;OBDEREN.Controls.Alerts.Alerts"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""8"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Expert console;System.Windows.Forms.Panel"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""9"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Expert Commands;System.Windows.Forms.TabControl"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
  </Contents>
  <Panes Count=""3"">
    <Pane ID=""0"" DockState=""DockLeft"" ActiveContent=""0"">
      <Contents Count=""4"">
        <Content ID=""0"" RefID=""0"" />
        <Content ID=""1"" RefID=""1"" />
        <Content ID=""2"" RefID=""2"" />
        <Content ID=""3"" RefID=""3"" />
      </Contents>
    </Pane>
    <Pane ID=""1"" DockState=""Document"" ActiveContent=""4"">
      <Contents Count=""3"">
        <Content ID=""0"" RefID=""4"" />
        <Content ID=""1"" RefID=""5"" />
        <Content ID=""2"" RefID=""6"" />
      </Contents>
    </Pane>
    <Pane ID=""2"" DockState=""DockBottom"" ActiveContent=""7"">
      <Contents Count=""3"">
        <Content ID=""0"" RefID=""7"" />
        <Content ID=""1"" RefID=""8"" />
        <Content ID=""2"" RefID=""9"" />
      </Contents>
    </Pane>
  </Panes>
  <DockWindows>
    <DockWindow ID=""0"" DockState=""Document"" ZOrderIndex=""1"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""1"" PrevPane=""-1"" Alignment=""Right"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
    <DockWindow ID=""1"" DockState=""DockLeft"" ZOrderIndex=""4"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""0"" PrevPane=""-1"" Alignment=""Bottom"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
    <DockWindow ID=""2"" DockState=""DockRight"" ZOrderIndex=""5"">
      <NestedPanes Count=""0"" />
    </DockWindow>
    <DockWindow ID=""3"" DockState=""DockTop"" ZOrderIndex=""6"">
      <NestedPanes Count=""0"" />
    </DockWindow>
    <DockWindow ID=""4"" DockState=""DockBottom"" ZOrderIndex=""7"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""2"" PrevPane=""-1"" Alignment=""Right"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
  </DockWindows>
  <FloatWindows Count=""0"" />
</DockPanel>";

        /// <summary>
        /// Built the same way as the OBDEREN2947 layout, with 15 contents instead of 10. The slot
        /// and fast multimeters join the left pane (RefIDs 0–5). The fast channel plot, histogram
        /// and isoSPI decoder join the document pane (6–11), and the bottom pane keeps alerts and
        /// both expert windows (12–14). ActiveContent names a top-level ID, so the documents open
        /// on 6, the current and voltage plot. Text escapes such as &amp;lt;sup&amp;gt; unescape to
        /// the window text, which must match exactly. Adding a window takes a new Content with the
        /// next ID, a RefID entry in one pane, and both Count attributes raised by one.
        /// </summary>
        internal static string defaultLayout2949 => @"<?xml version=""1.0"" encoding=""utf-16""?>
<DockPanel FormatVersion=""1.0"" DockLeftPortion=""0.3"" DockRightPortion=""0.25"" DockTopPortion=""0.25"" DockBottomPortion=""0.3"">
  <Contents Count=""15"">
    <Content ID=""0"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: Current, Voltage, Power;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""1"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: Slots;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""2"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: C E&lt;sup&gt;T&lt;/sup&gt;1;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""3"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: C E&lt;sup&gt;T&lt;/sup&gt;2;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""4"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter: Temperature;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""5"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Multimeter Fast;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""6"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Plot: Curr., Volt., Pwr, Temp.;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""7"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Plot: Charge, Energy;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""8"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Plot: fast channel;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""9"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Histogram;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""10"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;isoSPI decoder;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""11"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Register Map;SourceGrid.Grid"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""12"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Alerts;OBDEREN.Controls.Alerts.Alerts"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""13"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Expert console;System.Windows.Forms.Panel"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""14"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;Expert Commands;System.Windows.Forms.TabControl"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
  </Contents>
  <Panes Count=""3"">
    <Pane ID=""0"" DockState=""DockLeft"" ActiveContent=""0"">
      <Contents Count=""6"">
        <Content ID=""0"" RefID=""0"" />
        <Content ID=""1"" RefID=""1"" />
        <Content ID=""2"" RefID=""2"" />
        <Content ID=""3"" RefID=""3"" />
        <Content ID=""4"" RefID=""4"" />
        <Content ID=""5"" RefID=""5"" />
      </Contents>
    </Pane>
    <Pane ID=""1"" DockState=""Document"" ActiveContent=""6"">
      <Contents Count=""6"">
        <Content ID=""0"" RefID=""6"" />
        <Content ID=""1"" RefID=""7"" />
        <Content ID=""2"" RefID=""8"" />
        <Content ID=""3"" RefID=""9"" />
        <Content ID=""4"" RefID=""10"" />
        <Content ID=""5"" RefID=""11"" />
      </Contents>
    </Pane>
    <Pane ID=""2"" DockState=""DockBottom"" ActiveContent=""12"">
      <Contents Count=""3"">
        <Content ID=""0"" RefID=""12"" />
        <Content ID=""1"" RefID=""13"" />
        <Content ID=""2"" RefID=""14"" />
      </Contents>
    </Pane>
  </Panes>
  <DockWindows>
    <DockWindow ID=""0"" DockState=""Document"" ZOrderIndex=""1"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""1"" PrevPane=""-1"" Alignment=""Right"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
    <DockWindow ID=""1"" DockState=""DockLeft"" ZOrderIndex=""4"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""0"" PrevPane=""-1"" Alignment=""Bottom"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
    <DockWindow ID=""2"" DockState=""DockRight"" ZOrderIndex=""5"">
      <NestedPanes Count=""0"" />
    </DockWindow>
    <DockWindow ID=""3"" DockState=""DockTop"" ZOrderIndex=""6"">
      <NestedPanes Count=""0"" />
    </DockWindow>
    <DockWindow ID=""4"" DockState=""DockBottom"" ZOrderIndex=""7"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""2"" PrevPane=""-1"" Alignment=""Right"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
  </DockWindows>
  <FloatWindows Count=""0"" />
</DockPanel>";

        /// <summary>The first chip's cell plot and cell voltages, for the views UpdateLayoutForCellMonitors follows.</summary>
        internal static string CellMonitorsLayout => @"<?xml version=""1.0"" encoding=""utf-16""?>
<DockPanel FormatVersion=""1.0"" DockLeftPortion=""0.3"" DockRightPortion=""0.25"" DockTopPortion=""0.25"" DockBottomPortion=""0.3"">
  <Contents Count=""2"">
    <Content ID=""0"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;IC1 Cells Plot;OBDEREN.Controls.Plots.Scope"" AutoHidePortion=""0.25"" IsHidden=""False"" IsFloat=""False"" />
    <Content ID=""1"" PersistString=""OBDEREN2947_8_9_GUI.ToolWindow;IC1 Cell Voltages;OBDEREN.Controls.Multimeter.MultimeterView"" AutoHidePortion=""0.3"" IsHidden=""False"" IsFloat=""False"" />
  </Contents>
  <Panes Count=""2"">
    <Pane ID=""0"" DockState=""Document"" ActiveContent=""0"">
      <Contents Count=""1"">
        <Content ID=""0"" RefID=""0"" />
      </Contents>
    </Pane>
    <Pane ID=""1"" DockState=""DockLeft"" ActiveContent=""1"">
      <Contents Count=""1"">
        <Content ID=""0"" RefID=""1"" />
      </Contents>
    </Pane>
  </Panes>
  <DockWindows>
    <DockWindow ID=""0"" DockState=""Document"" ZOrderIndex=""1"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""0"" PrevPane=""-1"" Alignment=""Right"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
    <DockWindow ID=""1"" DockState=""DockLeft"" ZOrderIndex=""4"">
      <NestedPanes Count=""1"">
        <Pane ID=""0"" RefID=""1"" PrevPane=""-1"" Alignment=""Bottom"" Proportion=""0.5"" />
      </NestedPanes>
    </DockWindow>
    <DockWindow ID=""2"" DockState=""DockRight"" ZOrderIndex=""5"">
      <NestedPanes Count=""0"" />
    </DockWindow>
    <DockWindow ID=""3"" DockState=""DockTop"" ZOrderIndex=""6"">
      <NestedPanes Count=""0"" />
    </DockWindow>
    <DockWindow ID=""4"" DockState=""DockBottom"" ZOrderIndex=""7"">
      <NestedPanes Count=""0"" />
    </DockWindow>
  </DockWindows>
  <FloatWindows Count=""0"" />
</DockPanel>";

        /// <summary>
        /// Expert commands (ExpertControls.AddCommand format) for cell monitors on the isoSPI daisy
        /// chain: they add the cell views of FormMain and start their auto update.
        /// </summary>
        internal static string CellMonitors => @"<TAB>
Cell Monitors
</TAB>
<COMMAND>
Add cell monitors
Sets the number of cell monitors on the isoSPI daisy chain, adds their cell voltage meters and plots and arranges them.
Number of cell monitors
1
/// <RunCSCode>
Device.IsoDaisyChainLength68xx = {0};
/// </RunCSCode>
GUI.CellMonitorAddMultimeters(); GUI.CellMonitorAddPlots(); GUI.UpdateLayoutForCellMonitors();
</COMMAND>
";
    }
}
