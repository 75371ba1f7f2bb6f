// Stand-in for the framework's exceptions (Agilent.TMDeveloper.ComponentModel.Exceptions): only what the module throws.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    /// <summary>A measurement that a calibration starts from lies outside the range it expects.</summary>
    public class MeasurementOutOfRangeException : Exception
    {
        public MeasurementOutOfRangeException(string message) : base(message) { }
    }
}
