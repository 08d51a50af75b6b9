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

		/// <summary>
		/// A capacity of 0 selects the single-argument LimitedList constructor, so 0 cannot be
		/// passed through as an explicit capacity.
		/// </summary>
		public LineSeriesCircular(int maxCount, int capacity = 0) {
			var p = capacity != 0 ? new LimitedList<IDataPoint>(maxCount, capacity) 
                                  : new LimitedList<IDataPoint>(maxCount);
			Points = p;
		}

	}
}
