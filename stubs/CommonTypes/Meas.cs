// Stand-in for the calibration library's measurement base class (Agilent.CalTest.Common.CommonTypes):
// a measurement reads its instrument; on the simulated bench no delay waits.
using System;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A named measurement that keeps its last value.</summary>
    public abstract class Meas
    {
        private const int MaxSettlingReadings = 10;

        protected Meas(string name, double initialValue)
        {
            MeasName = name;
            MeasValue = initialValue;
        }

        public string MeasName { get; }

        public double MeasValue { get; protected set; }

        /// <summary>Wait before measuring; the simulated bench settles at once.</summary>
        public int MeasDelay_ms { get; set; }

        public abstract double MakeMeas();

        /// <summary>Reads until two successive readings agree within the tolerance, at most ten times; the last reading.</summary>
        protected static double Settle(Func<double> read, double tolerance)
        {
            double reading = read();
            for (int i = 1; i < MaxSettlingReadings; i++)
            {
                double previous = reading;
                reading = read();
                if (Math.Abs(reading - previous) <= tolerance)
                    break;
            }
            return reading;
        }
    }
}
