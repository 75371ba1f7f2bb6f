// Stand-in for the calibration library's test condition result (Agilent.CalTest.Common.CommonTypes).
namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A named value of a test step, checked against its limits (both included).</summary>
    public class ConditionResult
    {
        /// <summary>An information-only result carries no verdict: it always passes.</summary>
        public ConditionResult(string name, double value, double lowerLimit = double.NegativeInfinity,
            double upperLimit = double.PositiveInfinity, bool informationOnly = false)
        {
            Name = name;
            Value = value;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            Passed = informationOnly || (value >= lowerLimit && value <= upperLimit);
        }

        public string Name { get; }

        public double Value { get; }

        public double LowerLimit { get; }

        public double UpperLimit { get; }

        public bool Passed { get; }

        public override string ToString()
        {
            return string.Format("{0}: {1:G10} [{2}, {3}] {4}", Name, Value, LowerLimit, UpperLimit, Passed ? "Pass" : "Fail");
        }
    }
}
