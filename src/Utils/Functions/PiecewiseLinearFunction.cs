/*
 * Turns a list of (x, y) points into a piecewise linear function. The points are first checked for
 * count and distinct x values, then sorted by x, and each adjacent pair becomes a LinearFunction
 * keyed by its x-interval. The first interval starts at negative infinity and the last ends at
 * positive infinity, so the outer segments extrapolate. After building, the ranges are sorted by
 * start and checked to cover the axis without gaps. Only the InvalidOperationException from that
 * check is rewrapped as an ArgumentException; validation ArgumentExceptions pass through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Utils.Functions
{
    /// <summary>
    /// Implements <see cref="SolmeLix.Utils.Functions.IFunction"/>. Container class for <see cref="SolmeLix.Utils.Functions.LinearFunction"/>.
    /// </summary>
    public class PiecewiseLinearFunction : IFunction
    {
        /// <summary>
        /// ValueRange does not override Equals or GetHashCode, so keys compare by reference. For
        /// that reason lookups scan the entries rather than index by key.
        /// </summary>
        private readonly Dictionary<ValueRange, LinearFunction> mPiecewiseFunction;

        public PiecewiseLinearFunction(List<Tuple<double, double>> dataPoints)
        {
            try
            {
                VerifyDataPoints(dataPoints, "dataPoints");
                mPiecewiseFunction = GenerateFunction(dataPoints);
                VerifyFunction();
            }
            catch (InvalidOperationException e)
            {
                throw new ArgumentException("Could not create function. See inner exception for details.", "dataPoints", e);
            }
        }

        /// <summary>
        /// Ranges are half-open (start, end], so an x at a breakpoint uses the segment on its left.
        /// With points (0,0), (1,1) and (2,4), x = 1 falls in (-inf, 1] and gives 1, while x = 1.5
        /// falls in (1, +inf) and gives 2.5. Single throws when no range matches, which happens for
        /// x = negative infinity or NaN.
        /// </summary>
        public double CalculateY(double x)
        {
            //Grab linear function y corresponding to x-range that x is in
            LinearFunction function = mPiecewiseFunction.Single(kvp => kvp.Key.WithinRange(x, containStart: false, containEnd: true)).Value;
            return function.CalculateY(x);
        }

        /// <summary>
        /// This sorts the caller's list in place, so the caller sees its points reordered by x.
        /// </summary>
        private Dictionary<ValueRange, LinearFunction> GenerateFunction(List<Tuple<double, double>> dataPoints)
        {
            dataPoints.Sort(new DataPointComparer());

            var piecewiseFunction = new Dictionary<ValueRange, LinearFunction>();

            // n points produce n - 1 segments. Three points with x = 0, 1 and 2 give (-inf, 1] and
            // (1, +inf), while two points give a single range (-inf, +inf).
            for (int i = 0; i < dataPoints.Count - 1; ++i)
            {
                Tuple<double, double> p1 = dataPoints[i];
                Tuple<double, double> p2 = dataPoints[i + 1];

                LinearFunction currentFunction = new LinearFunction(p1, p2);

                // The outer bounds are replaced by infinities, which is what lets VerifyFunction
                // find the first start at negative infinity and the last end at positive infinity.
                double rangeStart = (i == 0) ? double.NegativeInfinity : p1.Item1;
                double rangeEnd = (i + 1 == dataPoints.Count - 1) ? double.PositiveInfinity : p2.Item1;

                var valueRange = new ValueRange(rangeStart, rangeEnd);
                piecewiseFunction.Add(valueRange, currentFunction);
            }
            return piecewiseFunction;
        }

        private void VerifyDataPoints(List<Tuple<double, double>> dataPoints, string parameterName)
        {
            // Fewer than two points cannot define a segment. This ArgumentException is thrown
            // directly and is not caught by the constructor's handler.
            if (dataPoints.Count < 2)
            {
                throw new ArgumentException(string.Format("Expected at least two data points: found {0} points", dataPoints.Count), parameterName);
            }

            for (int dataPointIndex = 0; dataPointIndex < dataPoints.Count; ++dataPointIndex)
            {
                var currentDataPoint = dataPoints[dataPointIndex];
                // SkipWhile drops every index up to and including the current one, so each point
                // is compared only with later points. The check uses exact double equality and
                // costs O(n^2).
                if (dataPoints.SkipWhile((item, index) => index <= dataPointIndex)
                        .Any(point => point.Item1 == currentDataPoint.Item1))
                {
                    throw new ArgumentException("The first item (x value) must be unique for all tuples", parameterName);
                }
            }
        }

        /// <summary>
        /// Sorting by Start is needed because dictionary key order is not defined. Once sorted,
        /// each range's End must equal the next range's Start exactly.
        /// </summary>
        private void VerifyFunction()
        {
            var valueRangeKeys = mPiecewiseFunction.Keys.ToList();
            valueRangeKeys.Sort(new ValueRangeComparer());

            if (valueRangeKeys.Count == 0)
            {
                throw new InvalidOperationException($"{nameof(mPiecewiseFunction)} cannot be empty");
            }

            if (valueRangeKeys.First().Start != double.NegativeInfinity)
            {
                throw new InvalidOperationException($"{nameof(mPiecewiseFunction)}'s first range must start at NegativeInfinity");
            }

            if (valueRangeKeys.Last().End != double.PositiveInfinity)
            {
                throw new InvalidOperationException($"{nameof(mPiecewiseFunction)}'s last range must end at PositiveInfinity");
            }

            for (int i = 0; i < valueRangeKeys.Count - 1; ++i)
            {
                ValueRange currentValueRange = valueRangeKeys[i];
                ValueRange nextValueRange = valueRangeKeys[i + 1];

                if (currentValueRange.End != nextValueRange.Start)
                {
                    throw new InvalidOperationException(
                        $"{nameof(mPiecewiseFunction)}'s ranges are not continuous at index {i}: {currentValueRange} not continuous with {nextValueRange} ");
                }
            }
        }

        private class ValueRange
        {
            public ValueRange(double start, double end)
            {
                Start = start;
                End = end;
            }

            public double Start { get; }

            public double End { get; }

            /// <summary>
            /// Both ends are exclusive by default, and the flags make either end inclusive. For
            /// example, 5 is within (0, 5] only when containEnd is true.
            /// </summary>
            public bool WithinRange(double testValue, bool containStart = false, bool containEnd = false)
            {
                int startResult = testValue.CompareTo(Start);
                int endResult = testValue.CompareTo(End);

                if (((containStart) ? startResult >= 0 : startResult > 0)
                        && ((containEnd) ? endResult <= 0 : endResult < 0))
                {
                    return true;
                }
                return false;
            }

            public override string ToString()
            {
                return string.Format("({0}, {1})", Start, End);
            }
        }

        private class DataPointComparer : DoublePropertyComparer<Tuple<double, double>>
        {
            public DataPointComparer()
                : base(t => t.Item1)
            {
            }
        }

        private class ValueRangeComparer : DoublePropertyComparer<ValueRange>
        {
            public ValueRangeComparer()
                : base(v => v.Start)
            {
            }
        }

        private class DoublePropertyComparer<T> : IComparer<T>
        {
            private readonly Func<T, double> mGetPropertyValue;

            public DoublePropertyComparer(Func<T, double> getPropertyValue)
            {
                mGetPropertyValue = getPropertyValue;
            }

            /// <summary>
            /// Nulls sort before non-nulls. Infinities are handled separately so that equal
            /// infinities compare as 0 and never go through subtraction.
            /// </summary>
            public int Compare(T x, T y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }

                double xValue = mGetPropertyValue(x);
                double yValue = mGetPropertyValue(y);

                if (double.IsInfinity(xValue) || double.IsInfinity(yValue))
                {
                    if (xValue == yValue)
                    {
                        return 0;
                    }
                    // Reaching this line means at least one value is infinite and the two differ.
                    // If x is negative infinity or y is positive infinity, x is smaller; for
                    // example, finite x and y = negative infinity return 1.
                    if (double.IsNegativeInfinity(xValue) || double.IsPositiveInfinity(yValue))
                    {
                        return -1;
                    }
                    return 1;
                }
                else
                {
                    // The difference is rounded away from zero so that small gaps keep their sign.
                    // For example, 0.3 gives 1 and -0.3 gives -1, where truncation would report
                    // them as equal.
                    double diff = xValue - yValue;
                    return (int)((diff > 0) ? Math.Ceiling(diff) : Math.Floor(diff));
                }
            }
        }
    }
}
