// Stand-in for the manufacturing utility library's helpers (Agilent.Apa.MfgTools.MfgUtils.MiscUtils).
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static class MiscUtils
    {
        /// <summary>The text entries of an algorithm's driving data, in order.</summary>
        public static List<string> DataPtString(object[] dataPoint)
        {
            List<string> strings = new List<string>();
            foreach (object item in dataPoint)
                if (item is string text) strings.Add(text);
            return strings;
        }

        /// <summary>The numeric entries of an algorithm's driving data, in order.</summary>
        public static List<double> DataPtValue(object[] dataPoint)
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
        public static bool CheckLimits(double value, double lowerLimit, double upperLimit)
        {
            return value >= lowerLimit && value <= upperLimit;
        }
    }
}
