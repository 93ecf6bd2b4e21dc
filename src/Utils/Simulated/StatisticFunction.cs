/*
 * Static statistics helpers: mean, population variance and standard deviation, plus an inverse
 * standard normal CDF computed by a piecewise rational approximation. The NORMINV overloads scale
 * that standard result by a given mean and deviation, or by ones derived from a sample array.
 */
using System;

namespace SolmeLix.Utils.Simulated
{
    public class StatisticFunction
    {
        /// <summary>
        /// An empty array gives 0 / 0, so the result is NaN.
        /// </summary>
        public static double Mean(double[] values)
        {
            double mean = 0;
            foreach (double d in values)
                mean = mean + d;

            mean = mean / values.Length;
            return mean;
        }

        public static double StandardDeviation(double[] values)
        {
            return Math.Sqrt(Variance(values));
        }

        public static double Variance(double[] values)
        {
            double mean = Mean(values);
            double variance = 0;
            foreach (double d in values)
                variance = variance + Math.Pow(d - mean, 2.0);

            // The sum is divided by n, not n - 1, which makes this the population variance. For
            // {1, 3}, the mean is 2, the variance is (1 + 1) / 2 = 1 and the standard deviation is
            // 1.
            variance = variance / values.Length;

            return variance;
        }


        /// <summary>
        /// Takes a probability p and returns the matching standard normal quantile. Probabilities
        /// below p_low and above p_high use a tail formula in q = sqrt(-2 ln p), and the rest use a
        /// ratio of polynomials in (p - 0.5)^2. At p = 0.5, u is 0, so the result is 0.
        /// </summary>
        public static double NORMSINV(double p)
        {
            // Coefficients in rational approximations.
            double[] a = new double[] {
                -3.969683028665376e+01,  2.209460984245205e+02,
                -2.759285104469687e+02,  1.383577518672690e+02,
                -3.066479806614716e+01,  2.506628277459239e+00
            };

            double[] b = new double[] {
                -5.447609879822406e+01,  1.615858368580409e+02,
                -1.556989798598866e+02,  6.680131188771972e+01,
                -1.328068155288572e+01
            };

            double[] c = new double[] {
                -7.784894002430293e-03, -3.223964580411365e-01,
                -2.400758277161838e+00, -2.549732539343734e+00,
                4.374664141464968e+00,  2.938163982698783e+00
            };

            double[] d = new double[] {
                7.784695709041462e-03,  3.224671290700398e-01,
                2.445134137142996e+00,  3.754408661907416e+00
            };

            // Define break-points.
            double p_low = 0.02425;
            // The upper break-point mirrors the lower one, which keeps the three regions symmetric
            // about 0.5.
            double p_high = 1 - p_low;

            // Rational approximation for lower region:
            if (p < p_low)
            {
                double q = Math.Sqrt(-2 * Math.Log(p));
                return (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                        ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
            }

            // Rational approximation for upper region:
            if (p_high < p)
            {
                double q = Math.Sqrt(-2 * Math.Log(1 - p));
                // The upper tail reuses the lower-tail formula on 1 - p and negates it, following
                // the symmetry of the normal distribution.
                return -(((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                        ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
            }

            // Rational approximation for central region:

            double u = p - 0.5;
            double t = u * u;
            return (((((a[0] * t + a[1]) * t + a[2]) * t + a[3]) * t + a[4]) * t + a[5]) * u /
                    (((((b[0] * t + b[1]) * t + b[2]) * t + b[3]) * t + b[4]) * t + 1);

        }

        /// <summary>
        /// This shifts and scales the standard quantile. For example, probability 0.5 with mean 10
        /// and deviation 2 gives 0 * 2 + 10 = 10.
        /// </summary>
        public static double NORMINV(double probability, double mean, double standard_deviation)
        {
            return NORMSINV(probability) * standard_deviation + mean;
        }

        /// <summary>
        /// The deviation used here comes from StandardDeviation, which is the population form
        /// dividing by n.
        /// </summary>
        public static double NORMINV(double probability, double[] values)
        {
            return NORMINV(probability, Mean(values), StandardDeviation(values));
        }
    }
}
