// Stand-in for the instrument driver library's driver classes (Agilent.Etms.MeasurementDrivers):
// each driver works on an instrument of the simulated bench, keeping its settings there and
// taking its readings from the bench's reading rule.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using SimulatedBench;

namespace Agilent.Etms.MeasurementDrivers
{
    public abstract class BenchDriver : IInstrument
    {
        protected readonly Instrument mInstrument;

        protected BenchDriver(IDirectIO directIO)
        {
            mInstrument = (Instrument)directIO ?? throw new ArgumentNullException(nameof(directIO), "No instrument at this address");
        }

        public virtual void Reset() { mInstrument.Reset(); }

        public bool OperationComplete() { return true; }

        protected double Get([CallerMemberName] string setting = null) { return mInstrument.Get(setting); }

        protected void Set(double value, [CallerMemberName] string setting = null) { mInstrument.Set(setting, value); }

        protected string GetText([CallerMemberName] string setting = null) { return mInstrument.GetText(setting); }

        protected void SetText(string value, [CallerMemberName] string setting = null) { mInstrument.SetText(setting, value); }
    }

    public class PowerSensorWithEPM : BenchDriver, IPowerSensor
    {
        public PowerSensorWithEPM(IDirectIO directIO) : base(directIO) { }

        /// <summary>The meter channel the sensor is on.</summary>
        public PwrMtrChannel Channel { get; set; }

        public double Frequency_MHz { get { return Get(); } set { Set(value); } }

        public string TriggerMode { get { return GetText(); } set { SetText(value); } }

        /// <summary>The bench's reading "NAME.Power_dBm" on channel A, "NAME.ChannelB.Power_dBm" on channel B.</summary>
        public double ReadPower_dBm() { return mInstrument.Read(Channel == PwrMtrChannel.B_MinusOne ? "ChannelB.Power_dBm" : "Power_dBm"); }
    }

    public class PowerMeterDriver : BenchDriver, IPowerMeter
    {
        public PowerMeterDriver(IDirectIO directIO) : base(directIO) { }
    }

    public class XsaSpectrumAnalyzer : BenchDriver, ISpectrumAnalyzer
    {
        public XsaSpectrumAnalyzer(IDirectIO directIO) : base(directIO) { }
    }

    public class FG33XXXModInputStimulus : BenchDriver, IModInputStimulus
    {
        public FG33XXXModInputStimulus(IDirectIO directIO) : base(directIO) { }
    }

    public class FG33XXXFunctionGenerator : BenchDriver, IFunctionGenerator
    {
        public FG33XXXFunctionGenerator(IDirectIO directIO) : base(directIO) { }

        public string WaveformType { get { return GetText(); } set { SetText(value); } }

        public double WaveformAmplitude_Vrms { get { return Get(); } set { Set(value); } }

        public double WaveformFrequency_kHz { get { return Get(); } set { Set(value); } }
    }

    public class EsgCwSourceDriver : BenchDriver, ICwSource
    {
        public EsgCwSourceDriver(IDirectIO directIO) : base(directIO) { }
    }

    public class Dmm3458A : BenchDriver, IDigitalMultiMeter
    {
        public Dmm3458A(IDirectIO directIO) : base(directIO) { }
    }

    public class XSeriesAnalogModulationAnalyzer : BenchDriver, IAnalogModulationAnalyzer
    {
        public XSeriesAnalogModulationAnalyzer(IDirectIO directIO) : base(directIO) { }
    }

    public class XSeriesDigitalModulationAnalyzer : BenchDriver, IDigitalModulationAnalyzer
    {
        public XSeriesDigitalModulationAnalyzer(IDirectIO directIO) : base(directIO) { }
    }

    /// <summary>A function generator whose output level is checked with a DMM.</summary>
    public class DmmCorrectedFunctionGenerator { }
}
