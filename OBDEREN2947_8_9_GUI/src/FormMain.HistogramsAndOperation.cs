/*
 * Builds the main form's histogram plot, its operation-control panel and extra multimeter views,
 * and offers helpers that clear or zoom every scope at once. The two histogram builders set up
 * axes and two selectable channel slots, then subscribe to the shared value stream. That stream
 * keeps only values whose name matches a slot object in _histoChannelObj and marshals them to the
 * UI context before UpdateHistogram plots them. InitOperationControl gives mainOpCtrl its register
 * addresses, bit masks and callbacks, registers per-register change handlers, and adds extra
 * handlers for the OBDEREN2949 or the alert-response display for the OBDEREN2947. Every
 * subscription is stored in _compDisp so it can be disposed together with the others.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using System.Windows;
using System.Windows.Forms;
using OBDEREN.Common;
using OBDEREN.Common.Utils;
using OBDEREN.Controls;
using OBDEREN.Controls.Plots;
using static OBDEREN.ComInterfaces.ComBase;
using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using MathNet.Numerics.LinearAlgebra;
using static OBDEREN.MixedSignalDevices.OBDEREN2947_8_9;
using UnitsNet;
using UnitsNet.Units;
using WeifenLuo.WinFormsUI.Docking;
using OBDEREN.Controls.Multimeter;

namespace OBDEREN2947_8_9_GUI
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Sets up the OBDEREN2947 histogram with slot 0 on C1 and slot 1 on P, and offers every
        /// Mem2947.AtomRegs name for selection.
        /// </summary>
        private void MakeHistogram2947()
        {
            // CSV export keys have each "_m" replaced by "_", so a key such as "adc_m0" is written
            // as "adc_0".
            HistoPlot.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");

            // Each entry of _histoXKey gets its own bottom category axis named "adc" plus its
            // index, so two keys give adc0 and adc1.
            for (int i = 0; i < _histoXKey.Length; i++)
                HistoPlot.PlotControl.SetOrAddAxis("adc" + i, "", _histoXKey[i], "Bottom", PlotCtrl.AxisType.BarCategory);

            // When both slots share a Y key, one left value axis "n" serves both. Otherwise slot 0
            // is scaled on the left "n0" axis and slot 1 on the top "n1" axis.
            if (_histoYKey[0] == _histoYKey[1])
                HistoPlot.PlotControl.SetOrAddAxis("n", "", _histoYKey[0], "Left", PlotCtrl.AxisType.BarValue);
            else
            {
                HistoPlot.PlotControl.SetOrAddAxis("n0", "", _histoYKey[0], "Left", PlotCtrl.AxisType.BarValue);
                HistoPlot.PlotControl.SetOrAddAxis("n1", "", _histoYKey[1], "Top", PlotCtrl.AxisType.BarValue);
            }

            // The default slots are assigned before the select boxes are added. If HistoSetChannel
            // cannot resolve a name, it returns false and leaves the slot unchanged.
            HistoSetChannel(Mem2947.AtomRegs.C1.ToString(), 0);
            HistoSetChannel(Mem2947.AtomRegs.P.ToString(), 1);
            HistoPlot.PlotControl.RemoveChannelsMenuItem();
            HistoPlot.PlotControl.RemoveTrackersMenuItem();
            HistoPlot.PlotControl.RemoveThreshhMenuItem();

            // The statistics are recomputed on demand for both slot strings, in addition to the
            // auto-refresh enabled below.
            HistoPlot.PlotControl.AddCommand("Update Statistics", () => HistoPlot.PlotControl.HistoStatistics(_histoChannelStr));

            // A name typed into either box is passed back through HistoSetChannel with that box's
            // slot index, so the same parsing and visibility rules apply.
            var items = Enum.GetNames(typeof(Mem2947.AtomRegs)).ToArray();
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[0], s => HistoSetChannel(s, 0), items);
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[1], s => HistoSetChannel(s, 1), items);


            // IndexOf finds the slot whose object equals the value's OName, and -1 drops the
            // value. If both slots hold the same object, IndexOf returns 0, so that value only
            // updates slot 0. ObserveOn moves delivery onto _context before the plot is touched.
            var d = _allObservable
                .Cast<BaseObsVal>()
                .Select(obsval => new { obsval, index = _histoChannelObj.IndexOf(obsval.OName) })
                .Where(a => a.index != -1)
                .Select(a => new histoObsVal { obsVal = a.obsval, index = a.index })
                .ObserveOn(_context).Subscribe(UpdateHistogram);
            // The subscription is kept in _compDisp and disposed with it.
            _compDisp.Add(d);

            // Auto-refresh is switched on only after the axes, channels and subscription exist.
            HistoPlot.PlotControl.UpdatePlotModelOnAutoRefresh = true;
            HistoPlot.PlotControl.UpdateStatisticsOnAutoRefresh = true;
            HistoPlot.PlotControl.EnableAutoRefresh = true;
            HistoPlot.PlotControl.AddExportAllContextMenuEntry();
        }

        /// <summary>
        /// Same setup as MakeHistogram2947, but the slots default to I1 and I2 and the selection
        /// list is extended with four FIFO special registers.
        /// </summary>
        private void MakeHistogram2949()
        {
            HistoPlot.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");

            for (int i = 0; i < _histoXKey.Length; i++)
                HistoPlot.PlotControl.SetOrAddAxis("adc" + i, "", _histoXKey[i], "Bottom", PlotCtrl.AxisType.BarCategory);

            if (_histoYKey[0] == _histoYKey[1])
                HistoPlot.PlotControl.SetOrAddAxis("n", "", _histoYKey[0], "Left", PlotCtrl.AxisType.BarValue);
            else
            {
                HistoPlot.PlotControl.SetOrAddAxis("n0", "", _histoYKey[0], "Left", PlotCtrl.AxisType.BarValue);
                HistoPlot.PlotControl.SetOrAddAxis("n1", "", _histoYKey[1], "Top", PlotCtrl.AxisType.BarValue);
            }

            HistoSetChannel("I1", 0);
            HistoSetChannel("I2", 1);
            HistoPlot.PlotControl.RemoveChannelsMenuItem();
            HistoPlot.PlotControl.RemoveTrackersMenuItem();
            HistoPlot.PlotControl.RemoveThreshhMenuItem();
            HistoPlot.PlotControl.AddCommand("Update Statistics", () => HistoPlot.PlotControl.HistoStatistics(_histoChannelStr));

            // These FIFO names are not AtomRegs, so HistoSetChannel resolves them through its
            // SpecialRegs fallback.
            var additionalSpecialItems = new List<Mem2949.SpecialRegs> {
                Mem2949.SpecialRegs.FIFOI1, Mem2949.SpecialRegs.FIFOI2,
                Mem2949.SpecialRegs.FIFOBAT, Mem2949.SpecialRegs.FIFOAUX
            };
            var items = Enum.GetNames(typeof(Mem2949.AtomRegs))
                .Concat(additionalSpecialItems.Select(s => s.ToString()))
                .ToArray();
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[0], s => HistoSetChannel(s, 0), items);
            HistoPlot.PlotControl.AddChannelSelectTextBox(_histoChannelStr[1], s => HistoSetChannel(s, 1), items);

            var d = _allObservable
              .Cast<BaseObsVal>()
              .Select(obsval => new { obsval, index = _histoChannelObj.IndexOf(obsval.OName) })
              .Where(a => a.index != -1)
              .Select(a => new histoObsVal { obsVal = a.obsval, index = a.index })
              .ObserveOn(_context).Subscribe(UpdateHistogram);
            _compDisp.Add(d);
            HistoPlot.PlotControl.UpdatePlotModelOnAutoRefresh = true;
            HistoPlot.PlotControl.UpdateStatisticsOnAutoRefresh = true;
            HistoPlot.PlotControl.EnableAutoRefresh = true;
            HistoPlot.PlotControl.AddExportAllContextMenuEntry();
        }
    
        /// <summary>
        /// Parses the name case-insensitively, first as Mem2949.AtomRegs and then as
        /// Mem2949.SpecialRegs; for example "fifoi1" that matches no AtomRegs name becomes
        /// SpecialRegs.FIFOI1. An unknown name returns false before the slot or the plot is
        /// changed.
        /// </summary>
        public bool HistoSetChannel(string channel, int index)
        {
            if (Enum.TryParse(channel, true, out Mem2949.AtomRegs chanAtom))
                _histoChannelObj[index] = chanAtom;
            else if (Enum.TryParse(channel, true, out Mem2949.SpecialRegs chanSpecial))
                _histoChannelObj[index] = chanSpecial;
            else
                return false;

            // The slot's plot channel is set or re-created with that slot's own string and axis
            // keys, so each slot keeps a separate histogram series.
            HistoPlot.PlotControl.SetOrAddChannel(channel, _histoChannelStr[index], _histoYKey[index], _histoXKey[index], PlotCtrl.LineSeriesType.Histogram);
            // Do not show identical histograms in plot (same channel)
            var compObj = _histoChannelObj.FirstOrDefault();
            // sameObjects is true only when every slot is non-null and has the same integer value
            // as slot 0. Because integers are compared, an AtomRegs and a SpecialRegs with equal
            // numeric value also count as the same.
            bool sameObjects = compObj != null && _histoChannelObj.All(o => o != null && (int)o == (int)compObj);
            int chanIndex = 0;
            foreach (var s in _histoChannelStr)
            {
                // chanIndex++ == 0 is true only for the first string. With both slots on, say, I1,
                // only slot 0 stays visible; otherwise every slot is shown.
                HistoPlot.PlotControl.SetChannelVisibility(s, !sameObjects || (chanIndex++ == 0));
            }
            return true;
        }

        /// <summary>
        /// Chooses how to plot a value by its runtime type: an array of containers, a bool, or
        /// anything convertible to int.
        /// </summary>
        private void UpdateHistogram(histoObsVal inVal)
        {
            if (!_obderen294X.GetDictCNTorSSHTMode) return; // No histograms for DC mode
            
            // For an array, each element's Tag is passed as one batch to the slot's histogram. A
            // bool drives the plot indicator instead of any histogram.
            if (inVal.obsVal.OVal is ObjectContainer<int, double>[] isDynamic)
                HistoPlot.PlotControl.UpdateHisto(_histoChannelStr[inVal.index], isDynamic.Select(s => s.Tag));
            else if (inVal.obsVal.OVal is bool bValue)
                  HistoPlot.PlotControl.PlotIndicator(bValue);
            else
            {
                // Convert.ChangeType rounds to the nearest integer, with halves going to the even
                // number, so 3.7 becomes 4 and 2.5 becomes 2. It throws for values that cannot be
                // converted to int.
                var intVal = (int)Convert.ChangeType(inVal.obsVal.OVal, typeof(int));
                HistoPlot.PlotControl.UpdateHisto(_histoChannelStr[inVal.index], intVal);
            }
        }

        /// <summary>
        /// Feeds one raw value into a slot directly, skipping the mode check and the name lookup;
        /// index must be a valid position in _histoChannelStr.
        /// </summary>
        public void UpdateHistogram(int val, int index)
        {
            HistoPlot.PlotControl.UpdateHisto(_histoChannelStr[index], val);
        }

        private void PlotControl_ThresholdUpdateEvent(object sender, ThresholdUpdateEventArgs e)
        {
            // Keys that do not parse as a name of the tAtomValues enum are ignored, so threshold
            // edits on unrelated channels write nothing.
            if (!e.Key.TryParseEnum(new[] { _obderen294X.tAtomValues }, out object val, false))
                return;

            // The enum's integer value selects the atom register that the new threshold is written
            // to.
            var atomRegVal = (int)val;
            _obderen294X.AsyncDeviceWriter(atomRegVal, e.Val);
        }

        private void ClearAllPlots()
        {
            // The four fixed scopes are joined by any spare scopes, and null entries are skipped
            // in the loop.
            IEnumerable<Scope> plotViews = new[] { _plotEc, _plotIvpt, _plotFifos, HistoPlot }; // Create new enumerable containing all possible scope controls
            if (_sparePlotViews != null)
                plotViews = plotViews.Concat(_sparePlotViews.Values);
            // The first non-null scope's TimeOffset after clearing becomes the reference copied to
            // every later scope, so all cleared plots share one time origin.
            DateTimeOffset? newDateTimeOffset = null;
            foreach (var v in plotViews)
            {
                if (v == null) continue;

                v.PlotControl.ClearAll();
                if (!newDateTimeOffset.HasValue) // Set first event for synchronization purpose
                    newDateTimeOffset = v.PlotControl.TimeOffset;
                else // Set this particular event offset
                    v.PlotControl.TimeOffset = newDateTimeOffset.Value;
            }
            // Tells ClearAllPlotsInvoke, which may be polling on another thread, that clearing has
            // finished.
            _clearAllPlotsSucceeded = true;
        }

        /// <summary>
        /// Fits every existing scope, including spares, with the same zoom type; null scopes are
        /// skipped by the null-conditional call.
        /// </summary>
        private void ZoomFitAllPlots(PlotCtrl.ZoomType zoomType = PlotCtrl.ZoomType.XyAxis)
        {
            IEnumerable<Scope> plotViews = new[] {_plotEc, _plotIvpt, _plotFifos, HistoPlot}; // Create new enumerable containing all possible scope controls
            if (_sparePlotViews != null) 
                plotViews = plotViews.Concat(_sparePlotViews.Values);
            foreach (var v in plotViews)
                v?.PlotControl.ZoomFit(zoomType);
        }

        private void ClearAllPlotsInvoke()
        {
            // The flag is reset before dispatching so that a true left over from an earlier clear
            // cannot end the wait early.
            _clearAllPlotsSucceeded = false;
            if (InvokeRequired)
                Invoke(new Action(ClearAllPlots));
            else
                ClearAllPlots();

            // Polls every 50 ms for at most 2 s. After that it returns without any error, even if
            // the flag is still false.
            var startTime = DateTime.Now;
            while ((!_clearAllPlotsSucceeded) && ((DateTime.Now - startTime).TotalSeconds < 2))
                _testbench.Sleep(50);
        }


        private void InitOperationControl()
        {
            // Layout stays suspended until one of the two ResumeLayout calls, one on the
            // early-return path and one at the end.
            mainOpCtrl.SuspendLayout();
            // The alert-response area is used only by the OBDEREN2947; for the OBDEREN2949 it is removed
            // up front.
            if (_obderen294X.Derivate == Derivates.OBDEREN2949)
                mainOpCtrl.AraRemoveAllControls();
            //Connecting
            mainOpCtrl.Connect = () => setupToolStripMenuItem_Click(null, null);
            // Disconnecting
            mainOpCtrl.Disconnect = () =>
            {
                // Auto update is stopped first, and CleanUp is then queued to the testbench
                // background worker instead of running on the calling thread.
                AutoUpdate(false, false);
                _testbench.BackgrWorker.EnqueueRun(() => _testbench.CleanUp());
            };

            mainOpCtrl.AutoUpdate = AutoUpdate;
            mainOpCtrl.DeviceAccess = _obderen294X;

            // These are the control-register addresses passed to mainOpCtrl, and the masks below
            // select single bits within those registers.
            mainOpCtrl.OpCtlAddr = 0xF0;
            mainOpCtrl.FaCtlAddr = 0xF5;
            mainOpCtrl.AdcCtlAddr = 0x1DF;

            mainOpCtrl.SlotAddr = 0xEB;
            mainOpCtrl.SlotFAddr = 0xF3;
            mainOpCtrl.TbCtlAddr = 0xE9;
            mainOpCtrl.ClearBitMask = 0x02;                // Bit mask for clear bit (also for clear min/max values)
            mainOpCtrl.ResetBitMask = 0x80;
            mainOpCtrl.SingleMeasBitMask = 0x04;
            mainOpCtrl.ContMeasBitMask = 0x08;
            mainOpCtrl.SleepBitMask = 0x01;
            mainOpCtrl.AdjustUpdateBitMask = 0x20;

            // These addresses cover the resistor and NTC registers, and the masks below select
            // bits in the ADC configuration and fast-acquisition registers.
            mainOpCtrl.R2RAddr = 0x1B6;
            mainOpCtrl.RRef1Addr = 0x1AA;
            mainOpCtrl.RRef2Addr = 0x1AD;
            mainOpCtrl.NTC1AAddr = 0x1D0;
            mainOpCtrl.NTC1BAddr = 0x1D3;
            mainOpCtrl.NTC1CAddr = 0x1D6;
            mainOpCtrl.NTC2AAddr = 0x1E0;
            mainOpCtrl.NTC2BAddr = 0x1E3;
            mainOpCtrl.NTC2CAddr = 0x1E6;
            mainOpCtrl.ADCCfgNTC1Bitmask = 0x08;
            mainOpCtrl.ADCCfgNTC2Bitmask = 0x10;
            mainOpCtrl.ADCCfgP1ASVBitmask = 0x01;
            mainOpCtrl.ADCCfgP2ASVBitmask = 0x02;
            mainOpCtrl.ADCCfgNTCSLOT1Bitmask = 0x40;
            mainOpCtrl.FastI1Bitmask = 0x04;
            mainOpCtrl.FastI2Bitmask = 0x08;
            mainOpCtrl.FastAuxBitmask = 0x02;
            mainOpCtrl.FastContBitmask = 0x01;

            //General register notification and control register notification actions
            var actionDict = new Dictionary<int, Action<byte>>
            {
                {(int)Mem2949.SpecialRegs.OPCTRL, x => mainOpCtrl.UpdateState(x)},
                {(int)Mem2949.Regs.TBCTRL, x => mainOpCtrl.UpdateTbc(_obderen294X.Tbc.Pre, _obderen294X.Tbc.Div, _obderen294X.ExternalClock, _obderen294X.GetDictInternalClock)},
            };

            // actionDict maps register numbers to handlers that receive the new byte value.
            // Dictionary.Add throws on a duplicate key, so each register can have only one
            // handler.
            if (_obderen294X.Derivate == Derivates.OBDEREN2949)
            {
                mainOpCtrl.AddAdjustUpdateButton();

                actionDict.Add((int)Mem2949.SpecialRegs.FACTRL, x => mainOpCtrl.UpdateStateFastControl(x));
                // The LSB units are updated from ADCCONF first, so the AtomUnit lookups below
                // already reflect the new configuration.
                actionDict.Add((int)Mem2949.Regs.ADCCONF, x => {
                    Mem2949.ADCCONF val = (Mem2949.ADCCONF)x;

                    // Set slot lsbs according to ADCCONF register
                    _obderen294X.SetSlotLSBunit(val);
                    _obderen294X.SetPowerLSBunit(val);

                    // Set unit options for plot and multimeter
                    var powerUnit1 = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.SLOT1Phy];
                    // Each of the four channels gets either "V" or an alternative axis. For
                    // example, a SLOT1Phy unit of "V" selects axis "V", while any other unit
                    // selects "T" for slots and "P" for powers.
                    var isPowerOneVolt = powerUnit1 == "V";
                    var powerUnit2 = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.SLOT2Phy];
                    var isPowerTwoVolt = powerUnit2 == "V";
                    var ssv1 = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.P1Phy];
                    var isSsv1Volt = ssv1 == "V";
                    var ssv2 = _obderen294X.AtomUnit[(int)Mem2949.AtomValues.P2Phy];
                    var isSsv2Volt = ssv2 == "V";

                    _plotIvpt.PlotControl.SetChannelYAxis(Mem2949.AtomValues.SLOT1Phy.ToString(), isPowerOneVolt ? "V" : "T");
                    _plotIvpt.PlotControl.SetChannelYAxis(Mem2949.AtomValues.SLOT2Phy.ToString(), isPowerTwoVolt ? "V" : "T");
                    _plotIvpt.PlotControl.SetChannelYAxis(Mem2949.AtomValues.P1Phy.ToString(), isSsv1Volt ? "V" : "P");
                    _plotIvpt.PlotControl.SetChannelYAxis(Mem2949.AtomValues.P2Phy.ToString(), isSsv2Volt ? "V" : "P");

                    // Channel 0 of each named multimeter receives the same unit string as the plot
                    // check above, so the displays stay consistent.
                    var multimeterSlo1 = multimeterSlots.GetMultimeter("Slot 1");
                    var multimeterSlo2 = multimeterSlots.GetMultimeter("Slot 2");
                    multimeterSlo1.SetUnit(0, powerUnit1);
                    multimeterSlo2.SetUnit(0, powerUnit2);
                    var multimeterSsv1 = multimeterIVP0.GetMultimeter("Power 1");
                    var multimeterSsv2 = multimeterIVP0.GetMultimeter("Power 2");
                    multimeterSsv1.SetUnit(0, ssv1);
                    multimeterSsv2.SetUnit(0, ssv2);

                    // The control's own ADC configuration display is updated last, after the units
                    // and axes.
                    mainOpCtrl.UpdateStateAdcConfig(x);
                });
                // Mux positions 0 to 5 are, in order, slot 1 N and P, slot 2 N and P, and fast N
                // and P.
                actionDict.Add((int)Mem2949.Regs.SLOT1MUXN, x => mainOpCtrl.UpdateMuxSlotConfig(0, x));
                actionDict.Add((int)Mem2949.Regs.SLOT1MUXP, x => mainOpCtrl.UpdateMuxSlotConfig(1, x));
                actionDict.Add((int)Mem2949.Regs.SLOT2MUXN, x => mainOpCtrl.UpdateMuxSlotConfig(2, x));
                actionDict.Add((int)Mem2949.Regs.SLOT2MUXP, x => mainOpCtrl.UpdateMuxSlotConfig(3, x));
                actionDict.Add((int)Mem2949.SpecialRegs.FAMUXN, x => mainOpCtrl.UpdateMuxSlotConfig(4, x));
                actionDict.Add((int)Mem2949.SpecialRegs.FAMUXP, x => mainOpCtrl.UpdateMuxSlotConfig(5, x));

                mainOpCtrl.MuxClear();
                // Each AuxMux value becomes a name and byte pair, which is offered after the list
                // is cleared.
                var items = Enum.GetValues(typeof(Mem2949.AuxMux))
                      .Cast<Mem2949.AuxMux>()
                      .Select(s => new ObjectContainer<string, byte>(s.ToString(), (byte)s)); //Get available mux channels
                mainOpCtrl.MuxPopulate(items);

                // The two selectable NTC parts, each given as a name plus four numeric parameters.
                var items2 = new[]
                {
                    new ObjectContainer<string, double, double, double, double>("NTCALUG01A104F/TDK", 9.85013754E-4, 1.9556987E-4, 7.69918797E-8, 100e3),
                    new ObjectContainer<string, double, double, double, double>("NTHCG143/Murata", 8.39126E-4, 2.08985E-4, 7.13241E-8, 100e3),
                };
                mainOpCtrl.NTCClear();
                mainOpCtrl.NTCPopulate(items2);

                // Only double values of these atom registers are forwarded to UpdateNTCRsnsPars by
                // their integer id; non-double values are dropped by the filter.
                var atomNtcRsnsVals = new[] { Mem2949.AtomRegs.NTC1A, Mem2949.AtomRegs.NTC1B, Mem2949.AtomRegs.NTC1C, Mem2949.AtomRegs.NTC2A, Mem2949.AtomRegs.NTC2B, Mem2949.AtomRegs.NTC2C, Mem2949.AtomRegs.RSRATIO, Mem2949.AtomRegs.RREF1, Mem2949.AtomRegs.RREF2 };
                var d3 = _allObservable.Cast<BaseObsVal>()
                    .Where(obsval => obsval.NameType == _obderen294X.tAtomValues)
                    .Where(obsval => atomNtcRsnsVals.Contains((Mem2949.AtomRegs)obsval.OName) && (obsval.OVal is double))
                    .ObserveOn(_context).Subscribe(x => { mainOpCtrl.UpdateNTCRsnsPars((int)x.OName, (double)x.OVal); });
                _compDisp.Add(d3);

                // NTC measurement events and action   
                mainOpCtrl.SetRsns = _obderen294X.SetRsnsSingleShunt;
                mainOpCtrl.Rsns = "100e-6";
            }
            // OBDEREN2947 series register value changed events
            var d = _allObservable.Cast<BaseObsVal>()
                .Where(obsval => obsval.NameType == _obderen294X.tRegDevice)
                .Where(obsval => actionDict.ContainsKey((int)obsval.OName))
                .ObserveOn(_context).Subscribe(x => { actionDict[(int)x.OName]((byte)x.OVal); });
            // The preceding subscription sends each register-device value whose number is a key in
            // actionDict to its handler. Its OVal must be a boxed byte, or the unboxing cast
            // throws.
            _compDisp.Add(d);


            // Control button events
            mainOpCtrl.SetTbc = SetTbc;
            // The plot-clear button is queued on the background worker, and ClearAllPlotsInvoke
            // then marshals the clearing onto the UI thread and waits for it there.
            mainOpCtrl.CalcPreDiv = _obderen294X.CalcPreDiv;
            mainOpCtrl.ClearPlotsAction = () => _testbench.BackgrWorker.EnqueueActionRun(ClearAllPlotsInvoke);
            // This callback may be raised off the UI thread, so AutoUpdateStop is marshaled with
            // Invoke when needed.
            _obderen294X.AutoUpdateSuspendedAction = () =>
            {
                if (InvokeRequired)
                    Invoke(new Action(AutoUpdateStop));
                else
                    AutoUpdateStop();
            };

            // No alert
            if (_obderen294X.Derivate != Derivates.OBDEREN2947)
            {
                // Every derivate other than the OBDEREN2947 ends here, with layout resumed and no
                // alert-response subscription.
                mainOpCtrl.ResumeLayout();
                return;
            }

            // The OBDEREN2947 drops the controls used only by the 2949 before wiring its
            // alert-response display.
            mainOpCtrl.RemoveAllControls2949();
            //Alert response
            var d2 = _allObservable.Cast<BaseObsVal>()
                .Where(obsval => obsval.NameType == typeof(AlertSlaveResponse))
                .ObserveOn(_context).Subscribe(x =>
                {
                    // Maps each alert response to a text and color. In the two address cases OVal
                    // carries the responding address as a byte, printed in hex, so 0x2A is shown
                    // as "0x2A".
                    switch ((AlertSlaveResponse)x.OName)
                    {
                        case AlertSlaveResponse.NoResponse:
                            mainOpCtrl.AraForeColor = Color.Red;
                            mainOpCtrl.AraResponse = "No slave response!";
                            break;
                        case AlertSlaveResponse.NotInI2CMode:
                            mainOpCtrl.AraForeColor = Color.Black;
                            mainOpCtrl.AraResponse = "Ara not available in SPI mode";
                            break;
                        case AlertSlaveResponse.OtherAddress:
                            mainOpCtrl.AraForeColor = Color.DarkOrange;
                            mainOpCtrl.AraResponse =
                                $"Response from other slave at address 0x{(byte) x.OVal:X}";
                            break;
                        case AlertSlaveResponse.OwnAddress:
                            mainOpCtrl.AraForeColor = Color.Green;
                            mainOpCtrl.AraResponse =
                                $"Response from OBDEREN2947 at address 0x{(byte) x.OVal:X}";
                            break;
                        default:
                            mainOpCtrl.AraForeColor = Color.Red;
                            mainOpCtrl.AraResponse = "Error: Unknown answer!";
                            break;
                    }
                });
            _compDisp.Add(d2);
            mainOpCtrl.ResumeLayout();
        }

        /// <summary>
        /// Returns the existing view when the name is already registered, so repeated calls with
        /// one name give the same instance, and the title only matters on first creation.
        /// </summary>
        public MultimeterView AddMultimeterView(string dmmViewName, string dmmViewTitle)
        {
            if(_spareMultimeterViews == null) _spareMultimeterViews = new Dictionary<string, MultimeterView>();
            if (_spareMultimeterViews.TryGetValue(dmmViewName, out MultimeterView existingMultimeterView))
                return existingMultimeterView;

            var newMultimeterView = new MultimeterView() {Name = dmmViewName, Tag = dmmViewTitle };
            _spareMultimeterViews[dmmViewName] = newMultimeterView;
            flowLayoutPanel1.Controls.Add(newMultimeterView);

            // The lookup below relies on FillDockPanel having registered a tool window for the new
            // view in _controlsInsideToolWindows.
            FillDockPanel();

            var dropDownItems = ToolWindow.CreateDropDownMenu(_controlsInsideToolWindows.Values, newMultimeterView);
            // Menu items are added only when no View entry already has this title, which avoids
            // duplicate entries for one title.
            if (!viewToolStripMenuItem.DropDownItems.Cast<ToolStripItem>()
                .Any(dropDownItem => dropDownItem.Text == dmmViewTitle))
                viewToolStripMenuItem.DropDownItems.AddRange(dropDownItems);

            // The new view's tool window is shown in the dock panel, set to its visible state, and
            // brought to the front.
            var newTw = _controlsInsideToolWindows[newMultimeterView];
            newTw.Show(_dockPanel);
            newTw.DockState = newTw.VisibleState;
            newTw.BringToFront();
            newTw.Activate();

            ResumeLayout(true);
            return newMultimeterView;
        }
    }
}
