// Stand-in for the manufacturing utility library's helpers (Agilent.Apa.MfgTools.MfgUtils.MiscUtils).
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static class MiscUtils
    {
        /// <summary>The text entries of an algorithm's driving data, in order.</summary>
        public static List<string> DataPtString(this object[] dataPoint)
        {
            List<string> strings = new List<string>();
            foreach (object item in dataPoint)
                if (item is string text) strings.Add(text);
            return strings;
        }

        /// <summary>The numeric entries of an algorithm's driving data, in order.</summary>
        public static List<double> DataPtValue(this object[] dataPoint)
        {
            List<double> values = new List<double>();
            foreach (object item in dataPoint)
                if (item != null && !(item is string) && !(item is bool) && item is IConvertible)
                    values.Add(Convert.ToDouble(item));
            return values;
        }

        /// <summary>
        /// The index of the last entry of an ascending list that is at or below the value; 0 when
        /// the value lies below the first entry.
        /// </summary>
        public static int findIndexLowerBound(List<double> list, double value)
        {
            int index = 0;
            while (index + 1 < list.Count && list[index + 1] <= value)
                index++;
            return index;
        }

        /// <summary>Sets the entries from start to stop, both included, to the value.</summary>
        public static void DefaultList<T>(ref List<T> list, T value, int start, int stop)
        {
            for (int i = start; i <= stop; i++)
                list[i] = value;
        }

        /// <summary>True when the value lies within the limits, both included.</summary>
        public static bool CheckLimits(this double value, double lowerLimit, double upperLimit)
        {
            return value >= lowerLimit && value <= upperLimit;
        }

        /// <summary>Returns at once: the simulated bench settles without waiting.</summary>
        public static void sleep(int milliseconds) { }

        /// <summary>The value rounded to a multiple of 10^power (power -3 keeps three decimals), halves away from zero.</summary>
        public static double pround(this double value, int power)
        {
            double scale = Math.Pow(10, -power);
            return Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
        }

        /// <summary>The y at x on the line through (x1, y1) and (x2, y2).</summary>
        public static double linearInterpolate(double x, double x1, double y1, double x2, double y2)
        {
            return y1 + (x - x1) * (y2 - y1) / (x2 - x1);
        }

        /// <summary>The two lists combined entry by entry with the operator '+', '-', '*' or '/'.</summary>
        public static List<double> MathOperation(List<double> first, List<double> second, char operation)
        {
            List<double> result = new List<double>();
            for (int i = 0; i < first.Count; i++)
            {
                switch (operation)
                {
                    case '+': result.Add(first[i] + second[i]); break;
                    case '-': result.Add(first[i] - second[i]); break;
                    case '*': result.Add(first[i] * second[i]); break;
                    case '/': result.Add(first[i] / second[i]); break;
                    default: throw new ArgumentException("Unknown operation " + operation, nameof(operation));
                }
            }
            return result;
        }
    }
}
