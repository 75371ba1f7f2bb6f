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

    public enum VernierLevelEnum { Analog, Coarse, Fine, High, Level1, LeveledMinus10dBm, LeveledPlus5dBm, Medium, Mid, Modulation, Normal, On, ResetNormal, TSR, maxAlt, min }

    public interface IInstrument
    {
        void Reset();
        bool OperationComplete();
    }

    /// <summary>The generator under test, as the adjustment algorithms drive it.</summary>
    public interface IPsgAdjustment : IInstrument
    {
        string SerialNumber { get; }
        bool IsDigital { get; }
        PsgProductVintageEnum ProductVintage { get; }
        double MinFrequency_MHz { get; }
        double MaxFrequency_MHz { get; }
        bool OptionPresent(string option);

        int TimeOut_ms { get; set; }
        double Frequency_MHz { get; set; }
        double Amplitude_dBm { get; set; }
        double AlcLevel_dBm { get; set; }
        double AttenLevel_dB { get; set; }
        bool RFState { get; set; }
        bool DigModState { get; set; }
        double AttenTripPoint { get; }
        double GetVernier(VernierLevelEnum level);

        void PowerOnPreset();
        bool OperationComplete(int timeout_ms);
        void ClearErrorQueue();
        int GetErrorNumber();

        void WriteDevice(string command);
        string ReadDevice();
        void QueryDevice(string query, out double value);
        void WriteLatch(string latchName, double value);
        double ReadLatch(string latchName);

        List<double> GetCalArray(string calArrayName);
        void WriteCalArray(string calArrayName, List<double> array);
        int GetCalArraySize(string calArrayName);
        void RefreshCals();

        void PerformUserClampAdjustment();
        void Perform521DetectorAdjustment();
    }
}
