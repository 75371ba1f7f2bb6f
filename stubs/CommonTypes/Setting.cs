// Stand-in for the calibration library's settings (Agilent.CalTest.Common.CommonTypes): a setting
// writes a value within its limits and reads it back; a DacSetting is a latch of the DUT.
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A setting within limits, in whole steps from its lower limit; it keeps the value last applied or read.</summary>
    public abstract class Setting
    {
        protected Setting(double initialValue, double lowerLimit, double upperLimit, double step)
        {
            SettingValue = initialValue;
            SettingLowerLimit = lowerLimit;
            SettingUpperLimit = upperLimit;
            SettingStep = step;
        }

        /// <summary>The value last applied or read; setting it writes nothing.</summary>
        public double SettingValue { get; set; }

        public double SettingLowerLimit { get; set; }

        public double SettingUpperLimit { get; set; }

        public double SettingStep { get; }

        /// <summary>The value brought within the limits and onto the nearest whole step.</summary>
        public double Limit(double value)
        {
            double stepped = SettingLowerLimit + Math.Round((value - SettingLowerLimit) / SettingStep, MidpointRounding.AwayFromZero) * SettingStep;
            return Math.Min(SettingUpperLimit, Math.Max(SettingLowerLimit, stepped));
        }

        /// <summary>Writes the value, limited, and keeps it.</summary>
        public void ApplySetting(double value)
        {
            SettingValue = Limit(value);
            Write(SettingValue);
        }

        /// <summary>Reads the setting back and keeps it.</summary>
        public double ReadSetting()
        {
            SettingValue = Read();
            return SettingValue;
        }

        protected abstract void Write(double value);

        protected abstract double Read();
    }

    /// <summary>A latch of the DUT, written and read back by name.</summary>
    public class DacSetting : Setting
    {
        private readonly ISourceAdjustment mDut;
        private readonly string mLatchName;

        /// <summary>Nothing is written until the setting is applied.</summary>
        public DacSetting(ISourceAdjustment dut, string latchName, double initialValue, double lowerLimit, double upperLimit, double step)
            : base(initialValue, lowerLimit, upperLimit, step)
        {
            mDut = dut;
            mLatchName = latchName;
        }

        protected override void Write(double value) { mDut.WriteLatch(mLatchName, value); }

        protected override double Read() { return mDut.ReadLatch(mLatchName); }
    }
}
