/*
 * Holds a key and a double value, set only by the constructor.
 */
namespace OBDEREN.Controls.Plots {
	public class ThresholdUpdateEventArgs {
		public ThresholdUpdateEventArgs(string key, double val) {
			Key = key;
			Val = val;
		}

		public string Key { get; private set; }
		public double Val { get; private set; }
	}
}
