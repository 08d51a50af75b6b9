/*
 * Sets up two scopes and keeps them fed from the shared _allObservable stream: MakePlotsEc2947
 * configures _plotEc, and MakePlotsIvpt2947 configures _plotIvpt. Each setup first declares axes,
 * channels, tracks and thresholds keyed by Mem2947 enum names. It then subscribes filtered atom
 * values, delivered through ObserveOn(_context), and adds every subscription to _compDisp.
 * UpdatePlotEc stores C, E and TB per channel in _valuesEc and plots C and E against TB only once
 * all three have arrived, so MakePlotsEc2947 must run first to create _dictChannelIndex and
 * _valuesEc. UpdatePlotFifos plots a bool indicator, arrays of samples or FastSSHTSet readings,
 * and also drives the fast multimeters.
 */
namespace OBDEREN2947_8_9_GUI
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reactive.Linq;
	using System.Windows.Forms;

	using OBDEREN.Common.Utils;
	using OBDEREN.Controls.Plots;
	using OBDEREN.Observables.Messaging;

	using FastSSHTSet = OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.FastSSHTSet;
	using Mem2947 = OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.Mem2947;

	public partial class FormMain : Form
	{
		/// <summary> Make plots ec 2947. </summary>
		private void MakePlotsEc2947()
		{
			// Initialize the dictionary holding the mapping of converted values, channels and array index
			this._dictChannelIndex = new Dictionary<object, ChannelIndex>(6)
			{
				{ Mem2947.AtomValues.C1Phy, new ChannelIndex{ Channel = 0, Index = 0 } },
				{ Mem2947.AtomValues.E1Phy, new ChannelIndex{ Channel = 0, Index = 1 } },
				{ Mem2947.AtomValues.TB1Phy, new ChannelIndex{ Channel = 0, Index = 2 } },
				{ Mem2947.AtomValues.C2Phy, new ChannelIndex{ Channel = 1, Index = 0 } },
				{ Mem2947.AtomValues.E2Phy, new ChannelIndex{ Channel = 1, Index = 1 } },
				{ Mem2947.AtomValues.TB2Phy, new ChannelIndex{ Channel = 1, Index = 2 } }
			};

			// Initialize the struct array holding the info for Charge and SSHT converted values
			this._valuesEc = new ValueEc[2]
			{
				new ValueEc
				{
					// Each channel has three slots, indexed by ChannelIndex.Index: 0 holds C, 1
					// holds E and 2 holds TB. FlagsFull 0x07 has one bit per slot (1<<0, 1<<1,
					// 1<<2), which are the same bits UpdatePlotEc sets as values arrive.
					Tscetb = new BaseObsVal[3] { this._timestampedDefault, this._timestampedDefault, this._timestampedDefault },
					Cetb = new double[3],
					Flags = 0x00,
					FlagsFull = 0x07,
					CKey = Mem2947.AtomValues.C1Phy.ToString(),
					EKey = Mem2947.AtomValues.E1Phy.ToString()
				},
				new ValueEc
				{
					Tscetb = new BaseObsVal[3] { this._timestampedDefault, this._timestampedDefault, this._timestampedDefault },
					Cetb = new double[3],
					Flags = 0x00,
					FlagsFull = 0x07,
					CKey = Mem2947.AtomValues.C2Phy.ToString(),
					EKey = Mem2947.AtomValues.E2Phy.ToString()
				}
			};

			// Convenience arrays holding values needed for (re)setting the plot.
			var names = new string[]
			{
				Mem2947.Description[(int)Mem2947.AtomValues.C1Phy],
				Mem2947.Description[(int)Mem2947.AtomValues.E1Phy],
				Mem2947.Description[(int)Mem2947.AtomValues.C2Phy],
				Mem2947.Description[(int)Mem2947.AtomValues.E2Phy]
			};

			// One pan setting per channel, in the same order as names, nameValues, cetbString and
			// trackValues, which all share index i in the channel loop.
			var pans = new[] { true, true, true, true };

			// trackThreshValues holds two entries per channel: the low value (TL) at 2*i and the
			// high value (TH) at 2*i+1.
			var nameValues = new[] { Mem2947.AtomValues.C1Phy, Mem2947.AtomValues.E1Phy, Mem2947.AtomValues.C2Phy, Mem2947.AtomValues.E2Phy };
			var trackThreshValues = new[]
			{
				Mem2947.AtomValues.C1TLPhy, Mem2947.AtomValues.C1THPhy, Mem2947.AtomValues.E1TLPhy, Mem2947.AtomValues.E1THPhy,
				Mem2947.AtomValues.C2TLPhy, Mem2947.AtomValues.C2THPhy, Mem2947.AtomValues.E2TLPhy, Mem2947.AtomValues.E2THPhy
			};

			// cetbString picks each channel's Y axis and trackValues its X axis. C1/E1 are plotted
			// against TB1 and C2/E2 against TB2, so each channel shares its own TB axis.
			var cetbString = new[] { "C", "E", "C", "E" };
			var trackValues = new[]
			{
				Mem2947.AtomRegs.TB1.ToString(),
				Mem2947.AtomRegs.TB1.ToString(),
				Mem2947.AtomRegs.TB2.ToString(),
				Mem2947.AtomRegs.TB2.ToString()
			};

			// axesNames, axesDescription, axesUnits and axesPos are parallel arrays describing
			// four axes. C goes on the left, E on the right, and both TB axes on the bottom.
			var axesNames = new[]
			{
				"C",
				"E",
				Mem2947.AtomRegs.TB1.ToString(),
				Mem2947.AtomRegs.TB2.ToString()
			};

			// The TB descriptions are cut at " (" below, so only the text before the parenthesis
			// becomes the axis description.
			var tbDescriptions = new[] { Mem2947.Description[(int)Mem2947.AtomRegs.TB1], Mem2947.Description[(int)Mem2947.AtomRegs.TB2] };

			// This is kind of "trick" to make sure the plot axes names match the descriptions in Mem2947.
			var axesDescription = new[] 
			{
				names[0].Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd(new[]{'1','2'}),
				names[1].Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd(new[]{'1','2'}),
				tbDescriptions[0].Split(new[] { " (" }, StringSplitOptions.RemoveEmptyEntries)[0],
				tbDescriptions[1].Split(new[]{" ("}, StringSplitOptions.RemoveEmptyEntries)[0]
			};

			// AtomUnit is indexed by (int) casts of both AtomValues and AtomRegs members, so each
			// unit depends on the integer value of that enum member.
			var axesUnits = new[]
			{
				Mem2947.AtomUnit[(int)Mem2947.AtomValues.C1Phy],
				Mem2947.AtomUnit[(int)Mem2947.AtomValues.E1Phy],
				Mem2947.AtomUnit[(int)Mem2947.AtomRegs.TB1],
				Mem2947.AtomUnit[(int)Mem2947.AtomRegs.TB2]
			};

			var axesPos = new[] { "Left", "Right", "Bottom", "Bottom" };

			// Make the scope look nice.
			for (var i = 0; i < axesNames.Length; i++)
			{
				// Arguments in order: description, unit, axis name (used as the axis key by the
				// channels), position and axis type.
				this._plotEc.PlotControl.SetOrAddAxis(axesDescription[i], axesUnits[i], axesNames[i], axesPos[i], PlotCtrl.AxisType.Linear);
			}

			// Add channels to the scope
			for (var i = 0; i < nameValues.Length; i++)
			{
				// The display name keeps only the description text before the first " ("; a
				// description of the form "Name (…)" yields "Name".
				var name = names[i].Split(new[] { " (" }, StringSplitOptions.RemoveEmptyEntries)[0];
				var nameAsString = nameValues[i].ToString();
				var c = cetbString[i];
				var track = trackValues[i];

				// Each channel is keyed by its enum name string. UpdatePlotEc uses the same
				// strings, since CKey and EKey are ToString of the same enum members.
				this._plotEc.PlotControl.SetOrAddChannel(name, nameAsString, c, track, PlotCtrl.LineSeriesType.Circular);
				this._plotEc.PlotControl.SetXAxisPan(nameAsString, pans[i]);
				this._plotEc.PlotControl.SetYAxisPan(nameAsString, pans[i]);

				// The high threshold is passed first, then the low. For example, i=2 (C2Phy)
				// passes index 5, C2THPhy, and then index 4, C2TLPhy.
				this._plotEc.PlotControl.SetOrAddThreshold(nameAsString, trackThreshValues[i * 2 + 1].ToString(), trackThreshValues[i * 2].ToString(), PlotCtrl.ThreshSel.Both);
			}

			// This is how we subscribe to our Observable.
			var plotEc = this._allObservable
				.Cast<BaseObsVal>()
				.Where(obsval => obsval.NameType == this._obderen294X.tAtomValues)
				.Where(obsval => (Mem2947.AtomValues)obsval.OName <= Mem2947.AtomValues.TB2Phy)
				.ObserveOn(this._context)
				// Finally perform your action as specified above.
				.Subscribe(this.UpdatePlotEc);
			// Any OName that passes the <= TB2Phy filter must be a key of _dictChannelIndex,
			// because UpdatePlotEc indexes that dictionary directly. Disposing _compDisp ends this
			// subscription.
			this._compDisp.Add(plotEc);

			// These are the eight threshold atom values whose incoming updates move the matching
			// threshold lines on _plotEc.
			var listEcTrackThresh = new List<Mem2947.AtomValues>
			{
				Mem2947.AtomValues.C1TLPhy, Mem2947.AtomValues.C1THPhy, Mem2947.AtomValues.E1TLPhy, Mem2947.AtomValues.E1THPhy,
				Mem2947.AtomValues.C2TLPhy, Mem2947.AtomValues.C2THPhy, Mem2947.AtomValues.E2TLPhy, Mem2947.AtomValues.E2THPhy
			};
			// This subscription is separate from the data one, so threshold updates reach the plot
			// even while UpdatePlotEc is dropping data because of the mode check.
			var plotEcTrackThresh = this._allObservable
				.Cast<BaseObsVal>()
				.Where(obsval => obsval.NameType == this._obderen294X.tAtomValues)
				.Where(obsval => listEcTrackThresh.Contains((Mem2947.AtomValues)obsval.OName))
				.ObserveOn(this._context)
				.Subscribe(x =>
				{
					// The key is the enum name string, the same one registered by
					// SetOrAddThreshold above.
					var name = x.OName.ToString();
					// This is an unboxing cast, so OVal must hold a boxed double; any other boxed
					// type throws InvalidCastException.
					var xval = (double)x.OVal;
					this._plotEc.PlotControl.UpdateTrackThreshold(name, xval);
				});
			// Added to _compDisp so it is disposed together with the other subscriptions.
			this._compDisp.Add(plotEcTrackThresh);

			// Threshold Stuff
			this._plotEc.PlotControl.ThresholdUpdateEvent += this.PlotControl_ThresholdUpdateEvent;

			// With auto refresh on, the plot redraws itself after updates; no explicit RefreshPlot
			// call is made for _plotEc here.
			this._plotEc.PlotControl.EnableAutoRefresh = true;

			// When exporting to CSV, every "_m" in a column key becomes "_"; for example "a_mb" is
			// exported as "a_b".
			this._plotEc.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");

			// Enable right-clicking people to export all values to csv
			this._plotEc.PlotControl.AddExportAllContextMenuEntry();
		}

		/// <summary>
		/// Updates the plot ec.
		/// </summary>
		/// <param name="tsObsVal"> The timestamped observation-value.</param>
		private void UpdatePlotEc(BaseObsVal tsObsVal)
		{
			// Values arriving while this mode is off are dropped before any flag is set, so they
			// never fill a slot in a pending C/E/TB pack.
			if (!this._obderen294X.GetDictCNTorSSHTMode)
			{
				return; // Do not trust the values in any other CNT mode than "fifo accumulator of conversion count"
			}

			// Example: an E2Phy value maps to Channel 1, Index 1, which gives flag 1<<1 = 2.
			var iChannel = this._dictChannelIndex[tsObsVal.OName];
			int flag4Channel = 1 << iChannel.Index;
			// The flags accumulate across calls. After C1 (bit 1) and TB1 (bit 4) Flags is 5, and
			// E1 then makes it 7. A repeated value simply overwrites its slot and leaves the flags
			// unchanged.
			this._valuesEc[iChannel.Channel].Flags |= flag4Channel; // Set the flag
			this._valuesEc[iChannel.Channel].Cetb[iChannel.Index] = (double)tsObsVal.OVal; // Store the converted value
			// The whole timestamped value is kept next to the double so that each slot's source
			// sample stays available.
			this._valuesEc[iChannel.Channel].Tscetb[iChannel.Index] = tsObsVal; // Store the timestampedobservation-value

			// The following is to have a Cx/Ex and a common Tbx for each channel
			if (!this._valuesEc[iChannel.Channel].AllFlags)
			{ 
				// The pack is incomplete, so nothing is plotted yet; the stored values wait for
				// the missing ones.
				return; 
			}

			// Despite the variable names, both keys are plotted: EKey receives E against TB and
			// CKey receives C against TB.
			var themKeysToErase = this._valuesEc[iChannel.Channel].EKey;
			var themKeysToColor = this._valuesEc[iChannel.Channel].CKey;

			if (!string.IsNullOrWhiteSpace(themKeysToColor))
			{
				// Arguments are key, Y value (Cetb[0], C) and X value (Cetb[2], the TB shared by C
				// and E).
				this._plotEc.PlotControl.UpdateChannel(themKeysToColor, this._valuesEc[iChannel.Channel].Cetb[0], this._valuesEc[iChannel.Channel].Cetb[2]); // Coulombs
			}

			if (!string.IsNullOrWhiteSpace(themKeysToErase))
			{
				// E uses the same TB value as C, so both points of a pack sit at the same X
				// position.
				this._plotEc.PlotControl.UpdateChannel(themKeysToErase, this._valuesEc[iChannel.Channel].Cetb[1], this._valuesEc[iChannel.Channel].Cetb[2]); // Joules
			}

			// Reset flag for the complete Cetb pack
			this._valuesEc[iChannel.Channel].Flags = 0x00;
		}

		/// <summary> Make plots ivpt 2947. </summary>
		private void MakePlotsIvpt2947()
		{
			// Convenience arrays holding values needed for (re)setting the plot.
			var nameValues = new[] { Mem2947.AtomValues.IPhy, Mem2947.AtomValues.VPhy, Mem2947.AtomValues.PPhy, Mem2947.AtomValues.TEMPPhy, Mem2947.AtomValues.VDVCCPhy };
			// trackThreshValues pairs MIN (at 2*i) with MAX (at 2*i+1) for each of the five
			// channels; these become tracks.
			var trackThreshValues = new[]
			{
				Mem2947.AtomValues.IMINPhy, Mem2947.AtomValues.IMAXPhy, Mem2947.AtomValues.VMINPhy, Mem2947.AtomValues.VMAXPhy,
				Mem2947.AtomValues.PMINPhy, Mem2947.AtomValues.PMAXPhy, Mem2947.AtomValues.TEMPMINPhy, Mem2947.AtomValues.TEMPMAXPhy, 
				Mem2947.AtomValues.VDVCCMINPhy, Mem2947.AtomValues.VDVCCMAXPhy
			};
			// threshValues pairs TL with TH for each channel. The last pair repeats the VDVCC
			// MIN/MAX values, but VDVCC gets no threshold because of the check in the channel
			// loop.
			var threshValues = new[]
			{
				Mem2947.AtomValues.ITLPhy, Mem2947.AtomValues.ITHPhy, Mem2947.AtomValues.VTLPhy, Mem2947.AtomValues.VTHPhy,
				Mem2947.AtomValues.PTLPhy, Mem2947.AtomValues.PTHPhy, Mem2947.AtomValues.TEMPTLPhy, Mem2947.AtomValues.TEMPTHPhy,
				Mem2947.AtomValues.VDVCCMINPhy, Mem2947.AtomValues.VDVCCMAXPhy
			};
			var names = new[]
			{
				Mem2947.Description[(int)Mem2947.AtomValues.IPhy],
				Mem2947.Description[(int)Mem2947.AtomValues.VPhy],
				Mem2947.Description[(int)Mem2947.AtomValues.PPhy],
				Mem2947.Description[(int)Mem2947.AtomValues.TEMPPhy],
				Mem2947.Description[(int)Mem2947.AtomValues.VDVCCPhy]
			};
			// Panning is disabled only for the fifth channel, VDVCCPhy.
			var pans = new[] { true, true, true, true, false };
			// There are only four Y axes; the VDVCC channel uses channelNames[4] = "V", so it
			// shares the voltage axis.
			var axesNames = new[]
			{
				"I",
				"V",
				"P",
				"T"
			};
			var axesUnits = new[]
			{
				Mem2947.AtomUnit[(int)Mem2947.AtomValues.IPhy],
				Mem2947.AtomUnit[(int)Mem2947.AtomValues.VPhy],
				Mem2947.AtomUnit[(int)Mem2947.AtomValues.PPhy],
				Mem2947.AtomUnit[(int)Mem2947.AtomValues.TEMPPhy]
			};
			var axesDescription = new[] 
			{ 
				names[0].Split(new[]{" ("}, StringSplitOptions.RemoveEmptyEntries)[0], 
				names[1].Split(new[]{" ("}, StringSplitOptions.RemoveEmptyEntries)[0], 
				names[2].Split(new[]{" ("}, StringSplitOptions.RemoveEmptyEntries)[0], 
				names[3].Split(new[]{" ("}, StringSplitOptions.RemoveEmptyEntries)[0]
			};
			var axesPos = new[] { "Left", "Right", "Left", "Right" };

			var channelNames = new[] { "I", "V", "P", "T", "V" };

			// Every channel uses "t" as its X axis, which is created as the time axis in seconds
			// before the Y axes.
			var tNameAsStringLabel = "t";

			// Make the scope look nice.
			this._plotIvpt.PlotControl.SetOrAddAxis("Time", "s", tNameAsStringLabel, "Bottom", PlotCtrl.AxisType.Linear);

			// Loops over the four Y axes only; the time axis is added separately.
			for (var i = 0; i < axesNames.Length; i++)
			{
				this._plotIvpt.PlotControl.SetOrAddAxis(axesDescription[i], axesUnits[i], axesNames[i], axesPos[i], PlotCtrl.AxisType.Linear);
			}

			// Add channels to the scope
			for (var i = 0; i < nameValues.Length; i++)
			{
				// Channel keys are enum name strings; UpdatePlotIvpt updates the channels by the
				// same strings.
				var tnameAsString = nameValues[i].ToString();

				this._plotIvpt.PlotControl.SetOrAddChannel(names[i], tnameAsString, channelNames[i], tNameAsStringLabel, PlotCtrl.LineSeriesType.Circular);
				this._plotIvpt.PlotControl.SetXAxisPan(tnameAsString, pans[i]);
				this._plotIvpt.PlotControl.SetYAxisPan(tnameAsString, pans[i]);
				// Tracks take the high value (MAX) first, then the low value (MIN), following the
				// same pairing as the threshold calls.
				this._plotIvpt.PlotControl.SetOrAddTrack(tnameAsString, trackThreshValues[i * 2 + 1].ToString(), trackThreshValues[i * 2].ToString());
				// VDVCC gets a track but no threshold.
				if (nameValues[i] != Mem2947.AtomValues.VDVCCPhy)
				{
					this._plotIvpt.PlotControl.SetOrAddThreshold(tnameAsString, threshValues[i * 2 + 1].ToString(), threshValues[i * 2].ToString(), PlotCtrl.ThreshSel.Both);
				}
			}

			// Auto refresh is enabled before the forced redraw below, so later updates repaint
			// without explicit calls.
			this._plotIvpt.PlotControl.EnableAutoRefresh = true;

			// This uses the same "_m" to "_" key rewrite as the EC plot's CSV export.
			this._plotIvpt.PlotControl.CSVExportKeyManipulation = key => key.Replace("_m", "_");

			// Force redrawal.
			this._plotIvpt.RefreshPlot(true);

			// Plot readings.

			// This is how we subscribe to our Observable.
			var listIvpt = new List<Mem2947.AtomValues>(5)
			{
				Mem2947.AtomValues.IPhy, Mem2947.AtomValues.VPhy, Mem2947.AtomValues.PPhy, Mem2947.AtomValues.TEMPPhy, Mem2947.AtomValues.VDVCCPhy
			};
			// Data values go through UpdatePlotIvpt, which plots them only when
			// GetDictCNTorSSHTMode is true.
			var plotIvpt = this._allObservable
				.Cast<BaseObsVal>()
				.Where(obsval => obsval.NameType == this._obderen294X.tAtomValues)
				.Where(obsval => listIvpt.Contains((Mem2947.AtomValues)obsval.OName))
				.ObserveOn(this._context)
				// Finally perform your action as specified above.
				.Subscribe(this.UpdatePlotIvpt);
			// Disposed with the other subscriptions held in _compDisp.
			this._compDisp.Add(plotIvpt);

			// Threshold Stuff
			var listIvptTrackThresh = new List<Mem2947.AtomValues>
			{
				Mem2947.AtomValues.IMINPhy, Mem2947.AtomValues.IMAXPhy, Mem2947.AtomValues.ITLPhy, Mem2947.AtomValues.ITHPhy,
				Mem2947.AtomValues.VMINPhy, Mem2947.AtomValues.VMAXPhy, Mem2947.AtomValues.VTLPhy, Mem2947.AtomValues.VTHPhy,
				Mem2947.AtomValues.PTLPhy, Mem2947.AtomValues.PTHPhy, Mem2947.AtomValues.PMINPhy, Mem2947.AtomValues.PMAXPhy,
				Mem2947.AtomValues.TEMPMINPhy, Mem2947.AtomValues.TEMPMAXPhy, Mem2947.AtomValues.TEMPTLPhy, Mem2947.AtomValues.TEMPTHPhy,
				Mem2947.AtomValues.VDVCCMINPhy, Mem2947.AtomValues.VDVCCMAXPhy
			};
			// This stream covers the MIN/MAX track values and the TL/TH threshold values. Both
			// kinds go to the same UpdateTrackThreshold call, keyed by enum name.
			var plotIvptTrackThresh = this._allObservable
				.Cast<BaseObsVal>()
				.Where(obsval => obsval.NameType == this._obderen294X.tAtomValues)
				.Where(obsval => listIvptTrackThresh.Contains((Mem2947.AtomValues)obsval.OName))
				.ObserveOn(this._context)
				.Subscribe(x =>
				{
					// The name must match a key registered by SetOrAddTrack or SetOrAddThreshold
					// above.
					var name = x.OName.ToString();
					// OVal must be a boxed double, or the unboxing cast throws.
					var xval = (double)x.OVal;
					this._plotIvpt.PlotControl.UpdateTrackThreshold(name, xval);
				});
			// Stored with the other subscriptions so it is disposed together with them.
			this._compDisp.Add(plotIvptTrackThresh);

			// Both plots attach the same handler, PlotControl_ThresholdUpdateEvent.
			this._plotIvpt.PlotControl.ThresholdUpdateEvent += this.PlotControl_ThresholdUpdateEvent;

			// Enable right-clicking people to export all values to csv
			this._plotIvpt.PlotControl.AddExportAllContextMenuEntry();
		}

		/// <summary>
		/// Updates the Plot fifos.
		/// </summary>
		/// <param name="tsObsVal"> The timestamped obsval.</param>
		private void UpdatePlotFifos(BaseObsVal tsObsVal)
		{
			// No point to update if fifo count is not in direct conversion mode
			if (!this._obderen294X.GetDictCNTMode)
			{
				// The gate here is GetDictCNTMode, not the GetDictCNTorSSHTMode used by the EC and
				// IVPT updates.
				return;
			}
			// The type of OVal selects the branch: a bool drives the indicator, a sample array
			// plots a batch, and a FastSSHTSet plots individual readings.
			if (tsObsVal.OVal is bool)
			{
				var isChecked = (bool)tsObsVal.OVal;
				this._plotFifos.PlotControl.PlotIndicator(isChecked);

			}
			else if (tsObsVal.OVal is ObjectContainer<int, double>[])
			{
				// This cast cannot yield null, since the is check above has already passed.
				var ssht = tsObsVal.OVal as ObjectContainer<int, double>[];
				// An empty array is skipped, because Average throws on an empty sequence.
				if (ssht.Length == 0)
				{
					return;
				}
				// The mean of the batch feeds both the matching multimeter and an "Avg" channel on
				// _plotIvpt.
				var avg = ssht.Average(o => o.Obj);
				var cName = tsObsVal.OName.ToString();
				// All sample values are sent to the channel as one sequence, together with a fixed
				// third argument.
				this._plotFifos.PlotControl.UpdateChannel(cName, ssht.Select(s => s.Obj), 0.000782);

				// _fifoChaStrings order: 0 = I1, 1 = I2, 2 = PasV, 3 = Aux. A name matching none
				// of them still gets plotted but updates no multimeter.
				if (cName == this._fifoChaStrings[0])
				{
					this._fastMultimeterI1.Value = avg;
				}
				else if (cName == this._fifoChaStrings[1])
				{
					this._fastMultimeterI2.Value = avg;
				}
				else if (cName == this._fifoChaStrings[2])
				{
					this._fastMultimeterPasV.Value = avg;
				}
				else if (cName == this._fifoChaStrings[3])
				{
					this._fastMultimeterAux.Value = avg;
				}
				// Plot Avg
				this._plotIvpt.PlotControl.UpdateChannel(cName + "Avg", avg, tsObsVal.Timestamp);
			}
			else if(tsObsVal.OVal is FastSSHTSet)
			{
				var sshts = tsObsVal.OVal as FastSSHTSet;
				// The is check has already passed, so sshts is not null here.
				if (sshts == null)
				{
					return;
				}
				// Only readings flagged as converted are plotted. All of them use
				// StartOfConversion as their X value and also update their multimeter.
				if (sshts.AuxConverted)
				{
					this._plotFifos.PlotControl.UpdateChannel(this._fifoChaStrings[3], sshts.AuxPhy, sshts.StartOfConversion);
					this._fastMultimeterAux.Value = sshts.AuxPhy;
				}
				if (sshts.I1Converted)
				{
					this._plotFifos.PlotControl.UpdateChannel(this._fifoChaStrings[0], sshts.I1Phy, sshts.StartOfConversion);
					this._fastMultimeterI1.Value = sshts.I1Phy;
				}
				if (sshts.I2Converted)
				{
					this._plotFifos.PlotControl.UpdateChannel(this._fifoChaStrings[1], sshts.I2Phy, sshts.StartOfConversion);
					this._fastMultimeterI2.Value = sshts.I2Phy;
				}
				if (sshts.PasVConverted)
				{
					this._plotFifos.PlotControl.UpdateChannel(this._fifoChaStrings[2], sshts.PasVPhy, sshts.StartOfConversion);
					this._fastMultimeterPasV.Value = sshts.PasVPhy;
				}
			}
		}

		/// <summary>
		/// Updates the plot ivpt.
		/// </summary>
		/// <param name="tsObsVal"> The timestamped observation val.</param>
		private void UpdatePlotIvpt(BaseObsVal tsObsVal)
		{
			// Values arriving while this mode is off are discarded; OVal must be a boxed double.
			if (this._obderen294X.GetDictCNTorSSHTMode)
			{
				this._plotIvpt.PlotControl.UpdateChannel(tsObsVal.OName.ToString(), (double)tsObsVal.OVal, tsObsVal.Timestamp);
			}
		}
	}
}
