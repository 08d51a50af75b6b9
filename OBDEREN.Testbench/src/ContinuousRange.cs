using System;
using System.Linq;

namespace OBDEREN.Testbench
{
    /// <summary>
    /// A part of a value range for the random lists; RandGetDouble draws a value from it, rounded
    /// to a multiple of the step unless the step is 0.
    /// </summary>
    public class ContinuousRange
    {
        private readonly double _min;
        private readonly double _max;
        private readonly double _step;

        private ContinuousRange(double min, double max, double step)
        {
            _min = min;
            _max = max;
            _step = step;
        }

        /// <summary>
        /// Splits min..max into count equal parts, so that a random list that hands out each entry
        /// once (RandInit with rf) spreads its values over the whole range.
        /// </summary>
        public static ContinuousRange[] InitRange(double min, double max, double step, int count)
        {
            count = Math.Max(count, 1);
            var width = (max - min) / count;
            return Enumerable.Range(0, count).Select(i => new ContinuousRange(min + i * width, min + (i + 1) * width, step)).ToArray();
        }

        internal double GetRandom(Random rand)
        {
            var val = _min + rand.NextDouble() * (_max - _min);
            return _step == 0 ? val : Math.Round(val / _step) * _step;
        }

        public override string ToString()
        {
            return $"{_min:G4}..{_max:G4}";
        }
    }
}
