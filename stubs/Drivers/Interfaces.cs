// Stand-in for the instrument driver library's interfaces (Agilent.Etms.Drivers.Interfaces,
// Agilent.Etms.MeasurementDrivers.Interfaces): only the members that the module calls, plus the
// reading that the measurement helpers take.
using System;
using System.Collections.Generic;

namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>The I/O session a driver is built on; here, an instrument of the simulated bench.</summary>
    public interface IDirectIO { }

    public enum PwrMtrChannel { A_Zero, B_MinusOne }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public enum PsgProductVintageEnum { Corazon, Cuervo, Dpt16, E8257D, N5181A, N5183A, Online_E8xxx_5xx, P3203, P9210, PSG1, PSG3, PSG333xB, PSG5 }

    /// <summary>The vernier levels; the module names 1 as V_HIGH.</summary>
    public enum VernierLevelEnum { min, High, Mid, Analog, Coarse, Fine, Level1, LeveledMinus10dBm, LeveledPlus5dBm, Medium, Modulation, Normal, On, ResetNormal, TSR, maxAlt }

    public enum DigModSourceEnum { BBIQMonoTone, Bit, ExtWBIQ, INT, IQ, IgnoreDataInputN, Internal, InternalTrue, NBVectorQpsk, WBIQ_B, WB_IQ, WidebandBites }

    public enum PsgAnalogModulationSourceEnum { Auxiliary, Ext1, External1, External2, ExternalFmInput1, ExternalFmInput2, INTERNAL, Intern2, Internal }

    public enum PsgAnalogModulationPathEnum { AM, AM2, FM1, Front, LoPath, Main, Path1 }

    public enum PsgAnalogModulationAMTypeEnum { Linear }

    public enum PsgBoardNameEnum { A1180_Syn, Bbs, Daughter, MSP1, MainAssembly, Micro, RFMB, YttSynthesizer }

    public enum IQAttenEnum { Normal, Standard }

    public enum CustomIQModulationType { QPSK }

    public enum CustomIQModFilterTypeEnum { Nyquist }

    public enum CustomIQModDataSequenceEnum { PN9, PRBS15 }

    public enum DigitalModulationWaveFormType { QPSK }

    public interface IInstrument
    {
        string SerialNumber { get; }
        string FWRev { get; }
        void Reset();
        bool OperationComplete();
        bool OperationComplete(int timeout_ms);
        void ClearErrorQueue();
        void WriteDevice(string command);
    }

    /// <summary>A signal source under adjustment: identity, output settings, verniers, latches, ABUS and cal arrays.</summary>
    public interface ISourceAdjustment : IInstrument
    {
        string ModelNumber { get; }
        List<string> Options { get; }
        bool IsDigital { get; }
        double MinFrequency_MHz { get; }
        double MaxFrequency_MHz { get; }
        bool OptionPresent(string option);

        double Frequency_MHz { get; set; }
        double Amplitude_dBm { get; set; }
        bool RFState { get; set; }
        double GetVernier(VernierLevelEnum level);
        void SetVernier(VernierLevelEnum level);

        void WriteLatch(string latchName, double value);
        double ReadLatch(string latchName);
        double ReadAbus(string node, int numSamples, double period_us, double settleTime_ms);
        void ZeroAbusNode();

        List<double> GetCalArray(string calArrayName);
        void WriteCalArray(string calArrayName, List<double> array);
        int GetCalArraySize(string calArrayName);
        double ReadCal(string calArrayName, int index);
        void WriteCal(string calArrayName, int index, double value);
        void RefreshCals();
    }

    /// <summary>The generator under test, as the adjustment algorithms drive it.</summary>
    public interface IPsgAdjustment : ISourceAdjustment
    {
        PsgProductVintageEnum ProductVintage { get; }
        string ModuleVuf(PsgBoardNameEnum board);
        string ModulePartNumber(PsgBoardNameEnum board);
        double GetMaxSpecPower(double frequency_MHz, bool calibration);

        int TimeOut_ms { get; set; }
        double AlcLevel_dBm { get; set; }
        bool AlcOpen { get; set; }
        double AttenLevel_dB { get; set; }
        bool AttenHoldState { get; set; }
        double AttenTripPoint { get; }
        bool LBFilterOn { get; set; }
        bool H18DownConvOn { get; set; }
        bool HarOn { get; set; }
        bool HTSWideFMPathOn { get; set; }

        bool DigModState { get; set; }
        DigModSourceEnum DigModSource { get; set; }
        double IQAtten { get; set; }
        IQAttenEnum IQAttenState { get; set; }
        void TurnOnRealTimeCustomIQMod(CustomIQModDataSequenceEnum dataSequence, CustomIQModFilterTypeEnum filterType, CustomIQModulationType modulationType, double symbolRate_Hz);
        double CustomIQModFilterAlpha { get; set; }
        bool CustomIQModFilterEvmOptimize { get; set; }
        void IqCirclePoint(IPsgAdjustment dut, int point, string mux);

        void TurnOnAnalogModulation(PsgAnalogModulationPathEnum path, PsgAnalogModulationSourceEnum source);
        void TurnOffAnalogModulation(PsgAnalogModulationPathEnum path, PsgAnalogModulationSourceEnum source);
        double FmDeviation_kHz { get; set; }
        string ExtInCoupling { get; set; }
        PsgAnalogModulationAMTypeEnum AMType { get; set; }

        void PowerOnPreset();
        int GetErrorNumber();
        string GetErrorText();
        string GetError();

        string ReadDevice();
        byte[] ReadBytes(int count);
        void QueryDevice(string query, out double value);
        void QueryDevice(string query, out int value);

        void DoPowerSearch();
        void PerformUserClampAdjustment();
        void Perform521DetectorAdjustment();
    }
}
