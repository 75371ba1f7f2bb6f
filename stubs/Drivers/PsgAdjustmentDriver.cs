// Stand-in for the instrument driver library's driver of the generator under test
// (Agilent.Etms.MeasurementDrivers): works on the simulated bench's DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using SimulatedBench;

namespace Agilent.Etms.MeasurementDrivers
{
    /// <summary>The generator under test, driven on the bench's DUT.</summary>
    public class PsgAdjustmentDriver : BenchDriver, IPsgAdjustment
    {
        private int mLastError;

        public PsgAdjustmentDriver(IDirectIO directIO) : base(directIO) { }

        private Dut mDut { get { return (Dut)mInstrument; } }

        public override string SerialNumber { get { return mDut.Identity.SerialNumber; } }
        public override string FWRev { get { return mDut.Identity.Firmware; } }
        public string ModelNumber { get { return mDut.Identity.Model; } }
        public List<string> Options { get { return new List<string>(mDut.Identity.Options); } }
        public bool IsDigital { get { return mDut.Identity.Digital; } }
        public PsgProductVintageEnum ProductVintage { get { return Enum.Parse<PsgProductVintageEnum>(mDut.Identity.Vintage); } }
        public double MinFrequency_MHz { get { return mDut.Identity.MinFrequency_MHz; } }
        public double MaxFrequency_MHz { get { return mDut.Identity.MaxFrequency_MHz; } }
        public bool OptionPresent(string option) { return mDut.Identity.Options.Contains(option); }
        public string ModuleVuf(PsgBoardNameEnum board) { return Board(mDut.Identity.ModuleVufs, board); }
        public string ModulePartNumber(PsgBoardNameEnum board) { return Board(mDut.Identity.ModulePartNumbers, board); }

        /// <summary>The station's table of the maximum specified power for this flag, at the frequency.</summary>
        public double GetMaxSpecPower(double frequency_MHz, bool calibration)
        {
            string flag = calibration ? "true" : "false";
            if (!mDut.Identity.MaxSpecPower_dBm.TryGetValue(flag, out List<double[]> table))
                throw new InvalidOperationException("The DUT gives no maximum specified power for " + flag);
            return Term.Interpolate(table, frequency_MHz);
        }

        public int TimeOut_ms { get { return (int)Get(); } set { Set(value); } }
        public double Frequency_MHz { get { return Get(); } set { Set(value); } }
        public double Amplitude_dBm { get { return Get(); } set { Set(value); } }
        public bool RFState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public double AlcLevel_dBm { get { return Get(); } set { Set(value); } }
        public bool AlcOpen { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public double AttenLevel_dB { get { return Get(); } set { Set(value); } }
        public bool AttenHoldState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public double AttenTripPoint { get { return mDut.Read("AttenTripPoint"); } }
        public bool LBFilterOn { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public bool H18DownConvOn { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public bool HarOn { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public bool HTSWideFMPathOn { get { return Get() != 0; } set { Set(value ? 1 : 0); } }

        /// <summary>The reading "DUT.Vernier.LEVEL".</summary>
        public double GetVernier(VernierLevelEnum level) { return mDut.Read("Vernier." + level); }
        /// <summary>Sets the setting "Vernier" to the level's number.</summary>
        public void SetVernier(VernierLevelEnum level) { Set((int)level, "Vernier"); }

        public bool DigModState { get { return Get() != 0; } set { Set(value ? 1 : 0); } }
        public DigModSourceEnum DigModSource { get { return (DigModSourceEnum)Get(); } set { Set((int)value); } }
        public double IQAtten { get { return Get(); } set { Set(value); } }
        public IQAttenEnum IQAttenState { get { return (IQAttenEnum)Get(); } set { Set((int)value); } }
        public double CustomIQModFilterAlpha { get { return Get(); } set { Set(value); } }
        public bool CustomIQModFilterEvmOptimize { get { return Get() != 0; } set { Set(value ? 1 : 0); } }

        public void TurnOnRealTimeCustomIQMod(CustomIQModDataSequenceEnum dataSequence, CustomIQModFilterTypeEnum filterType, CustomIQModulationType modulationType, double symbolRate_Hz)
        {
            Set((int)dataSequence, "CustomIQModDataSequence");
            Set((int)filterType, "CustomIQModFilterType");
            Set((int)modulationType, "CustomIQModulationType");
            Set(symbolRate_Hz, "CustomIQModSymbolRate_Hz");
            Set(1, "CustomIQModState");
        }

        /// <summary>Sets the setting "IqCirclePoint.MUX" of this DUT to the point.</summary>
        public void IqCirclePoint(IPsgAdjustment dut, int point, string mux) { Set(point, "IqCirclePoint." + mux); }

        /// <summary>Sets the setting "AnalogModulation.PATH.SOURCE" to 1.</summary>
        public void TurnOnAnalogModulation(PsgAnalogModulationPathEnum path, PsgAnalogModulationSourceEnum source) { Set(1, "AnalogModulation." + path + "." + source); }
        public void TurnOffAnalogModulation(PsgAnalogModulationPathEnum path, PsgAnalogModulationSourceEnum source) { Set(0, "AnalogModulation." + path + "." + source); }
        public double FmDeviation_kHz { get { return Get(); } set { Set(value); } }
        public string ExtInCoupling { get { return GetText(); } set { SetText(value); } }
        public PsgAnalogModulationAMTypeEnum AMType { get { return (PsgAnalogModulationAMTypeEnum)Get(); } set { Set((int)value); } }

        public override void Reset() { mDut.Use(); mDut.Reset(); }
        public void PowerOnPreset() { mDut.Use(); mDut.Reset(); }

        /// <summary>Pops the next error of the queue; 0 when it is empty.</summary>
        public int GetErrorNumber()
        {
            mLastError = mDut.Errors.Count > 0 ? mDut.Errors.Dequeue() : 0;
            return mLastError;
        }

        /// <summary>The text of the error that GetErrorNumber or GetError read last.</summary>
        public string GetErrorText()
        {
            return mLastError == 0 ? "No error" : mDut.Identity.ErrorTexts.GetValueOrDefault(mLastError, "");
        }

        /// <summary>Pops the next error as "NUMBER,\"TEXT\"", e.g. +0,"No error".</summary>
        public string GetError()
        {
            int number = GetErrorNumber();
            return number.ToString("+0;-0", CultureInfo.InvariantCulture) + ",\"" + GetErrorText() + "\"";
        }

        public string ReadDevice() { return mDut.ReadRest(); }
        public byte[] ReadBytes(int count) { return mDut.ReadBytes(count); }
        public void QueryDevice(string query, out double value)
        {
            mDut.Write(query);
            value = double.Parse(mDut.ReadRest(), CultureInfo.InvariantCulture);
        }
        public void QueryDevice(string query, out int value)
        {
            QueryDevice(query, out double answer);
            value = (int)answer;
        }

        public void WriteLatch(string latchName, double value) { mDut.Use(); mDut.WriteLatch(latchName, value); }
        public double ReadLatch(string latchName) { return mDut.Latch(latchName); }

        public List<double> GetCalArray(string calArrayName) { return new List<double>(mDut.CalArray(calArrayName)); }
        public void WriteCalArray(string calArrayName, List<double> array) { mDut.Use(); mDut.CalArrays[calArrayName] = new List<double>(array); }
        public int GetCalArraySize(string calArrayName) { return mDut.CalArray(calArrayName).Count; }
        public double ReadCal(string calArrayName, int index) { return mDut.CalArray(calArrayName)[index]; }
        public void WriteCal(string calArrayName, int index, double value) { mDut.Use(); mDut.CalArray(calArrayName)[index] = value; }
        public void RefreshCals() { mDut.Use(); }

        /// <summary>Routes the node to the ABUS and reads it: the reading "DUT.Abus.NODE".</summary>
        public double ReadAbus(string node, int numSamples, double period_us, double settleTime_ms)
        {
            mDut.AbusNode = node;
            return mDut.Read("Abus." + node);
        }

        public void ZeroAbusNode() { mDut.Use(); }
        public void DoPowerSearch() { mDut.Use(); }
        public void PerformUserClampAdjustment() { mDut.Use(); }
        public void Perform521DetectorAdjustment() { mDut.Use(); }

        private static string Board(Dictionary<string, string> boards, PsgBoardNameEnum board)
        {
            if (!boards.TryGetValue(board.ToString(), out string value))
                throw new InvalidOperationException("The DUT gives nothing for its board " + board);
            return value;
        }
    }
}
