// Stand-in for the instrument driver library's interfaces of the bench instruments
// (Agilent.Etms.MeasurementDrivers.Interfaces): only the members that the module calls.
using System;
using System.Collections.Generic;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public enum SpectrumAnalyzerMarkerMode { Normal }

    public interface IPowerSensor : IInstrument
    {
        double Frequency_MHz { get; set; }
        string TriggerMode { get; set; }
        string SensorRange { get; set; }
        /// <summary>One reading of the sensor, in dBm.</summary>
        double ReadPower();
    }

    public interface IPowerMeter : IInstrument { }

    /// <summary>
    /// A swept spectrum analyzer with one marker. Marker types and functions are the analyzer's
    /// names ("Normal", "FrequencyCount", "Off"; "Band", "Off"), scales "LOG" or "LIN".
    /// </summary>
    public interface ISpectrumAnalyzer : IInstrument
    {
        string ModelNumber { get; }
        double Frequency_MHz { get; set; }
        double FrequencySpan_MHz { get; set; }
        double ReferenceLevel_dBm { get; set; }
        double ResolutionBandwidth_MHz { get; set; }
        int Attenuation_dB { get; set; }
        double SweepTime_s { get; set; }
        int SweepNumPoints { get; set; }
        bool SweepContinuousState { get; set; }
        int NumAverages { get; set; }
        double YScale_dB { get; set; }
        string VerticalScaleType { get; set; }
        string TraceDetector { get; set; }
        double PeakSearchThreshold { get; set; }
        bool InputCouplingDCState { get; set; }
        bool PreampOnState { get; set; }
        bool InternalReferenceOutState { get; set; }
        bool AdcDitherState { get; set; }
        string MarkerType { get; set; }
        string MarkerFunction { get; set; }

        void Preset();
        void Align(string mode);
        void TakeSweep(bool waitForCompletion = true);
        void MarkerToPeak();
        void MarkerToNextPeakRight();
        void MarkerToNextPeakLeft();
        void MarkerToXPosition(double x);
        void MarkerSetBand(double start, double stop);
        void MarkerToCenter();
        /// <summary>The marker's level: dBm on a log scale, volts on a linear one.</summary>
        double MarkerRead();
        /// <summary>The marker's frequency in Hz.</summary>
        double MarkerReadXAxis();
    }

    public interface IModInputStimulus : IInstrument { }

    public interface IFunctionGenerator : IInstrument
    {
        string WaveformType { get; set; }
        double WaveformAmplitude_Vrms { get; set; }
        double WaveformFrequency_kHz { get; set; }
        double DcOffset_Volts { get; set; }
    }

    public interface ICwSource : IInstrument { }

    /// <summary>A DMM; its measure modes are the meter's function names ("DCV", "ACV").</summary>
    public interface IDigitalMultiMeter : IInstrument
    {
        string DmmMeasureMode { get; set; }
        double PowerLineCycles { get; set; }
        /// <summary>One reading in the current measure mode.</summary>
        double MeasureInput { get; }
        void Preset();
    }

    public interface IAnalogModulationAnalyzer : IInstrument
    {
        void InitializeReceiver(string demodulation);
        void SetCenterFrequency(double frequency_MHz);
        void SetupAmplitudeRange(double range);
        void SetupFMDemod(double modulationRate_kHz, double expectedDeviation_kHz);
        void SetupPMDemod(double modulationRate_kHz, double expectedDeviation_rad);
        double MeasureFMDeviation_kHz();
        double MeasurePMDeviation_rad();
        void CleanupRecieverSettings();
    }

    public interface IDigitalModulationAnalyzer : IInstrument
    {
        double ModSymbolRateMHz { get; set; }
        double ModFilterRnyq { get; set; }
        double SpanAcprMHz { get; set; }
        double ResBwAcprMHz { get; set; }
        double RefLevelAcprDbm { get; set; }
        int TraceAverageCountAcpr { get; set; }
        /// <summary>The adjacent channel power ratio, in dB, of a signal of that modulation.</summary>
        double MeasureAcpr(DigitalModulationWaveFormType modulation);
    }
}
