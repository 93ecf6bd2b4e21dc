/*
 * Models the straight line through two (x, y) points. It derives the slope and intercept once in
 * the constructor and evaluates y = slope * x + intercept on each call.
 */
using System;
using SolmeLix;

namespace SolmeLix.Utils.Functions
{
    public class LinearFunction : IFunction
    {
        private readonly double mSlope;
        private readonly double mIntercept;

        /// <summary>
        /// The slope must be computed first because the intercept is derived from it and p1. For
        /// example, (1, 3) and (3, 7) give slope 2 and intercept 3 - 2 * 1 = 1.
        /// </summary>
        public LinearFunction(Tuple<double, double> p1, Tuple<double, double> p2)
        {
            mSlope = GetSlope(p1, p2);
            mIntercept = GetIntercept(mSlope, p1);
        }

        public LinearFunction() : this(Tuple.Create(0.0, 0.0), Tuple.Create(1.0, 1.0))
        {
            //Easier constructor instead of declaring a simple function like f(x) = x
        }

        public double CalculateY(double x)
        {
            return mSlope * x + mIntercept;
        }

        private double GetSlope(Tuple<double, double> p1, Tuple<double, double> p2)
        {
            // Two points with the same x give a zero denominator, so double division yields
            // infinity or NaN instead of throwing.
            return ((p1.Item2 - p2.Item2) / (p1.Item1 - p2.Item1));
        }

        private double GetIntercept(double slope, Tuple<double, double> p)
        {
            return (p.Item2 - slope * p.Item1);
        }

        public override string ToString()
        {
            return string.Format("y = {0}x + {1})", mSlope, mIntercept);
        }
    }
}
