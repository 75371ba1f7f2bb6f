// Stand-in for the instrument driver library's driver of the generator under test
// (Agilent.Etms.MeasurementDrivers): works on the simulated bench's DUT.
using System;
using System.Collections.Generic;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using SimulatedBench;

namespace Agilent.Etms.MeasurementDrivers
{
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
