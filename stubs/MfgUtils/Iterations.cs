// Stand-in for the manufacturing utility library's search objects (Agilent.Apa.MfgTools.MfgUtils):
// a setting searched against a measurement; IterationRoutines runs the searches.
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>A setting searched against a measurement; the setting keeps its own value.</summary>
    public abstract class Iteration
    {
        protected Iteration(string name, Setting setting, Meas meas, double initialSetting, double initialMeas, double tolerance, int maxIterations)
        {
            Name = name;
            SettingObj = setting;
            MeasObj = meas;
            setting.SettingValue = initialSetting;
            MeasValue = initialMeas;
            Tolerance = tolerance;
            MaxIterations = maxIterations;
        }

        public string Name { get; }

        public Setting SettingObj { get; }

        public Meas MeasObj { get; }

        /// <summary>The last measurement taken through this search.</summary>
        public double MeasValue { get; set; }

        public double Tolerance { get; set; }

        /// <summary>The most settings one search may try.</summary>
        public int MaxIterations { get; }

        /// <summary>The settings tried by the searches so far; the caller resets it.</summary>
        public int NumIterations { get; set; }

        public double SettingValue
        {
            get { return SettingObj.SettingValue; }
            set { SettingObj.SettingValue = value; }
        }

        public double SettingLowerLimit
        {
            get { return SettingObj.SettingLowerLimit; }
            set { SettingObj.SettingLowerLimit = value; }
        }

        public int MeasDelay_ms
        {
            get { return MeasObj.MeasDelay_ms; }
            set { MeasObj.MeasDelay_ms = value; }
        }

        public void ApplySetting(double value) { SettingObj.ApplySetting(value); }

        public double ReadSetting() { return SettingObj.ReadSetting(); }

        public double MakeMeas()
        {
            MeasValue = MeasObj.MakeMeas();
            return MeasValue;
        }
    }

    /// <summary>
    /// A search of the setting that brings the measurement to DesiredMeas within Tolerance.
    /// Slope is the search's estimate of the setting change per unit of measurement; it starts
    /// from the caller's value (negative when raising the setting lowers the measurement) and
    /// each search refines it and keeps it for the next.
    /// </summary>
    public class MinimizeOffsetIteration : Iteration
    {
        public MinimizeOffsetIteration(string name, Setting setting, Meas meas, double initialSetting, double initialMeas,
            double desiredMeas, double tolerance, double slope, int maxIterations)
            : base(name, setting, meas, initialSetting, initialMeas, tolerance, maxIterations)
        {
            DesiredMeas = desiredMeas;
            Slope = slope;
        }

        public double DesiredMeas { get; set; }

        public double Slope { get; set; }
    }

    /// <summary>A search of the setting, over its whole range, for the largest (or smallest) measurement.</summary>
    public class FindMinMaxIteration : Iteration
    {
        public FindMinMaxIteration(string name, Setting setting, Meas meas, double initialSetting, double initialMeas,
            double tolerance, bool findMax, int maxIterations)
            : base(name, setting, meas, initialSetting, initialMeas, tolerance, maxIterations)
        {
            FindMax = findMax;
        }

        public bool FindMax { get; }
    }
}
