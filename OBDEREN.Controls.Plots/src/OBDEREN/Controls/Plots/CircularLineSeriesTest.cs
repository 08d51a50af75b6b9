using OBDEREN.Common.Utils;
using OxyPlot;
using OxyPlot.Series;


namespace OBDEREN.Controls.Plots {
	public static class LimitedListTest {
		public static void Test() {
			var tmp1 = new LineSeriesCircular(5);
			tmp1.Points.Add(new DataPoint(0,0));
			tmp1.Points.Add(new DataPoint(1, 1));
			tmp1.Points.Add(new DataPoint(2, 2));
			tmp1.Points.Add(new DataPoint(3, 3));
			// Empty loop bodies only enumerate, so these lines just exercise the iterator.
			foreach(var p in tmp1.Points) { }
			tmp1.Points[1] = new DataPoint(1,55);

			// Adding eight points in total goes past the maxCount of 5.
			tmp1.Points.Add(new DataPoint(4, 4));
			tmp1.Points.Add(new DataPoint(5, 5));
			tmp1.Points.Add(new DataPoint(6, 6));
			tmp1.Points.Add(new DataPoint(7, 7));
			foreach (var p in tmp1.Points) { }

			tmp1.Points[0] = new DataPoint(0, 547);
			tmp1.Points[3] = new DataPoint(3, 54775410);
			foreach (var p in tmp1.Points) { }
		}
	}


	public class LineSeriesCircular : LineSeries {
		private readonly int _maxCount;

		/// <summary>
		/// Points is a plain list in OxyPlot 2.0, so the cap is kept by dropping the oldest points
		/// before each update and render. capacity only presizes the list; 0 keeps the default.
		/// </summary>
		public LineSeriesCircular(int maxCount, int capacity = 0) {
			_maxCount = maxCount;
			if (capacity != 0)
				Points.Capacity = capacity;
		}

		protected override void UpdateData() {
			DropOldest();
			base.UpdateData();
		}

		public override void Render(IRenderContext rc) {
			DropOldest();
			base.Render(rc);
		}

		private void DropOldest() {
			if (Points.Count > _maxCount)
				Points.RemoveRange(0, Points.Count - _maxCount);
		}
	}
}
