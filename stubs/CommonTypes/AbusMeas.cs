// Stand-in for the calibration library's ABUS measurements (Agilent.CalTest.Common.CommonTypes):
// they read a node of the DUT's analog bus through its driver.
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>The voltage of an ABUS node of the DUT (the measurement's name), averaged, plus an offset.</summary>
    public class AbusMeas : Meas
    {
        private readonly IPsgAdjustment mDut;
        private readonly double mOffset;
        private readonly int mMeasPeriod;
        private readonly int mNumAverages;

        /// <summary>The DUT is read through its PSG driver, which carries the ABUS.</summary>
        public AbusMeas(ISourceAdjustment dut, string node, double offset, int measDelay_ms, int measPeriod, int numAverages)
            : base(node, 0)
        {
            mDut = (IPsgAdjustment)dut;
            mOffset = offset;
            MeasDelay_ms = measDelay_ms;
            mMeasPeriod = measPeriod;
            mNumAverages = numAverages;
        }

        public override double MakeMeas()
        {
            MeasValue = Bound(mDut.ReadAbus(MeasName, mNumAverages, mMeasPeriod, MeasDelay_ms) + mOffset);
            return MeasValue;
        }

        /// <summary>Zeroes the DUT's ABUS before measuring; the simulated DUT needs no samples or wait for it.</summary>
        public void calAbus(int numSamples, int period)
        {
            mDut.ZeroAbusNode();
        }

        protected virtual double Bound(double reading) { return reading; }
    }

    /// <summary>An ABUS measurement whose readings are held within bounds, as the bus saturates.</summary>
    public class BoundedAbusMeas : AbusMeas
    {
        private readonly double mLowerBound;
        private readonly double mUpperBound;

        public BoundedAbusMeas(ISourceAdjustment dut, string node, double offset, int measDelay_ms, int measPeriod, int numAverages, double lowerBound, double upperBound)
            : base(dut, node, offset, measDelay_ms, measPeriod, numAverages)
        {
            mLowerBound = lowerBound;
            mUpperBound = upperBound;
        }

        protected override double Bound(double reading) { return Math.Min(mUpperBound, Math.Max(mLowerBound, reading)); }
    }
}
