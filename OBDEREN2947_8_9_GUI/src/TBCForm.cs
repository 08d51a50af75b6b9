/*
 * Shows, for a clock frequency typed in Hz, the prescaler and divider returned by the delegate
 * passed to the constructor, together with the time base they give. Calculate runs once when the
 * form is built, for the default 4e6, and again on each click of the button or press of Enter,
 * since that button is the accept button.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using OBDEREN.MixedSignalDevices;

namespace OBDEREN2947_8_9_GUI
{
    /// <summary>
    /// TBC calculator: prescaler and divider for an external clock frequency and the resulting
    /// time base, as the device computes them.
    /// </summary>
    public class TBCForm : Form
    {
        /// <summary>
        /// The owner supplies the mapping from a clock in Hz to the PRE/DIV pair, so this form only
        /// parses the input and formats the result.
        /// </summary>
        private readonly Func<double, OBDEREN2947_8_9.StructTbc> _calcPreDiv;
        private readonly TextBox _clock = new TextBox { Text = "4e6", Width = 150 };
        private readonly Label _result = new Label { AutoSize = true };

        public TBCForm(Func<double, OBDEREN2947_8_9.StructTbc> calcPreDiv)
        {
            _calcPreDiv = calcPreDiv;
            Text = "TBC Calculator";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var calc = new Button { Text = "Calculate" };
            calc.Click += (s, e) => Calculate();
            var table = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Padding = new Padding(8) };
            table.Controls.Add(new Label { Text = "External clock / Hz", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            table.Controls.Add(_clock, 1, 0);
            table.Controls.Add(calc, 2, 0);
            table.Controls.Add(_result, 0, 1);
            table.SetColumnSpan(_result, 3);
            Controls.Add(table);
            AcceptButton = calc;
            Calculate();
        }

        private void Calculate()
        {
            // Invariant-culture float parsing accepts exponent forms such as 4e6. Zero and
            // negative values are turned away before the delegate and the division below see them.
            if (!double.TryParse(_clock.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double clk) || clk <= 0)
            {
                _result.Text = "Enter a clock frequency in Hz, e.g. 4e6.";
                _clock.SelectAll();
                return;
            }
            var tbc = _calcPreDiv(clk);
            // Time base as in OBDEREN2947_8_9.ClockFactor: period * 2^PRE * (DIV + 1).
            var tb = (1 << tbc.Pre) * (tbc.Div + 1) / clk;
            // Worked example: PRE 3 and DIV 9 at 4e6 Hz give 2^3 * (9 + 1) / 4e6 = 80 / 4e6 = 2e-5
            // s.
            _result.Text = string.Format(CultureInfo.InvariantCulture, "PRE = {0}, DIV = {1}, time base = {2:G4} s", tbc.Pre, tbc.Div, tb);
        }
    }
}
