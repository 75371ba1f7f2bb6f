// Stand-in for the instrument driver library's driver classes (Agilent.Etms.MeasurementDrivers):
// each driver works on an instrument of the simulated bench, keeping its settings there and
// taking its readings from the bench's reading rule.
using System;
using System.Collections.Generic;
using System.Globalization;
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

        /// <summary>The instrument's text setting "SerialNumber".</summary>
        public virtual string SerialNumber { get { return GetText(); } }

        /// <summary>The instrument's text setting "FWRev".</summary>
        public virtual string FWRev { get { return GetText(); } }

        public virtual void Reset() { mInstrument.Reset(); }

        public bool OperationComplete() { return true; }

        public bool OperationComplete(int timeout_ms) { return true; }

        public void ClearErrorQueue() { mInstrument.Errors.Clear(); }

        public void WriteDevice(string command) { mInstrument.Write(command); }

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

        public string SensorRange { get { return GetText(); } set { SetText(value); } }

        /// <summary>The bench's reading "NAME.Power_dBm" on channel A, "NAME.ChannelB.Power_dBm" on channel B.</summary>
        public double ReadPower() { return mInstrument.Read(Channel == PwrMtrChannel.B_MinusOne ? "ChannelB.Power_dBm" : "Power_dBm"); }
    }

    public class PowerMeterDriver : BenchDriver, IPowerMeter
    {
        public PowerMeterDriver(IDirectIO directIO) : base(directIO) { }
    }

    /// <summary>
    /// A spectrum analyzer of the bench. The marker reads the bench's readings "NAME.MarkerLevel_dBm"
    /// ("NAME.MarkerBandPower_dBm" with the band function) and "NAME.MarkerFrequency_MHz"; where the
    /// marker stands is kept in the settings MarkerPeak (0 on the highest peak, +n or -n after n
    /// moves to the next peak right or left), MarkerX and MarkerBandSpan, which the readings' terms can use.
    /// The simulated trace is always current: a sweep is done at once.
    /// </summary>
    public class XsaSpectrumAnalyzer : BenchDriver, ISpectrumAnalyzer
    {
        private const double Impedance_Ohm = 50;
        private const string PeakTableQuery = ":CALC:DATA:PEAKS?";

        public XsaSpectrumAnalyzer(IDirectIO directIO) : base(directIO) { }

        public string ModelNumber { get { return GetText(); } }

        public double Frequency_MHz { get { return Get(); } set { Set(value); } }

        public double FrequencySpan_MHz { get { return Get(); } set { Set(value); } }

        public double ReferenceLevel_dBm { get { return Get(); } set { Set(value); } }

        public double ResolutionBandwidth_MHz { get { return Get(); } set { Set(value); } }

        public int Attenuation_dB { get { return (int)Get(); } set { Set(value); } }

        public double SweepTime_s { get { return Get(); } set { Set(value); } }

        public int SweepNumPoints { get { return (int)Get(); } set { Set(value); } }

        public bool SweepContinuousState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }

        public int NumAverages { get { return (int)Get(); } set { Set(value); } }

        public double YScale_dB { get { return Get(); } set { Set(value); } }

        public string VerticalScaleType { get { return GetText(); } set { SetText(value); } }

        public string TraceDetector { get { return GetText(); } set { SetText(value); } }

        public double PeakSearchThreshold { get { return Get(); } set { Set(value); } }

        public bool InputCouplingDCState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }

        public bool PreampOnState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }

        public bool InternalReferenceOutState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }

        public bool AdcDitherState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }

        public string MarkerType { get { return GetText(); } set { SetText(value); } }

        public string MarkerFunction { get { return GetText(); } set { SetText(value); } }

        public void Preset() { Reset(); }

        public void Align(string mode) { SetText(mode, "AutoAlign"); }

        public void TakeSweep(bool waitForCompletion = true) { }

        public void MarkerToPeak() { Set(0, "MarkerPeak"); }

        public void MarkerToNextPeakRight() { Set(Get("MarkerPeak") + 1, "MarkerPeak"); }

        public void MarkerToNextPeakLeft() { Set(Get("MarkerPeak") - 1, "MarkerPeak"); }

        /// <summary>Puts the marker at x, in the X axis's unit (Hz; seconds at zero span).</summary>
        public void MarkerToXPosition(double x) { Set(x, "MarkerX"); }

        /// <summary>Makes the marker read the band from start to stop: its X is the band's centre.</summary>
        public void MarkerSetBand(double start, double stop)
        {
            Set((start + stop) / 2, "MarkerX");
            Set(stop - start, "MarkerBandSpan");
        }

        public void MarkerToCenter() { Frequency_MHz = mInstrument.Read("MarkerFrequency_MHz"); }

        public double MarkerRead()
        {
            double level_dBm = mInstrument.Read(MarkerFunction == "Band" ? "MarkerBandPower_dBm" : "MarkerLevel_dBm");
            return VerticalScaleType == "LIN" ? Math.Sqrt(Impedance_Ohm * 1e-3 * Math.Pow(10, level_dBm / 10)) : level_dBm;
        }

        public double MarkerReadXAxis() { return mInstrument.Read("MarkerFrequency_MHz") * 1e6; }

        /// <summary>
        /// Answers the peak table query ":CALC:DATA:PEAKS? threshold,excursion,FREQ" with
        /// "count,level_dBm,frequency_Hz": the highest peak (the marker's peak search) when it lies
        /// within the span and above the threshold, else "0".
        /// </summary>
        public string QueryDevice(string query)
        {
            if (!query.StartsWith(PeakTableQuery))
                throw new NotSupportedException("The simulated analyzer answers no query " + query);
            double threshold_dBm = double.Parse(query.Substring(PeakTableQuery.Length).Split(',')[0], CultureInfo.InvariantCulture);
            double markerPeak = Get("MarkerPeak");
            MarkerToPeak();
            double level_dBm = mInstrument.Read("MarkerLevel_dBm");
            double frequency_MHz = mInstrument.Read("MarkerFrequency_MHz");
            Set(markerPeak, "MarkerPeak");
            if (level_dBm <= threshold_dBm || Math.Abs(frequency_MHz - Frequency_MHz) > FrequencySpan_MHz / 2)
                return "0";
            return string.Format(CultureInfo.InvariantCulture, "1,{0:R},{1:R}", level_dBm, frequency_MHz * 1e6);
        }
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

        public double DcOffset_Volts { get { return Get(); } set { Set(value); } }
    }

    public class EsgCwSourceDriver : BenchDriver, ICwSource
    {
        public EsgCwSourceDriver(IDirectIO directIO) : base(directIO) { }
    }

    public class Dmm3458A : BenchDriver, IDigitalMultiMeter
    {
        public Dmm3458A(IDirectIO directIO) : base(directIO) { }

        /// <summary>The meter's function; "DCV", as after a preset, until one is chosen.</summary>
        public string DmmMeasureMode
        {
            get { string mode = GetText(); return mode == "" ? "DCV" : mode; }
            set { SetText(value); }
        }

        public double PowerLineCycles { get { return Get(); } set { Set(value); } }

        /// <summary>The bench's reading "NAME.&lt;mode&gt;", e.g. "DMM.DCV" (volts) or "DMM.ACV" (volts rms).</summary>
        public double MeasureInput { get { return mInstrument.Read(DmmMeasureMode); } }

        public void Preset() { Reset(); }
    }

    public class XSeriesAnalogModulationAnalyzer : BenchDriver, IAnalogModulationAnalyzer
    {
        public XSeriesAnalogModulationAnalyzer(IDirectIO directIO) : base(directIO) { }

        public void InitializeReceiver(string demodulation) { SetText(demodulation, "Demodulation"); }

        public void SetCenterFrequency(double frequency_MHz) { Set(frequency_MHz, "Frequency_MHz"); }

        public void SetupAmplitudeRange(double range) { Set(range, "AmplitudeRange"); }

        public void SetupFMDemod(double modulationRate_kHz, double expectedDeviation_kHz)
        {
            SetText("FM", "Demodulation");
            Set(modulationRate_kHz, "ModulationRate_kHz");
            Set(expectedDeviation_kHz, "ExpectedDeviation_kHz");
        }

        public void SetupPMDemod(double modulationRate_kHz, double expectedDeviation_rad)
        {
            SetText("PM", "Demodulation");
            Set(modulationRate_kHz, "ModulationRate_kHz");
            Set(expectedDeviation_rad, "ExpectedDeviation_rad");
        }

        /// <summary>The bench's reading "NAME.FMDeviation_kHz".</summary>
        public double MeasureFMDeviation_kHz() { return mInstrument.Read("FMDeviation_kHz"); }

        /// <summary>The bench's reading "NAME.PMDeviation_rad".</summary>
        public double MeasurePMDeviation_rad() { return mInstrument.Read("PMDeviation_rad"); }

        public void CleanupRecieverSettings() { Reset(); }
    }

    public class XSeriesDigitalModulationAnalyzer : BenchDriver, IDigitalModulationAnalyzer
    {
        public XSeriesDigitalModulationAnalyzer(IDirectIO directIO) : base(directIO) { }

        public double ModSymbolRateMHz { get { return Get(); } set { Set(value); } }

        public double ModFilterRnyq { get { return Get(); } set { Set(value); } }

        public double SpanAcprMHz { get { return Get(); } set { Set(value); } }

        public double ResBwAcprMHz { get { return Get(); } set { Set(value); } }

        public double RefLevelAcprDbm { get { return Get(); } set { Set(value); } }

        public int TraceAverageCountAcpr { get { return (int)Get(); } set { Set(value); } }

        /// <summary>The bench's reading "NAME.Acpr_dB" with the analyzer set to that modulation.</summary>
        public double MeasureAcpr(DigitalModulationWaveFormType modulation)
        {
            SetText(modulation.ToString(), "Modulation");
            return mInstrument.Read("Acpr_dB");
        }
    }

    /// <summary>
    /// A function generator whose output level is checked with a DMM: DC volts ("DCV") for the
    /// "DC" waveform, volts rms ("ACV") for the others.
    /// </summary>
    public class DmmCorrectedFunctionGenerator
    {
        private const int MaxCorrections = 20;
        private readonly IFunctionGenerator mGenerator;

        public DmmCorrectedFunctionGenerator(IFunctionGenerator generator, IDigitalMultiMeter dmm)
        {
            mGenerator = generator;
            Dmm = dmm;
        }

        public IDigitalMultiMeter Dmm { get; }

        public string WaveformType { get { return mGenerator.WaveformType; } set { mGenerator.WaveformType = value; } }

        public double WaveformAmplitude_Vrms { get { return mGenerator.WaveformAmplitude_Vrms; } set { mGenerator.WaveformAmplitude_Vrms = value; } }

        /// <summary>A sine's peak-to-peak amplitude.</summary>
        public double WaveformAmplitude_Vpp { set { mGenerator.WaveformAmplitude_Vrms = value / (2 * Math.Sqrt(2)); } }

        public double WaveformFrequency_kHz { get { return mGenerator.WaveformFrequency_kHz; } set { mGenerator.WaveformFrequency_kHz = value; } }

        public double DcOffset_Volts { get { return mGenerator.DcOffset_Volts; } set { mGenerator.DcOffset_Volts = value; } }

        /// <summary>Resets the generator and the DMM.</summary>
        public void Reset()
        {
            mGenerator.Reset();
            Dmm.Reset();
        }

        /// <summary>
        /// Sets the output (the DC offset for "DC", else the rms amplitude) to the desired value, then
        /// corrects it by the DMM's error until the DMM reads the desired value within the tolerance,
        /// at most MaxCorrections times. Actual is the last DMM reading; false when it never got there.
        /// </summary>
        public bool ResolveVoltage(double desired, double tolerance, out double actual)
        {
            bool dc = WaveformType == "DC";
            Dmm.DmmMeasureMode = dc ? "DCV" : "ACV";
            double output = desired;
            for (int i = 0; ; i++)
            {
                if (dc)
                    DcOffset_Volts = output;
                else
                    WaveformAmplitude_Vrms = output;
                actual = Dmm.MeasureInput;
                if (Math.Abs(actual - desired) <= tolerance)
                    return true;
                if (i == MaxCorrections)
                    return false;
                output += desired - actual;
            }
        }
    }
}
