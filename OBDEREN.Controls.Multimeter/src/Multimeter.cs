/*
 * Shows a measured value plus its minimum and maximum as text in three labels, scaled and
 * formatted for the currently selected unit. The arrays _format, _unit and _gainFactor run in
 * parallel and are indexed by _selectedUnitFormat; SetUnit fills or grows them and derives a
 * format pattern from a range and resolution. Changing the selected unit, its format or HideMinMax
 * ends in UpdateLayout, which rebuilds FormatString, sizes and places the labels from the pattern
 * text, then redraws the stored values. The Value, Min and Max setters keep raw numbers and apply
 * the gain factor only when rendering text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OBDEREN.Controls.Multimeter
{
	public partial class Multimeter : UserControl
	{
	    private double _value;
	    private double _min;
	    private double _max;
	    private bool _hideMinMax;
	    /// <summary>
	    /// Parallel per-unit arrays; every index must be valid in all three, because Unit, Format
	    /// and GainFactor read them with the same _selectedUnitFormat.
	    /// </summary>
	    private string[] _format;
	    private string[] _unit;
	    private double[] _gainFactor;
	    private int _selectedUnitFormat;


	    public Multimeter()
		{
		    InitializeComponent();

            // Removes the designer's placeholder item; real entries are built in
            // cmsUnitFormat_Opening each time the menu opens.
            cmsUnitFormat.Items.Clear();
            // Gives the direct child controls the same unit menu as the control itself.
            foreach (var ctrl in Controls.OfType<Control>())
            {
                ctrl.ContextMenuStrip = cmsUnitFormat;
            }
		    cmsUnitFormat.Opening += cmsUnitFormat_Opening;
		    cmsUnitFormat.ItemClicked += cmsUnitFormat_ItemClicked;

            // Seeds one unit entry at index 0 so UpdateLayout and the value setters can index the
            // arrays before any SetUnit call.
            _format = new[] {"##0.0##"};
            _unit = new[]{"U"};
            _gainFactor = new double[]{1};

		    _hideMinMax = false;
		    this.HidePositiveSign = false;
            
		    // LblMargin must be set before UpdateLayout, which uses it to place the captions and
		    // value labels.
		    this.LblMargin = 4;
            UpdateLayout();
		}

        private void cmsUnitFormat_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            var selectedItem = e.ClickedItem as ToolStripMenuItem;
            // Ignores clicks on items without an int Tag, meaning anything not built by the
            // Opening handler.
            if (selectedItem == null || !(selectedItem.Tag is int)) return;
            
            var selectedFormat = (int) selectedItem.Tag;
            UnitFormatSelect = selectedFormat;
        }

        private void cmsUnitFormat_Opening(object sender, CancelEventArgs e)
        {
            // With a single unit there is nothing to choose, so the menu is cancelled; otherwise
            // it is rebuilt so the check mark follows the current selection.
            if (_unit.Length > 1)
            {
                cmsUnitFormat.Items.Clear();
                for (int i = 0; i < _unit.Length; i++)
                {
                    var item = new ToolStripMenuItem(_unit[i]) { Tag = i, Checked = i == _selectedUnitFormat };
                    cmsUnitFormat.Items.Add(item);
                }
            }else e.Cancel = true;
        }

        public int LblMargin { get; set; }

        public void Activate()
        {
            // Re-runs on the UI thread when called from another thread, because Enabled and
            // Visible must be set there.
            if (InvokeRequired)
            {
                Invoke(new Action(Activate));
                return;
            }
            Enabled = true;
            Visible = true;
        }

        /// <summary>
        /// Grows the arrays to index+1 and keeps the existing entries; slots skipped between the
        /// old length and index stay null or 0. It then selects index and sets its format through
        /// SetPrecision, whose Format assignment triggers UpdateLayout.
        /// </summary>
        public void SetUnit(int index, string unit, double gainFactor, double absMax, double lsb)
        {
            if (index >= _unit.Length)
            {
                var tmpUnit = new string[index+1];
                var tmpFormat = new string[index + 1];
                var tmpGainFactor = new double[index + 1];
                _format.CopyTo(tmpFormat, 0);
                _unit.CopyTo(tmpUnit, 0);
                _gainFactor.CopyTo(tmpGainFactor, 0);
                _format = tmpFormat;
                _unit = tmpUnit;
                _gainFactor = tmpGainFactor;
            }
            _selectedUnitFormat = index;
            _unit[_selectedUnitFormat] = unit;
            _gainFactor[_selectedUnitFormat] = gainFactor;
            SetPrecision(absMax, lsb);
        }

        public void SetUnit(int index, string unit)
        {
            // Unlike the five-argument overload, this one never grows the arrays and silently
            // ignores an unknown index.
            if (index >= _unit.Length) return;
            _unit[index] = unit;
            UnitFormatSelect = index;
        }

        public int UnitFormatSelect
        {
            get { return _selectedUnitFormat; }
            set
            {
                if (value >= _unit.Length) throw new Exception("Out of range");
                _selectedUnitFormat = value;
                UpdateLayout();
            }
        }

        private string Unit
        {
            get { return _unit[_selectedUnitFormat]; }
        }

        private string FormatString { get; set; }
        /// <summary>
        /// Read only in UpdateControlText, so a change shows on the next value update or layout.
        /// </summary>
        public bool HidePositiveSign { get; set; }

        public bool HideMinMax
        {
		    private get { return _hideMinMax; }
		    set
		    {
		        _hideMinMax = value;
		        UpdateLayout();
		    }
		}

        private String Format
        {
            get { return _format[_selectedUnitFormat]; }
            set
            {
                _format[_selectedUnitFormat] = value;
                UpdateLayout();
            }
        }

        public double GainFactor
        {
            get { return _gainFactor[_selectedUnitFormat]; }
        }

	    private void SetPrecision(double absMax, double lsb)
	    {
	        // Counts the decimal places needed to show lsb by scaling it by 10 until it reaches 1:
	        // lsb 0.05 gives 0.5 and then 5, so 2 digits. Because the loop runs at least once, the
	        // result is never below 1.
	        var fractionalDigits = 0;
	        do
	        {
	            fractionalDigits++;
	            lsb *= 10;
	        } while (lsb < 1);
	        SetPrecision(absMax, fractionalDigits);
	    }

	    private void SetPrecision(double absMax, int fractionalDigits)
	    {
	        // Counts the integer digits of |absMax|, with a minimum of one: 250 becomes 25, 2.5
	        // and 0.25, giving 3.
	        var digits = 0;
            var tmpAbsMax = Math.Abs(absMax);
	        do
	        {
	            digits++;
	            tmpAbsMax /= 10;
	        } while (tmpAbsMax >= 1);
            SetPrecision(digits + fractionalDigits, fractionalDigits);
	    }

	    private void SetPrecision(int digits, int fractionalDigits)
	    {
	        // Trace for digits 5 and fractionalDigits 2: "######" becomes "####0.0##" after the
	        // insert at position 4, then Substring(1, 7) gives "###0.0#", which has up to 4
	        // integer places and 2 decimals. The outer str.Length is the length before the insert.
	        var str = new string('#', digits + 1);
	        if (fractionalDigits > 0)
	        {
	            str = str.Insert(str.Length-fractionalDigits, "0.0").Substring(1, str.Length+1);
	        }
	        else
	        {
	            str += "0";
	            str = str.Substring(0, str.Length - 1);
	        }
	        Format = str;
	    }

        public string ValLable
        {
            get
            {
                return GrpValue.Text;
            }
            set
            {
                GrpValue.Text = value;
            }
        }

	    void MakeAutoSize()
        {
            var lblList = new[] { LblCurrent, LblMax, LblMin };
	        var size = new Size(0, 0);
		    foreach (var lbl in lblList)
		    {
                // Clearing MinimumSize and Size lets a label shrink when the new text is narrower;
                // toggling AutoSize measures the text, and 7 pixels are then added to the width.
                lbl.AutoSize = false;
                lbl.MinimumSize = size;
                lbl.Size = size;
                lbl.AutoSize = true;
                var lblSize = lbl.Size;
                lbl.AutoSize = false;
                lblSize.Width += 7;
                lbl.Size = lblSize;
            }
        }

        void UpdateLayout()
        {
            SuspendLayout();
            LblMax.Visible = !_hideMinMax;  
            LblMin.Visible = !_hideMinMax;
            CapMax.Visible = !_hideMinMax;
            CapMin.Visible = !_hideMinMax;
          
            //Calculate the size of the labels
            FormatString = "{0:" + this.Format + "} " + this.Unit;

            // The labels are sized on the pattern text itself, for example "###0.0# V", and the
            // Courier New font set in the designer gives every character the same width.
            LblCurrent.Text = this.Format + " " + this.Unit;
            LblMin.Text = LblCurrent.Text;
            LblMax.Text = LblCurrent.Text;

            MakeAutoSize();
            LblCurrent.MinimumSize = new Size(LblCurrent.Size.Width, 0);
            LblMax.MinimumSize = new Size(LblMax.Size.Width, 0);
            LblMin.MinimumSize = new Size(LblMin.Size.Width, 0);

            // Both captions sit one margin to the right of the current reading; the value labels
            // start half a margin (integer division) past the wider caption.
            CapMin.Left = LblCurrent.Right + LblMargin;
            CapMax.Left = LblCurrent.Right + LblMargin;

		    var maxLeft = Math.Max(CapMin.Right, CapMax.Right);
            LblMax.Left = maxLeft + LblMargin / 2;
		    LblMin.Left = maxLeft + LblMargin / 2;

		    GrpValue.Width = (HideMinMax ? LblCurrent.Right : LblMin.Right) + LblMargin + GrpValue.Margin.Right;

            var space = LblMin.Height + LblMax.Height + 2;

		    LblMax.Top = LblMin.Bottom + 2;
            CapMax.Top = LblMax.Top;
		    CapMin.Top = LblMin.Top;
            // With min/max hidden, the height adds the gap between the tops of LblCurrent and
            // LblMin; with the designer's tops of 19 and 11, that gap is 8 pixels.
            GrpValue.Height = LblCurrent.Top + (HideMinMax ? LblCurrent.Height+(LblCurrent.Top-LblMin.Top) : space);
	        
            //Update values
	        Value = _value;
	        Min = _min;
	        Max = _max;
            ResumeLayout();
		}

        public void SetValue(double val)
        {
            _value = val;
            // The raw value is kept and the gain is applied only for display, so switching units
            // re-renders the same reading.
            UpdateControlText(_value * _gainFactor[_selectedUnitFormat], LblCurrent);
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                UpdateControlText(_value * _gainFactor[_selectedUnitFormat], LblCurrent);
            }

        }

        public double Min
        {
            get { return _min; }
            set
            {
                _min = value;
                UpdateControlText(_min * _gainFactor[_selectedUnitFormat], LblMin);
            }
        }

        public double Max
        {
            get { return _max; }
            set
            {
                _max = value;
                UpdateControlText(_max * _gainFactor[_selectedUnitFormat], LblMax);
            }
        }

        public Color DisplayForeColor
        {
            get { return LblCurrent.ForeColor; }
            set
            {
                LblCurrent.ForeColor = value;
                LblMin.ForeColor = value;
                LblMax.ForeColor = value;
            }
        }

        public Color DisplayBackColor
        {
            get { return LblCurrent.BackColor; }
            set
            {
                LblCurrent.BackColor = value;
                LblMin.BackColor = value;
                LblMax.BackColor = value;
            }
        }

        void UpdateControlText(double value, Control lbl)
        {
            var txt = string.Format(FormatString, value);
            // Zero and positive values get a leading "+" unless HidePositiveSign is set; with
            // "{0:###0.0} V", 12.34 becomes "+12.3 V".
            if (!HidePositiveSign && value >= 0) txt = "+" + txt;
            lbl.Text = txt;
        }
    }
}
