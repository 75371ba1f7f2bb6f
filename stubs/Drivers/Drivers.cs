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

    /// <summary>The generator under test, driven on the bench's DUT.</summary>
    public class PsgAdjustmentDriver : BenchDriver, IPsgAdjustment
    {
        public PsgAdjustmentDriver(IDirectIO directIO) : base(directIO) { }

        private Dut mDut { get { return (Dut)mInstrument; } }

        public string SerialNumber { get { return mDut.Identity.SerialNumber; } }
        public bool IsDigital { get { return mDut.Identity.Digital; } }
        public PsgProductVintageEnum ProductVintage { get { return Enum.Parse<PsgProductVintageEnum>(mDut.Identity.Vintage); } }
        public double MinFrequency_MHz { get { return mDut.Identity.MinFrequency_MHz; } }
        public double MaxFrequency_MHz { get { return mDut.Identity.MaxFrequency_MHz; } }
        public bool OptionPresent(string option) { return mDut.Identity.Options.Contains(option); }

        public int TimeOut_ms { get { return (int)Get(); } set { Set(value); } }
        public double Frequency_MHz { get { return Get(); } set { Set(value); } }
        public double Amplitude_dBm { get { return Get(); } set { Set(value); } }
        public double AlcLevel_dBm { get { return Get(); } set { Set(value); } }
        public double AttenLevel_dB { get { return Get(); } set { Set(value); } }
        public bool RFState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public bool DigModState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public double AttenTripPoint { get { return mDut.Read("AttenTripPoint"); } }
        public double GetVernier(VernierLevelEnum level) { return mDut.Read("Vernier." + level); }

        public override void Reset() { mDut.Use(); mDut.Reset(); }
        public void PowerOnPreset() { mDut.Use(); mDut.Reset(); }
        public bool OperationComplete(int timeout_ms) { return true; }
        public void ClearErrorQueue() { mDut.Errors.Clear(); }
        public int GetErrorNumber() { return mDut.Errors.Count > 0 ? mDut.Errors.Dequeue() : 0; }

        public void WriteDevice(string command) { mDut.Write(command); }
        public string ReadDevice() { return mDut.ReadAnswer(); }
        public void QueryDevice(string query, out double value)
        {
            mDut.Write(query);
            value = double.Parse(mDut.ReadAnswer(), System.Globalization.CultureInfo.InvariantCulture);
        }
        public void WriteLatch(string latchName, double value) { mDut.Use(); mDut.Latches[latchName] = value; }
        public double ReadLatch(string latchName) { return mDut.Latch(latchName); }

        public List<double> GetCalArray(string calArrayName) { return new List<double>(mDut.CalArray(calArrayName)); }
        public void WriteCalArray(string calArrayName, List<double> array) { mDut.Use(); mDut.CalArrays[calArrayName] = new List<double>(array); }
        public int GetCalArraySize(string calArrayName) { return mDut.CalArray(calArrayName).Count; }
        public void RefreshCals() { mDut.Use(); }

        public void PerformUserClampAdjustment() { mDut.Use(); }
        public void Perform521DetectorAdjustment() { mDut.Use(); }
    }
}
