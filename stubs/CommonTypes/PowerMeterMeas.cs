// Stand-in for the calibration library's power sensor measurement (Agilent.CalTest.Common.CommonTypes).
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>Power measured by a power sensor, with an offset in dB.</summary>
    public class PowerMeterMeas : Meas
    {
        private readonly IPowerSensor mSensor;
        private readonly double mOffset_dB;
        private readonly bool mWaitForSettling;

        public PowerMeterMeas(IPowerSensor sensor, string name, double offset_dB, bool waitForSettling, int numAverages = 1)
            : base(name, 0)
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
            double reading = mWaitForSettling ? Settle(Average, SettlingTolerance_dB) : Average();
            MeasValue = reading + mOffset_dB;
            return MeasValue;
        }

        /// <summary>Sets the sensor to the frequency, then measures.</summary>
        public double MakeMeas(double frequency_MHz)
        {
            mSensor.Frequency_MHz = frequency_MHz;
            return MakeMeas();
        }

        private double Average()
        {
            double sum = 0;
            int count = Math.Max(1, MeasNumAverages);
            for (int i = 0; i < count; i++)
                sum += mSensor.ReadPower();
            return sum / count;
        }
    }
}
