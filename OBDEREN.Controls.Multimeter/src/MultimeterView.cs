using System.Collections.Generic;
using System.Windows.Forms;

namespace OBDEREN.Controls.Multimeter
{
    /// <summary>
    /// A flow panel of Multimeters, looked up by their title or by the index AddMultimeter returned.
    /// </summary>
    public class MultimeterView : FlowLayoutPanel
    {
        private readonly List<Multimeter> _multimeters = new List<Multimeter>();

        public MultimeterView()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        public int AddMultimeter(string title, bool hideMinMax)
        {
            var multimeter = new Multimeter { ValLable = title, HideMinMax = hideMinMax };
            _multimeters.Add(multimeter);
            Controls.Add(multimeter);
            return _multimeters.Count - 1;
        }

        public Multimeter GetMultimeter(int index)
        {
            return _multimeters[index];
        }

        /// <summary>
        /// Null when no meter has this title.
        /// </summary>
        public Multimeter GetMultimeter(string title)
        {
            return _multimeters.Find(m => m.ValLable == title);
        }
    }
}
