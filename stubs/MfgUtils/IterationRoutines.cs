// Stand-in for the manufacturing utility library's search routines (Agilent.Apa.MfgTools.MfgUtils):
// real searches over a setting in whole steps, each measurement read from the bench.
using System;
using System.Collections.Generic;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>
    /// Both routines give the number of settings they tried (first out value) and a result code
    /// (second): 0 found within tolerance, 1 the target lies between two neighbouring settings
    /// and neither is within tolerance, 2 out of iterations, 4 the setting is held at its upper
    /// limit, 5 at its lower limit. They return true on result 0 and leave the setting at the
    /// best value found, measured there.
    /// </summary>
    public static class IterationRoutines
    {
        private const int Converged = 0;
        private const int BetweenSteps = 1;
        private const int OutOfIterations = 2;
        private const int AtUpperLimit = 4;
        private const int AtLowerLimit = 5;
        /// <summary>The golden section: each step keeps this fraction of the bracket.</summary>
        private static readonly double Golden = (Math.Sqrt(5) - 1) / 2;

        /// <summary>
        /// Drives the measurement to DesiredMeas, starting from the setting's present value:
        /// secant steps along the learned slope, bisection once the target is bracketed.
        /// </summary>
        public static bool minimizeOffset(MinimizeOffsetIteration iteration, out int iterations, out int resultCode)
        {
            Setting setting = iteration.SettingObj;
            double x = setting.Limit(iteration.SettingValue);
            double error = Offset(iteration, x);
            double bestX = x, bestError = error;
            double? below = null, above = null;
            Bracket(x, error, ref below, ref above);
            iterations = 0;
            while (true)
            {
                if (Math.Abs(error) < iteration.Tolerance)
                {
                    resultCode = Converged;
                    break;
                }
                if (iterations >= iteration.MaxIterations)
                {
                    resultCode = OutOfIterations;
                    break;
                }
                double next;
                if (below.HasValue && above.HasValue)
                {
                    double low = Math.Min(below.Value, above.Value), high = Math.Max(below.Value, above.Value);
                    next = setting.Limit(x - iteration.Slope * error);
                    if (next <= low || next >= high)
                        next = setting.Limit((low + high) / 2);
                    if (next <= low || next >= high)
                    {
                        resultCode = BetweenSteps;
                        break;
                    }
                }
                else
                {
                    double direction = Math.Sign(-iteration.Slope * error);
                    if (direction > 0 && x >= setting.SettingUpperLimit)
                    {
                        resultCode = AtUpperLimit;
                        break;
                    }
                    if (direction < 0 && x <= setting.SettingLowerLimit)
                    {
                        resultCode = AtLowerLimit;
                        break;
                    }
                    next = setting.Limit(x - iteration.Slope * error);
                    if (next == x)
                        next = setting.Limit(x + direction * setting.SettingStep);
                }
                double nextError = Offset(iteration, next);
                iterations++;
                // Secant slope; a measurement that did not move doubles the step instead.
                iteration.Slope = nextError != error ? (next - x) / (nextError - error) : 2 * iteration.Slope;
                Bracket(next, nextError, ref below, ref above);
                if (Math.Abs(nextError) < Math.Abs(bestError))
                {
                    bestX = next;
                    bestError = nextError;
                }
                x = next;
                error = nextError;
            }
            if (x != bestX)
                Offset(iteration, bestX);
            iteration.NumIterations += iterations;
            Log(iteration, iterations, resultCode);
            return resultCode == Converged;
        }

        /// <summary>
        /// Golden-section search of the setting's whole range for the largest measurement (the
        /// smallest without FindMax). It ends when the bracket is two steps wide or when the
        /// measurements at its ends and inner points lie within Tolerance of each other.
        /// </summary>
        public static bool findMinMax(FindMinMaxIteration iteration, out int iterations, out int resultCode)
        {
            Setting setting = iteration.SettingObj;
            double sign = iteration.FindMax ? 1 : -1;
            Dictionary<double, double> measured = new Dictionary<double, double>();
            Func<double, double> measure = x =>
            {
                if (!measured.TryGetValue(x, out double value))
                {
                    setting.ApplySetting(x);
                    measured[x] = value = iteration.MakeMeas();
                }
                return value;
            };
            double a = setting.Limit(setting.SettingLowerLimit), b = setting.Limit(setting.SettingUpperLimit);
            double c = setting.Limit(b - Golden * (b - a)), d = setting.Limit(a + Golden * (b - a));
            iterations = 0;
            while (true)
            {
                double fa = measure(a), fb = measure(b), fc = measure(c), fd = measure(d);
                double spread = Math.Max(Math.Max(fa, fb), Math.Max(fc, fd)) - Math.Min(Math.Min(fa, fb), Math.Min(fc, fd));
                if (b - a <= 2 * setting.SettingStep || spread < iteration.Tolerance)
                {
                    resultCode = Converged;
                    break;
                }
                if (iterations >= iteration.MaxIterations)
                {
                    resultCode = OutOfIterations;
                    break;
                }
                if (sign * fc >= sign * fd)
                {
                    b = d;
                    d = c;
                    c = setting.Limit(b - Golden * (b - a));
                }
                else
                {
                    a = c;
                    c = d;
                    d = setting.Limit(a + Golden * (b - a));
                }
                iterations++;
            }
            double best = a;
            foreach (double x in new[] { b, c, d })
                if (sign * measured[x] > sign * measured[best])
                    best = x;
            setting.ApplySetting(best);
            iteration.MakeMeas();
            iteration.NumIterations += iterations;
            Log(iteration, iterations, resultCode);
            return resultCode == Converged;
        }

        /// <summary>Applies the setting and measures; the measurement less the desired value.</summary>
        private static double Offset(MinimizeOffsetIteration iteration, double setting)
        {
            iteration.ApplySetting(setting);
            return iteration.MakeMeas() - iteration.DesiredMeas;
        }

        /// <summary>Keeps the nearest settings tried on either side of the target.</summary>
        private static void Bracket(double x, double error, ref double? below, ref double? above)
        {
            if (error < 0)
                below = x;
            else if (error > 0)
                above = x;
        }

        private static void Log(Iteration iteration, int iterations, int resultCode)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format("{0}: setting {1}, measured {2}, {3} iterations, result {4}",
                iteration.Name, iteration.SettingValue, iteration.MeasValue, iterations, resultCode));
        }
    }
}
