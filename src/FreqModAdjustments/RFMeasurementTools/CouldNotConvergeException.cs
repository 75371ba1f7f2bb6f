using System;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools
{
    /// <summary>
    /// This exception is thrown when the minimizeOffset function 
    /// cannot converge on a value within the number of iterations
    /// </summary>
    public class CouldNotConvergeException : Exception
    {
        /// <summary>
        /// All variants derive from this type, so one catch clause handles every convergence
        /// failure while still letting callers single out a specific cause.
        /// </summary>
        public CouldNotConvergeException() : base() { }

        public CouldNotConvergeException(string message, Exception e) : base(message,e) { }

        public CouldNotConvergeException(string message) : base(message) { }
    }

    /// <summary>
    /// This exception is thrown when the MinimizeOffset function 
    /// cannot converge on a value because there is some instrumentation problem
    /// </summary>
    public class CouldNotConvergePingException : CouldNotConvergeException
    {
        /// <summary>
        /// Raised when more than four proposed set points land within one tick of either limit.
        /// </summary>
        public CouldNotConvergePingException() : base() { }

        public CouldNotConvergePingException(string message, Exception e) : base(message, e) { }

        public CouldNotConvergePingException(string message) : base(message) { }
    }

    /// <summary>
    /// This exception is thrown when the minimizeOffset function 
    /// cannot converge on a value within the bounds specified by the 
    /// user
    /// </summary>
    public class CouldNotConvergeBoundedException : CouldNotConvergeException
    {
        /// <summary>
        /// Raised when the next set point cannot be kept strictly inside the current search bounds.
        /// </summary>
        public CouldNotConvergeBoundedException() : base() { }

        public CouldNotConvergeBoundedException(string message, Exception e) : base(message, e) { }

        public CouldNotConvergeBoundedException(string message) : base(message) { }
    }

    /// <summary>
    /// This exception is thrown when the minimizeOffset function 
    /// has to return the best value because it could not meet the
    /// desired tolerance
    /// </summary>
    public class CouldNotConvergeToleranceException : CouldNotConvergeException
    {
        /// <summary>
        /// Raised only when requireTolerance is true and the bounds have closed to within one tick
        /// without meeting tolerance.
        /// </summary>
        public CouldNotConvergeToleranceException() : base() { }

        public CouldNotConvergeToleranceException(string message, Exception e) : base(message, e) { }

        public CouldNotConvergeToleranceException(string message) : base(message) { }
    }

    /// <summary>
    /// This exception is thrown when the minimizeOffset function 
    /// couldn't achieve the desired tolerance so it was returned 
    /// from the best value that could be achieved.
    /// </summary>
    public class CouldNotConvergeBestValueException : CouldNotConvergeException
    {
        /// <summary>
        /// Raised after the iteration count runs out and the target lies outside the range measured
        /// at the two limits.
        /// </summary>
        public CouldNotConvergeBestValueException() : base() { }

        public CouldNotConvergeBestValueException(string message, Exception e) : base(message, e) { }

        public CouldNotConvergeBestValueException(string message) : base(message) { }
    }
}
