// Stand-in for the instrument driver library's interfaces of the bench instruments
// (Agilent.Etms.MeasurementDrivers.Interfaces): only the members that the module calls.
using System;
using System.Collections.Generic;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public interface IPowerSensor : IInstrument
    {
        double Frequency_MHz { get; set; }
        string TriggerMode { get; set; }
        /// <summary>One reading of the sensor.</summary>
        double ReadPower_dBm();
    }

    public interface IPowerMeter : IInstrument { }

    public interface ISpectrumAnalyzer : IInstrument { }

    public interface IModInputStimulus : IInstrument { }

    public interface IFunctionGenerator : IInstrument
    {
        string WaveformType { get; set; }
        double WaveformAmplitude_Vrms { get; set; }
        double WaveformFrequency_kHz { get; set; }
    }

    public interface ICwSource : IInstrument { }

    public interface IDigitalMultiMeter : IInstrument { }

    public interface IAnalogModulationAnalyzer : IInstrument { }

    public interface IDigitalModulationAnalyzer : IInstrument { }
}
