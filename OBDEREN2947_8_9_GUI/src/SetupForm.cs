/*
 * Builds a fixed-size connection dialog whose controls hold the choices, which the caller reads
 * back through the public properties once the dialog closes with OK. The COM port list is filled
 * with the system's port names when the dialog is built and again each time the list drops down.
 * The list can only be edited while auto detect is unchecked. Closing with OK is refused until the
 * slave address text parses as a byte, so after OK the SlaveAddress property, which parses the
 * same text, returns that parsed value and not its fallback of 0.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;

namespace OBDEREN2947_8_9_GUI
{
    /// <summary>
    /// Connection dialog: serial port (or auto detect), serial interface of the device and I2C slave
    /// address.
    /// </summary>
    public class SetupForm : Form
    {
        private readonly CheckBox _autoDetect = new CheckBox { Text = "Auto detect COM port", AutoSize = true, Checked = true };
        private readonly ComboBox _comport = new ComboBox { Width = 200 };
        private readonly ComboBox _eser = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        /// <summary>
        /// The default text parses to 0, so an untouched dialog passes the check in OnFormClosing.
        /// </summary>
        private readonly TextBox _slaveAddress = new TextBox { Text = "0x00", Width = 200 };

        public SetupForm()
        {
            Text = "Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _eser.Items.AddRange(new object[] { "Auto", "I2C", "SPI" });
            // Selecting "Auto" up front keeps Eser from returning null, because a DropDownList
            // offers the user no way to clear the choice.
            _eser.SelectedIndex = 0;
            _autoDetect.CheckedChanged += (s, e) => _comport.Enabled = !_autoDetect.Checked;
            // The box is checked in its initializer before the handler is attached, so the handler
            // never ran and the port box must be disabled here to match.
            _comport.Enabled = false;
            // Refilling on drop down lets ports that appeared after the dialog opened be chosen.
            _comport.DropDown += (s, e) => FillPorts();
            FillPorts();

            // A button with a DialogResult closes the form with that result, and OnFormClosing
            // reads it to decide whether to validate.
            var ok = new Button { Text = "Connect", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            table.Controls.Add(_autoDetect, 0, 0);
            table.SetColumnSpan(_autoDetect, 2);
            table.Controls.Add(new Label { Text = "COM port", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            table.Controls.Add(_comport, 1, 1);
            table.Controls.Add(new Label { Text = "Serial interface", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
            table.Controls.Add(_eser, 1, 2);
            table.Controls.Add(new Label { Text = "I2C slave address", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
            table.Controls.Add(_slaveAddress, 1, 3);
            table.Controls.Add(ok, 0, 4);
            table.Controls.Add(cancel, 1, 4);
            Controls.Add(table);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void FillPorts()
        {
            // Whatever was typed or chosen survives the refill, and only an empty box takes the
            // first port name. With ports COM3 and COM4, an empty box becomes COM3, a typed COM9
            // stays COM9, and with no ports the text is left as it was.
            var text = _comport.Text;
            _comport.Items.Clear();
            _comport.Items.AddRange(SerialPort.GetPortNames());
            _comport.Text = string.IsNullOrEmpty(text) && _comport.Items.Count > 0 ? (string)_comport.Items[0] : text;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A slave address that is no byte keeps the dialog open.
            if (DialogResult == DialogResult.OK && !TryParseSlaveAddress(out _))
            {
                MessageBox.Show(this, "The slave address must be a byte, e.g. 0x67 or 103.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _slaveAddress.SelectAll();
                // Cancelling the close keeps the dialog open with the bad text selected, ready to
                // be typed over.
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        private bool TryParseSlaveAddress(out byte value)
        {
            var s = _slaveAddress.Text.Trim();
            // A leading "0x" in any case means hex, otherwise decimal, after trimming spaces.
            // "0x67" and "103" both give 103, while "0x100", "256", "-1" and a bare "0x" fail
            // because they are not a byte.
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? byte.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
                : byte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool AutoDetectComPort => _autoDetect.Checked;

        /// <summary>
        /// The box is editable, so this may be a name that is not in the list.
        /// </summary>
        public string Comport => _comport.Text;

        /// <summary>
        /// "Auto", "I2C" or "SPI", as FormMain.ConnectComPort expects.
        /// </summary>
        public string Eser => (string)_eser.SelectedItem;

        public byte SlaveAddress => TryParseSlaveAddress(out var value) ? value : (byte)0;
    }
}
