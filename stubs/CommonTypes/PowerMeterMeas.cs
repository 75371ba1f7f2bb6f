// Stand-in for the calibration library's measurement classes (Agilent.CalTest.Common.CommonTypes):
// a measurement reads its instrument; on the simulated bench no delay waits.
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A named measurement that keeps its last value.</summary>
    public abstract class Meas
    {
        protected Meas(string name) { Name = name; }

        public string Name { get; }

        public double MeasValue { get; protected set; }

        /// <summary>Wait before measuring; the simulated bench settles at once.</summary>
        public int MeasDelay_ms { get; set; }

        public abstract double MakeMeas();
    }

    /// <summary>Power measured by a power sensor, with an offset in dB.</summary>
    public class PowerMeterMeas : Meas
    {
        private const int MaxSettlingReadings = 10;
        private readonly IPowerSensor mSensor;
        private readonly double mOffset_dB;
        private readonly bool mWaitForSettling;

        public PowerMeterMeas(IPowerSensor sensor, string name, double offset_dB, bool waitForSettling, int numAverages = 1)
            : base(name)
        {
            mSensor = sensor;
            mOffset_dB = offset_dB;
            mWaitForSettling = waitForSettling;
            MeasNumAverages = numAverages;
        }

        public int MeasNumAverages { get; set; }

        public int SettlingDelay_mS { get; set; }

        /// <summary>Two successive averaged readings this close count as settled.</summary>
        public double SettlingTolerance_dB { get; set; } = 0.05;

        /// <summary>The averaged reading plus the offset; with settling, once two successive readings agree.</summary>
        public override double MakeMeas()
        {
            double reading = Average();
            for (int i = 1; mWaitForSettling && i < MaxSettlingReadings; i++)
            {
                double previous = reading;
                reading = Average();
                if (Math.Abs(reading - previous) <= SettlingTolerance_dB)
                    break;
            }
            MeasValue = reading + mOffset_dB;
            return MeasValue;
        }

        private double Average()
        {
            double sum = 0;
            int count = Math.Max(1, MeasNumAverages);
            for (int i = 0; i < count; i++)
                sum += mSensor.ReadPower_dBm();
            return sum / count;
        }
    }
}
