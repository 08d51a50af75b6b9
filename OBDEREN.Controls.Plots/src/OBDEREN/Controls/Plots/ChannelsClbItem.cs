/*
 * Pairs a key with a tooltip and a name, and the name doubles as the displayed text.
 */
namespace OBDEREN.Controls.Plots {
	public class ChannelsClbItem {
		public string Key { get; set; }
		public string Name { get; set; }
		public string ToolTip { get; set; }

		public override string ToString() {
			return Name;
		}
	}
}
