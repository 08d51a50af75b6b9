/*
 * Builds a WinForms panel of grouped controls that write device registers and show register values
 * pushed back into it. Button, checkbox and combo handlers compose a byte and pass it to
 * WriteAndRead, which queues a write and then a read of the same address through DeviceAccess. The
 * owner delivers the values it reads to the Update methods. The owner must assign the public
 * addresses, bit masks and delegates, which the constructor leaves at their defaults. Masks are
 * read through lambdas at click time, so assigning them after construction works. Bit writes start
 * from the last value read back, and the _updating flag stops those readbacks from writing again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Controls;
using OBDEREN.MixedSignalDevices;

namespace OBDEREN2947_8_9_GUI
{
    /// <summary>
    /// Main operation panel: connection, auto update, measurement control (OPCTL), time base (TBC),
    /// alert response (ARA, OBDEREN2947) and, for the OBDEREN2949, fast channel (FACTL), ADC configuration,
    /// multiplexer slots, NTC and sense resistor. The buttons write the bits through DeviceAccess;
    /// FormMain feeds the register values back through the Update methods.
    /// </summary>
    public class MainCtrl : UserControl
    {
        /// <summary>
        /// Turns the clock choice and frequency into DIV and PRE through out parameters. WriteTbc
        /// calls it directly, so it must be assigned before the time base Set button is clicked.
        /// </summary>
        public delegate void CalcPreDivDelegate(bool intClk, double clk, out byte div, out byte pre);

        /// <summary>
        /// The connect button invokes one of these two depending on IsConnected, that is, on its
        /// own caption. Either may stay null, which makes the click do nothing.
        /// </summary>
        public Action Connect;
        public Action Disconnect;
        public Action ClearPlotsAction;
        public Action<bool> AutoUpdate;
        public Action<double> SetRsns;
        /// <summary>Writes div, pre and the external clock frequency.</summary>
        public Action<byte, byte, double> SetTbc;
        public CalcPreDivDelegate CalcPreDiv;
        /// <summary>
        /// When null, WriteAndRead and WriteNtc return without touching the device, and the ARA
        /// button does nothing.
        /// </summary>
        public IAsyncDeviceAccess DeviceAccess;

        /// <summary>
        /// Register addresses assigned by the owner; until then all are 0. WriteMux adds the slot
        /// index to SlotAddr or SlotFAddr.
        /// </summary>
        public int OpCtlAddr, FaCtlAddr, AdcCtlAddr, SlotAddr, SlotFAddr, TbCtlAddr;
        public int R2RAddr, RRef1Addr, RRef2Addr, NTC1AAddr, NTC1BAddr, NTC1CAddr, NTC2AAddr, NTC2BAddr, NTC2CAddr;
        /// <summary>
        /// Each mask is read through a lambda at the moment of a click or readback, not captured
        /// when the controls are built.
        /// </summary>
        public byte ClearBitMask, ResetBitMask, SingleMeasBitMask, ContMeasBitMask, SleepBitMask, AdjustUpdateBitMask;
        public byte ADCCfgNTC1Bitmask, ADCCfgNTC2Bitmask, ADCCfgP1ASVBitmask, ADCCfgP2ASVBitmask, ADCCfgNTCSLOT1Bitmask;
        public byte FastI1Bitmask, FastI2Bitmask, FastAuxBitmask, FastContBitmask;

        private readonly FlowLayoutPanel _flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly Button _connect = new Button { Text = "Connect", AutoSize = true };
        private readonly CheckBox _autoUpdate = new CheckBox { Text = "Auto update", AutoSize = true };
        private readonly Button _clearPlots = new Button { Text = "Clear plots", AutoSize = true };
        private readonly GroupBox _measGroup;
        private readonly CheckBox _cont = new CheckBox { Text = "Continuous", AutoSize = true, Appearance = Appearance.Button };
        private readonly CheckBox _sleep = new CheckBox { Text = "Sleep", AutoSize = true, Appearance = Appearance.Button };
        private readonly Label _opctl = new Label { AutoSize = true };
        private readonly GroupBox _tbcGroup;
        private readonly CheckBox _intClk = new CheckBox { Text = "Internal clock", AutoSize = true };
        private readonly TextBox _extClk = new TextBox { Width = 80 };
        private readonly Label _tbc = new Label { AutoSize = true };
        private readonly GroupBox _araGroup;
        private readonly Button _ara = new Button { Text = "ARA", AutoSize = true };
        private readonly Label _araResponse = new Label { AutoSize = true, MaximumSize = new Size(260, 0) };
        private readonly GroupBox _fastGroup;
        /// <summary>
        /// Maps each fast channel checkbox to a getter of its mask. ComposeBits builds FACTL from
        /// it, and ShowBits sets the boxes from a read value.
        /// </summary>
        private readonly Dictionary<CheckBox, Func<byte>> _fastBits = new Dictionary<CheckBox, Func<byte>>();
        private readonly GroupBox _adcGroup;
        private readonly Dictionary<CheckBox, Func<byte>> _adcBits = new Dictionary<CheckBox, Func<byte>>();
        private readonly GroupBox _muxGroup;
        /// <summary>
        /// Indexes 0 to 3 are slot 1 N, slot 1 P, slot 2 N and slot 2 P; 4 and 5 are fast N and
        /// fast P, matching muxNames and WriteMux.
        /// </summary>
        private readonly ComboBox[] _mux = new ComboBox[6];
        private readonly GroupBox _ntcGroup;
        private readonly ComboBox _ntc1 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        private readonly ComboBox _ntc2 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        private readonly Label _ntcPars = new Label { AutoSize = true };
        /// <summary>
        /// Holds the last value read for each address. Entries accumulate, so the label keeps
        /// values from earlier reads of other addresses.
        /// </summary>
        private readonly Dictionary<int, double> _ntcRsnsPars = new Dictionary<int, double>();
        private readonly GroupBox _rsnsGroup;
        private readonly TextBox _rsns = new TextBox { Width = 80 };
        private readonly PermanentToolTip _connectInfo = new PermanentToolTip();
        /// <summary>
        /// Last register values read back. Clear, Adjust/Update, FACTL and ADC configuration writes
        /// start from them, so bits without a control keep their state.
        /// </summary>
        private byte _opctlValue, _factlValue, _adcconfValue;
        /// <summary>
        /// True only while ShowBits sets checkboxes, so their CheckedChanged handlers skip writing.
        /// </summary>
        private bool _updating;

        public MainCtrl()
        {
            Controls.Add(_flow);

            _connect.Click += (s, e) => (IsConnected ? Disconnect : Connect)?.Invoke();
            _autoUpdate.Click += (s, e) => AutoUpdate?.Invoke(_autoUpdate.Checked);
            _clearPlots.Click += (s, e) => ClearPlotsAction?.Invoke();
            _flow.Controls.Add(Group("Connection", _connect, _autoUpdate, _clearPlots));

            // Continuous and Sleep write their mask alone or 0, not merged with _opctlValue, so
            // every other OPCTL bit is written as 0. Setting Checked from UpdateState raises no
            // Click, so readbacks do not write.
            _cont.Click += (s, e) => WriteOpCtl(_cont.Checked ? ContMeasBitMask : (byte)0);
            _sleep.Click += (s, e) => WriteOpCtl(_sleep.Checked ? SleepBitMask : (byte)0);
            // Single and Reset write their mask alone, while Clear ORs its bit into the last OPCTL
            // value read. Example: a last value of 0x08 and a clear mask of 0x02 write 0x0A.
            _measGroup = Group("Measurement",
                OpButton("Single", () => SingleMeasBitMask),
                _cont,
                OpButton("Clear", () => (byte)(_opctlValue | ClearBitMask)),
                OpButton("Reset", () => ResetBitMask),
                _sleep,
                _opctl);
            _flow.Controls.Add(_measGroup);

            var setTbc = new Button { Text = "Set", AutoSize = true };
            setTbc.Click += (s, e) => WriteTbc();
            // Disables the frequency box for the internal clock. WriteTbc then ignores its text
            // and passes a clock of 0.
            _intClk.CheckedChanged += (s, e) => _extClk.Enabled = !_intClk.Checked;
            _tbcGroup = Group("Time base", _intClk, new Label { Text = "Ext. clock / Hz", AutoSize = true }, _extClk, setTbc, _tbc);
            _flow.Controls.Add(_tbcGroup);

            _ara.Click += (s, e) => DeviceAccess?.AsyncAra();
            _araGroup = Group("Alert response", _ara, _araResponse);
            _flow.Controls.Add(_araGroup);

            // Any box change writes the whole FACTL byte, composed from the last value read and
            // all four boxes.
            _fastGroup = Group("Fast channel",
                BitBox("I1", _fastBits, () => FastI1Bitmask, WriteFaCtl),
                BitBox("I2", _fastBits, () => FastI2Bitmask, WriteFaCtl),
                BitBox("Aux", _fastBits, () => FastAuxBitmask, WriteFaCtl),
                BitBox("Continuous", _fastBits, () => FastContBitmask, WriteFaCtl));
            _flow.Controls.Add(_fastGroup);

            _adcGroup = Group("ADC configuration",
                BitBox("NTC1", _adcBits, () => ADCCfgNTC1Bitmask, WriteAdcConfig),
                BitBox("NTC2", _adcBits, () => ADCCfgNTC2Bitmask, WriteAdcConfig),
                BitBox("P1 as V", _adcBits, () => ADCCfgP1ASVBitmask, WriteAdcConfig),
                BitBox("P2 as V", _adcBits, () => ADCCfgP2ASVBitmask, WriteAdcConfig),
                BitBox("NTC slot 1", _adcBits, () => ADCCfgNTCSLOT1Bitmask, WriteAdcConfig));
            _flow.Controls.Add(_adcGroup);

            var muxTable = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            var muxNames = new[] { "Slot 1 N", "Slot 1 P", "Slot 2 N", "Slot 2 P", "Fast N", "Fast P" };
            for (int i = 0; i < _mux.Length; i++)
            {
                // Copy of the loop variable. A for loop shares one i, so lambdas capturing it
                // would all see 6 after the loop and index past the array.
                int index = i;
                _mux[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
                // SelectionChangeCommitted fires for user choices only, not when
                // UpdateMuxSlotConfig sets SelectedItem, so showing a readback does not write it
                // again.
                _mux[i].SelectionChangeCommitted += (s, e) => WriteMux(index);
                muxTable.Controls.Add(new Label { Text = muxNames[i], AutoSize = true, Anchor = AnchorStyles.Left });
                muxTable.Controls.Add(_mux[i]);
            }
            _muxGroup = Group("Multiplexer", muxTable);
            _flow.Controls.Add(_muxGroup);

            // Each NTC box writes its own three coefficient addresses and its own reference
            // resistor address.
            _ntc1.SelectionChangeCommitted += (s, e) => WriteNtc(_ntc1, NTC1AAddr, NTC1BAddr, NTC1CAddr, RRef1Addr);
            _ntc2.SelectionChangeCommitted += (s, e) => WriteNtc(_ntc2, NTC2AAddr, NTC2BAddr, NTC2CAddr, RRef2Addr);
            _ntcGroup = Group("NTC", new Label { Text = "NTC1", AutoSize = true }, _ntc1, new Label { Text = "NTC2", AutoSize = true }, _ntc2, _ntcPars);
            _flow.Controls.Add(_ntcGroup);

            var setRsns = new Button { Text = "Set", AutoSize = true };
            setRsns.Click += (s, e) => WriteRsns();
            _rsnsGroup = Group("Sense resistor / Ohm", _rsns, setRsns);
            _flow.Controls.Add(_rsnsGroup);

            // Device groups and auto update start disabled until the owner enables them; connect
            // and clear plots stay usable.
            DeviceControlsEnabled = false;
        }

        /// <summary>
        /// The flow panel is the group's only child, at Controls[0]; AddAdjustUpdateButton adds to
        /// it through that index.
        /// </summary>
        private static GroupBox Group(string text, params Control[] controls)
        {
            var flow = new FlowLayoutPanel { Location = new Point(3, 16), AutoSize = true, FlowDirection = FlowDirection.TopDown };
            flow.Controls.AddRange(controls);
            var group = new GroupBox { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            group.Controls.Add(flow);
            return group;
        }

        private Button OpButton(string text, Func<byte> value)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => WriteOpCtl(value());
            return button;
        }

        /// <summary>
        /// Registers the box's mask getter in the given dictionary. It writes on each change the
        /// user makes, but not while ShowBits runs.
        /// </summary>
        private CheckBox BitBox(string text, Dictionary<CheckBox, Func<byte>> bits, Func<byte> mask, Action write)
        {
            var box = new CheckBox { Text = text, AutoSize = true };
            bits[box] = mask;
            box.CheckedChanged += (s, e) => { if (!_updating) write(); };
            return box;
        }

        /// <summary>
        /// Sets or clears each box's mask bits in the current value, leaving bits that no box
        /// covers as they were. Example with masks 0x01 (checked) and 0x80 (unchecked): current
        /// 0x84 becomes 0x05.
        /// </summary>
        private static byte ComposeBits(byte current, Dictionary<CheckBox, Func<byte>> bits)
        {
            foreach (var pair in bits)
            {
                // The | and ~ operators work on int in C#, so the result is cast back to byte.
                current = pair.Key.Checked ? (byte)(current | pair.Value()) : (byte)(current & ~pair.Value());
            }
            return current;
        }

        /// <summary>
        /// A box is checked when any bit of its mask is set in the value.
        /// </summary>
        private void ShowBits(byte value, Dictionary<CheckBox, Func<byte>> bits)
        {
            // Without the flag, each checkbox set here would write the register and queue another
            // read, whose result would be shown the same way again.
            _updating = true;
            foreach (var pair in bits)
            {
                pair.Key.Checked = (value & pair.Value()) != 0;
            }
            _updating = false;
        }

        /// <summary>
        /// Writes the register and reads it back, so that bits the device clears by itself are shown.
        /// </summary>
        private void WriteAndRead(int addr, object value)
        {
            if (DeviceAccess == null) return;
            DeviceAccess.AsyncDeviceWriter(addr, value);
            DeviceAccess.AsyncDeviceReader(addr);
        }

        private void WriteOpCtl(byte value) => WriteAndRead(OpCtlAddr, value);

        private void WriteFaCtl() => WriteAndRead(FaCtlAddr, ComposeBits(_factlValue, _fastBits));

        private void WriteAdcConfig() => WriteAndRead(AdcCtlAddr, ComposeBits(_adcconfValue, _adcBits));

        /// <summary>
        /// Maps the combo index to an address: index 3 (slot 2 P) writes SlotAddr + 3, and index 5
        /// (fast P) writes SlotFAddr + 1. Nothing is written when no item is selected.
        /// </summary>
        private void WriteMux(int index)
        {
            var item = _mux[index].SelectedItem as ObjectContainer<string, byte>;
            if (item == null) return;
            // Slots 1 and 2 (N, P) sit at SlotAddr on; the fast channel's N, P at SlotFAddr on.
            WriteAndRead(index < 4 ? SlotAddr + index : SlotFAddr + index - 4, item.Obj);
        }

        /// <summary>
        /// Writes A, B, C and the reference resistor in that order, then queues reads of all four
        /// so their values come back for display.
        /// </summary>
        private void WriteNtc(ComboBox box, int aAddr, int bAddr, int cAddr, int rRefAddr)
        {
            // Obj0 to Obj3 go to the A, B, C and reference resistor addresses in that order.
            var ntc = box.SelectedItem as ObjectContainer<string, double, double, double, double>;
            if (ntc == null || DeviceAccess == null) return;
            DeviceAccess.AsyncDeviceWriter(aAddr, ntc.Obj0);
            DeviceAccess.AsyncDeviceWriter(bAddr, ntc.Obj1);
            DeviceAccess.AsyncDeviceWriter(cAddr, ntc.Obj2);
            DeviceAccess.AsyncDeviceWriter(rRefAddr, ntc.Obj3);
            foreach (var addr in new[] { aAddr, bAddr, cAddr, rRefAddr }) DeviceAccess.AsyncDeviceReader(addr);
        }

        private void WriteTbc()
        {
            // Stays 0 for the internal clock, and CalcPreDiv and SetTbc receive that 0.
            double clk = 0;
            // Rejects text that is not a positive number in invariant format. NumberStyles.Float
            // accepts 32768 or 3.2768e4 but not 32,768, and 0 or -5 also fail.
            if (!_intClk.Checked && (!double.TryParse(_extClk.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out clk) || clk <= 0))
            {
                // On bad input the text is selected for retyping and nothing is written.
                _extClk.SelectAll();
                _extClk.Focus();
                return;
            }
            CalcPreDiv(_intClk.Checked, clk, out byte div, out byte pre);
            SetTbc?.Invoke(div, pre, clk);
        }

        private void WriteRsns()
        {
            // Same rule as the external clock: 0.005 passes, while 0 and 5,0 fail and leave the
            // text selected with nothing sent.
            if (!double.TryParse(_rsns.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double rsns) || rsns <= 0)
            {
                _rsns.SelectAll();
                _rsns.Focus();
                return;
            }
            SetRsns?.Invoke(rsns);
        }

        /// <summary>Shows the OPCTL register.</summary>
        public void UpdateState(byte value)
        {
            // Stored for the Clear and Adjust/Update buttons, which OR their bit into it.
            _opctlValue = value;
            _cont.Checked = (value & ContMeasBitMask) != 0;
            _sleep.Checked = (value & SleepBitMask) != 0;
            _opctl.Text = string.Format("OPCTL 0x{0:X2}", value);
        }

        public void UpdateTbc(byte pre, byte div, double extClk, bool intClk)
        {
            // Raises CheckedChanged, which enables or disables the frequency box to match.
            _intClk.Checked = intClk;
            // Left alone while the user edits it. G6 prints 32768 as 32768 and 1234567 as
            // 1.23457E+06, which WriteTbc parses back.
            if (!_extClk.Focused) _extClk.Text = extClk.ToString("G6", CultureInfo.InvariantCulture);
            _tbc.Text = string.Format("PRE {0}, DIV {1}", pre, div);
        }

        public void UpdateStateFastControl(byte value)
        {
            // Stored before the boxes change, so ComposeBits starts from this value at the next
            // user change.
            _factlValue = value;
            ShowBits(value, _fastBits);
        }

        public void UpdateStateAdcConfig(byte value)
        {
            _adcconfValue = value;
            ShowBits(value, _adcBits);
        }

        public void UpdateMuxSlotConfig(int index, byte value)
        {
            // Selects the first item whose byte equals the value. With no match, FirstOrDefault
            // returns null and the selection is cleared. index must be 0 to 5.
            _mux[index].SelectedItem = _mux[index].Items.Cast<ObjectContainer<string, byte>>().FirstOrDefault(o => o.Obj == value);
        }

        public void MuxClear()
        {
            // MuxPopulate appends, so clearing first keeps each choice from appearing twice.
            foreach (var box in _mux) box.Items.Clear();
        }

        public void MuxPopulate(IEnumerable<ObjectContainer<string, byte>> items)
        {
            // Materialised once, so a one-pass sequence fills all six boxes; the boxes share the
            // same item objects.
            var array = items.ToArray();
            foreach (var box in _mux)
            {
                // Each box shows the items' Tag property.
                box.DisplayMember = "Tag";
                box.Items.AddRange(array);
            }
        }

        public void NTCClear()
        {
            _ntc1.Items.Clear();
            _ntc2.Items.Clear();
        }

        public void NTCPopulate(ObjectContainer<string, double, double, double, double>[] items)
        {
            // Both NTC boxes get the same array of items, appended after any already there.
            foreach (var box in new[] { _ntc1, _ntc2 })
            {
                box.DisplayMember = "Tag";
                box.Items.AddRange(items);
            }
        }

        /// <summary>Shows the NTC coefficients and resistors read from the device.</summary>
        public void UpdateNTCRsnsPars(int addr, double value)
        {
            // A later read of the same address replaces the earlier value.
            _ntcRsnsPars[addr] = value;
            // Fixed display order; only addresses read so far appear. Example: after reading only
            // RRef1Addr, as 10000, the label reads RREF1 = 10000.
            var names = new[]
            {
                new { Addr = NTC1AAddr, Name = "NTC1 A" }, new { Addr = NTC1BAddr, Name = "NTC1 B" }, new { Addr = NTC1CAddr, Name = "NTC1 C" },
                new { Addr = NTC2AAddr, Name = "NTC2 A" }, new { Addr = NTC2BAddr, Name = "NTC2 B" }, new { Addr = NTC2CAddr, Name = "NTC2 C" },
                new { Addr = RRef1Addr, Name = "RREF1" }, new { Addr = RRef2Addr, Name = "RREF2" }, new { Addr = R2RAddr, Name = "R2R" }
            };
            _ntcPars.Text = string.Join(Environment.NewLine, names
                .Where(n => _ntcRsnsPars.ContainsKey(n.Addr))
                .Select(n => string.Format(CultureInfo.InvariantCulture, "{0} = {1:G6}", n.Name, _ntcRsnsPars[n.Addr])));
        }

        /// <summary>Adds the adjust/update button (OBDEREN2949) to the measurement group.</summary>
        public void AddAdjustUpdateButton()
        {
            // Controls[0] is the flow panel from Group, so the button lands after the OPCTL label.
            // Each call adds another button.
            _measGroup.Controls[0].Controls.Add(OpButton("Adjust/Update", () => (byte)(_opctlValue | AdjustUpdateBitMask)));
        }

        /// <summary>Removes the alert response group (OBDEREN2949).</summary>
        public void AraRemoveAllControls()
        {
            // The group is only detached; DeviceControlsEnabled still sets its Enabled.
            _flow.Controls.Remove(_araGroup);
        }

        /// <summary>Removes the groups only the OBDEREN2949 has.</summary>
        public void RemoveAllControls2949()
        {
            // These groups are detached from the panel but kept, so later Update calls still set
            // their controls.
            foreach (var group in new[] { _fastGroup, _adcGroup, _muxGroup, _ntcGroup, _rsnsGroup })
                _flow.Controls.Remove(group);
        }

        /// <summary>Points the user at the connect button.</summary>
        public void ShowConnectInfo()
        {
            // Sets the tooltip text on the connect button and then shows the permanent tooltip.
            _connectInfo.SetToolTip(_connect, "Click here to connect to the demo board.");
            _connectInfo.Show();
        }

        /// <summary>The sense resistor in ohms; setting it also applies it to the device.</summary>
        public string Rsns
        {
            get { return _rsns.Text; }
            set
            {
                // Sets the text and applies it at once. Invalid text is only selected, and SetRsns
                // is not called.
                _rsns.Text = value;
                WriteRsns();
            }
        }

        public bool AraEnable
        {
            set { _ara.Enabled = value; }
        }

        public Color AraForeColor
        {
            set { _araResponse.ForeColor = value; }
        }

        public string AraResponse
        {
            set { _araResponse.Text = value; }
        }

        public bool DeviceControlsEnabled
        {
            set
            {
                // Includes groups that the Remove methods detached, since they remain fields of
                // this control.
                foreach (var group in new[] { _measGroup, _tbcGroup, _araGroup, _fastGroup, _adcGroup, _muxGroup, _ntcGroup, _rsnsGroup })
                    group.Enabled = value;
                _autoUpdate.Enabled = value;
            }
        }

        public bool IsConnected
        {
            // The connection state lives only in the button caption. The owner reports it through
            // the setter, and the click handler reads it back.
            get { return _connect.Text == "Disconnect"; }
            set { _connect.Text = value ? "Disconnect" : "Connect"; }
        }

        public bool AutoUpdateState
        {
            set { _autoUpdate.Checked = value; }
        }
    }
}
