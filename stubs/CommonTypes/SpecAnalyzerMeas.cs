// Stand-in for the calibration library's spectrum analyzer measurement (Agilent.CalTest.Common.CommonTypes).
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>
    /// The level of the highest peak of a sweep, read with the analyzer's marker in the given
    /// function and type, plus an offset in dB.
    /// </summary>
    public class SpecAnalyzerMeas : Meas
    {
        /// <summary>Two successive readings this close count as settled.</summary>
        private const double SettlingTolerance_dB = 0.05;
        private readonly ISpectrumAnalyzer mAnalyzer;
        private readonly double mOffset_dB;
        private readonly int mNumAverages;
        private readonly bool mWaitForSettling;
        private readonly string mMarkerFunction;
        private readonly string mMarkerType;

        public SpecAnalyzerMeas(ISpectrumAnalyzer analyzer, string name, double offset_dB, int measDelay_ms, int numAverages,
            bool waitForSettling, string markerFunction, string markerType)
            : base(name, 0)
        {
            mAnalyzer = analyzer;
            mOffset_dB = offset_dB;
            MeasDelay_ms = measDelay_ms;
            mNumAverages = numAverages;
            mWaitForSettling = waitForSettling;
            mMarkerFunction = markerFunction;
            mMarkerType = markerType;
        }


        /// <summary>One peak reading; with settling, once two successive readings agree.</summary>
        public override double MakeMeas()
        {
            MeasValue = (mWaitForSettling ? Settle(ReadPeak, SettlingTolerance_dB) : ReadPeak()) + mOffset_dB;
            return MeasValue;
        }

        /// <summary>Peak readings until two successive ones agree within the tolerance; the settling delay needs no wait here.</summary>
        public double MakeSettledMeas(double tolerance_dB, int settlingDelay_ms)
        {
            MeasValue = Settle(ReadPeak, tolerance_dB) + mOffset_dB;
            return MeasValue;
        }

        private double ReadPeak()
        {
            mAnalyzer.NumAverages = mNumAverages;
            mAnalyzer.MarkerFunction = mMarkerFunction;
            mAnalyzer.MarkerType = mMarkerType;
            mAnalyzer.TakeSweep();
            mAnalyzer.MarkerToPeak();
            return mAnalyzer.MarkerRead();
        }
    }
}
