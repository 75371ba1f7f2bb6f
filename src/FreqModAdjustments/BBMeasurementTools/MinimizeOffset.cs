using System;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools
{

    /*A custom exception - cannot converge on correct value*/
    public class CouldNotConvergeException : Exception
    {
        public CouldNotConvergeException() { }
        public CouldNotConvergeException(string message, Exception e) : base(message, e) { }
        public CouldNotConvergeException(string message) : base(message) { }
    }

    /*A custom exception - pinging upper or lower limit too many times*/
    public class CouldNotConvergePingException : CouldNotConvergeException
    {
        public CouldNotConvergePingException() { }
        public CouldNotConvergePingException(string message, Exception e) : base(message, e) { }
        public CouldNotConvergePingException(string message) : base(message) { }
    }

    /*A custom exception - value to be tried is out of bounds*/
    public class CouldNotConvergeBoundedException : CouldNotConvergeException
    {
        public CouldNotConvergeBoundedException() { }
        public CouldNotConvergeBoundedException(string message, Exception e) : base(message, e) { }
        public CouldNotConvergeBoundedException(string message) : base(message) { }
    }

    /*A custom exception - can not converge with tolerance specified*/
    public class CouldNotConvergeToleranceException : CouldNotConvergeException
    {
        public CouldNotConvergeToleranceException() { }
        public CouldNotConvergeToleranceException(string message, Exception e) : base(message, e) { }
        public CouldNotConvergeToleranceException(string message) : base(message) { }
    }

    /*A custom exception - cannot converge on best value*/
    public class CouldNotConvergeBestValueException : CouldNotConvergeException
    {
        public CouldNotConvergeBestValueException() { }
        public CouldNotConvergeBestValueException(string message, Exception e) : base(message, e) { }
        public CouldNotConvergeBestValueException(string message) : base(message) { }
    }
    //****************************************************************************************************
    public class MinimizeOffset
    {

        /// <summary>
        /// Default iteration cap offered to callers; the routine itself uses whatever maxIterations
        /// it is given.
        /// </summary>
        public const int maxIterationsDefault = 35;
        static double m_slope;
        private MinimizeOffset() { }

        //****************************************************************************************************
        private static int MinimizeOffsetRoutine(double desiredMeas, int initialValue, double initialSlope, double tolerance, bool requireTolerance, int upperLimit, int lowerLimit, int maxIterations, ref double measuredValue, double resolution, MinimizeOffsetMeasureValue measure)
        {
            var lowerBound = lowerLimit;
            var upperBound = upperLimit;
            // The default step is one fiftieth of the range and at least 1. For example, the range
            // 0..1000 gives a step of 20, and secant moves are capped at 200.
            var defaultStep = Math.Max(1, (upperLimit - lowerLimit) / 50);
            var val1 = initialValue;

            var val2 = 0;

            var nextVal = 0;           //the next value to be tried.
            var numPings = 0;          //the number of times a particular bound has been hit.
            var iterations = 0;

            var meas1 = 0.0;
            var meas2 = 0.0;

            m_slope = initialSlope;

            // A NaN measuredValue means no measurement has been taken yet; any other value is
            // taken as the reading at initialValue and saves one measurement.
            if (double.IsNaN(measuredValue))
            {
                meas1 = MeasureValueResolution(val1, resolution, ref m_slope, measure);
            }
            else
            {
                meas1 = measuredValue;
            }

            if (!WithinTolerance(desiredMeas, meas1, tolerance))
            {
                var delta = 0.0;                //The difference in the next value requested and measured value requested
                var prevDelta = 0.0;            //delta for the value just obtained
                var deltaSign = 0;              //sgn(delta)
                var prevDeltaSign = 0;          //sgn(prevDelta)
                var signDelta = 0;              //the sign of the difference between the desired and the measured.
                var prevSignDelta = 0;          //signDelta for the value just obtained
                // lowestMeas and highestMeas hold the readings at upperBound and lowerBound. They
                // start at the extreme doubles so the first real reading always replaces them.
                var lowestMeas = double.MaxValue;   //bit storage to hold the value that measures closest to the desired - helps when the measured doesn't converge very well
                var highestMeas = double.MinValue;  //bit storage to hold the value that measures closest to the desired - helps when the measured doesn't converge very well
                var outOfBounds = false;
                CalculateFirstVal(desiredMeas, val1, meas1, m_slope, lowerBound, upperBound, defaultStep, initialValue, ref delta, ref deltaSign, ref val2);
                
                prevDeltaSign = deltaSign;
                prevSignDelta = Math.Sign(desiredMeas - meas1);

                while (true)
                {
                    // Once past the cap, both limits are measured. The search throws if the target
                    // lies outside their span or if a restart has already happened; otherwise it
                    // restarts from the limit closer to the target.
                    if (iterations > maxIterations) //restart from the limit that measures closest to the desired value
                    {
                        var muchLower = MeasureValueResolution(lowerLimit, resolution, ref m_slope, measure);
                        var muchHigher = MeasureValueResolution(upperLimit, resolution, ref m_slope, measure);
                        meas2 = muchHigher;
                        if (desiredMeas > Math.Max(muchLower, muchHigher) || desiredMeas < Math.Min(muchLower, muchHigher) || outOfBounds)
                        {
                            if (lowerBound != lowerLimit && upperBound != upperLimit)
                                val2 = (lowerBound + upperBound) / 2;
                            throw new CouldNotConvergeBestValueException("Could not converge while trying to determine the best value.");
                        }

                        if (Math.Abs(desiredMeas - muchLower) < Math.Abs(desiredMeas - muchHigher))
                        {
                            val1 = lowerLimit + 1;
                            meas1 = muchLower;
                            delta = defaultStep;
                        }
                        else
                        {
                            val1 = upperLimit - 1;
                            meas1 = muchHigher;
                            delta = -defaultStep;
                        }

                        // Halving the count gives the restart fewer iterations than the first
                        // pass. outOfBounds makes any second overrun throw.
                        iterations = iterations / 2;
                        upperBound = upperLimit;
                        lowerBound = lowerLimit;
                        lowestMeas = double.MaxValue;
                        highestMeas = double.MinValue;
                        // A zero slope makes CalculateFirstVal take a fixed defaultStep from the
                        // chosen limit.
                        m_slope = 0;
                        outOfBounds = true;

                        CalculateFirstVal(desiredMeas, val1, meas1, m_slope, lowerBound, upperBound, defaultStep, initialValue, ref delta, ref deltaSign, ref val2);
                        prevDeltaSign = deltaSign;
                        prevSignDelta = Math.Sign(desiredMeas - meas1);
                    }
                    else     //normal case
                    {
                        meas2 = MeasureValueResolution(val2, resolution, ref m_slope, measure);

                        signDelta = Math.Sign(desiredMeas - meas2);
                        if (WithinTolerance(desiredMeas, meas2, tolerance))
                        {
                            break; //exit while loop
                        }
                        if (iterations > 0)
                        {
                            // When the error changes sign between val1 and val2, the target lies
                            // between them, so the bracket closes onto whichever of them is closer
                            // than the stored bound reading.
                            if (prevSignDelta != signDelta)
                            {
                                // Which of val1 or val2 is the upper one depends on the direction
                                // of the last step.
                                if (prevDeltaSign > 0)
                                {
                                    if (val2 < upperBound)
                                        if (Math.Abs(meas2 - desiredMeas) <= Math.Abs(lowestMeas - desiredMeas))
                                        {
                                            upperBound = val2;
                                            lowestMeas = meas2;
                                        }
                                    if (val1 > lowerBound)
                                        if (Math.Abs(meas1 - desiredMeas) <= Math.Abs(highestMeas - desiredMeas))
                                        {
                                            lowerBound = val1;
                                            highestMeas = meas1;
                                        }
                                }
                                if (prevDeltaSign < 0)
                                {
                                    if (val1 < upperBound)
                                        if (Math.Abs(meas1 - desiredMeas) <= Math.Abs(lowestMeas - desiredMeas))
                                        {
                                            upperBound = val1;
                                            lowestMeas = meas1;
                                        }
                                    if (val2 > lowerBound)
                                        if (Math.Abs(meas2 - desiredMeas) <= Math.Abs(highestMeas - desiredMeas))
                                        {
                                            lowerBound = val2;
                                            highestMeas = meas2;
                                        }
                                }
                            }
                            else
                            {
                                // With no sign change, the bracket is tightened only after both
                                // bounds have moved off the limits, and only toward the point
                                // nearer the target.
                                if (upperBound != upperLimit && lowerBound != lowerLimit)
                                {
                                    if (Math.Abs(meas2 - desiredMeas) <= Math.Abs(meas1 - desiredMeas))
                                    {
                                        if (prevDeltaSign > 0 && val2 > lowerBound)
                                            if (Math.Abs(meas2 - desiredMeas) <= Math.Abs(highestMeas - desiredMeas) || Math.Abs(lowestMeas - desiredMeas) <= Math.Abs(highestMeas - desiredMeas))
                                            {
                                                lowerBound = val2;
                                                highestMeas = meas2;
                                            }
                                        if (prevDeltaSign < 0 && val2 < upperBound)
                                            if (Math.Abs(meas2 - desiredMeas) <= Math.Abs(lowestMeas - desiredMeas) || Math.Abs(highestMeas - desiredMeas) <= Math.Abs(lowestMeas - desiredMeas))
                                            {
                                                upperBound = val2;
                                                lowestMeas = meas2;
                                            }
                                    }
                                    else
                                    {                                    
                                        if (prevDeltaSign < 0 && val1 > lowerBound)
                                            if (Math.Abs(meas2 - desiredMeas) <= Math.Abs(highestMeas - desiredMeas) || Math.Abs(lowestMeas - desiredMeas) <= Math.Abs(highestMeas - desiredMeas))
                                            {
                                                lowerBound = val1;
                                                highestMeas = meas1;
                                            }
                                        if (prevDeltaSign > 0 && val1 < upperBound)
                                            if (Math.Abs(meas2 - desiredMeas) <= Math.Abs(lowestMeas - desiredMeas) || Math.Abs(highestMeas - desiredMeas) <= Math.Abs(lowestMeas - desiredMeas))
                                            {
                                                upperBound = val1;
                                                lowestMeas = meas1;
                                            }
                                    }
                                }
                            }
                        }

                        // Stops when the bracket is one unit wide or val2 sits next to both
                        // bounds. No integer setting in between is left to try.
                        if (Math.Abs(upperBound - val2) <= 1 && Math.Abs(val2 - lowerBound) <= 1 || Math.Abs(upperBound - lowerBound) <= 1)
                        // we cannot maximize the resolution any more so try and get as close as we can before quiting
                        // so compare the four points and get the closest between them without overranging
                        {
                            // Returns whichever of the bound readings and the last reading is
                            // closest to the target.
                            if (Math.Abs(lowestMeas - desiredMeas) < Math.Abs(highestMeas - desiredMeas) && (Math.Abs(lowestMeas - desiredMeas) <= Math.Abs(meas2 - desiredMeas)))
                            {
                                meas2 = lowestMeas;
                                val2 = upperBound;

                            }
                            else if (Math.Abs(highestMeas - desiredMeas) < Math.Abs(lowestMeas - desiredMeas) && (Math.Abs(highestMeas - desiredMeas) <= Math.Abs(meas2 - desiredMeas)))
                            {
                                meas2 = highestMeas;
                                val2 = lowerBound;
                            }

                            // With requireTolerance, settling for the closest reading throws
                            // instead of returning.
                            if (requireTolerance)
                            {
                                throw new CouldNotConvergeToleranceException("Could not converge on the desired value because the tolerance is too tight and the measured value could not be achieved.");
                            }
                            else
                            {
                                break;
                            }
                        }

                        // With exactly one integer left inside the bracket, that integer is tried
                        // directly.
                        if (upperBound - lowerBound == 2)  //widget will round to d = 1.5 to 2
                        {
                            nextVal = (lowerBound) + 1;
                            delta = nextVal - val2;
                            deltaSign = Math.Sign(delta);
                        }
                        else
                        {
                            var DeltaMeas = meas2 - meas1;
                            // A zero change in the reading gives no slope, so the previous step is
                            // doubled to get out of the flat region.
                            if (DeltaMeas == 0)
                            {
                                delta = 2 * delta;
                            }
                            else
                            {
                                m_slope = (val2 - val1) / DeltaMeas;
                                delta = (desiredMeas - meas2) * m_slope;
                            }
                            deltaSign = Math.Sign(delta);

                            // Steps are capped at 10 defaultSteps. An exact reversal of the last
                            // capped step is doubled so the search does not swing back and forth
                            // between two values.
                            if (Math.Abs(delta) > 10 * defaultStep)
                            {
                                delta = deltaSign * 10 * defaultStep;
                                if (delta == -prevDelta)
                                {
                                    delta = delta * 2;
                                }
                            }
                            // Steps smaller than one unit are rounded up to one in the same
                            // direction. A delta of exactly zero stays zero.
                            if (Math.Abs(delta) < 1) delta = deltaSign;

                            nextVal = val2 + (int)Math.Round(delta, 0);
                        }

                        // A step that lands on or past a bound is pulled inside: to the bracket
                        // midpoint once both bounds have moved, otherwise to one unit inside the
                        // bound it crossed.
                        if (nextVal >= upperBound || nextVal <= lowerBound)
                        {
                            if (upperBound != upperLimit && lowerBound != lowerLimit)
                            {
                                nextVal = (upperBound + lowerBound) / 2;
                            }
                            else
                            {
                                if (nextVal >= upperBound)
                                    nextVal = upperBound - 1;
                                else
                                    nextVal = lowerBound + 1;
                            }
                            delta = (nextVal - val2);
                            if(delta == 0)
                            {
                                if (val2 + 1 < upperBound) delta = 1;
                                else if (val2 - 1 > lowerBound) delta = -1;
                                nextVal = val2 + (int)Math.Round(delta, 0);
                            }
                            deltaSign = Math.Sign(delta);
                        }
                        // If even the pulled-in value is outside the open bracket, the routine
                        // throws.
                        if (nextVal >= upperBound || nextVal <= lowerBound)
                        {
                            throw new CouldNotConvergeBoundedException("When trying to determine the next value the value tried is out of bounds.");
                        }
                        // numPings counts landings within one unit of either limit, on both sides
                        // combined, and is never reset. The fifth landing throws.
                        if (nextVal <= (lowerLimit + 1))
                        {
                            numPings++;
                            if (numPings > 4)
                            {
                                throw new CouldNotConvergePingException("When trying to converge on a measured value the limits are being pinged too many times to converge.");
                            }
                        }
                        if (nextVal >= (upperLimit - 1))
                        {
                            numPings++;
                            if (numPings > 4)
                            {
                                throw new CouldNotConvergePingException("When trying to converge on a measured value the limits are being pinged too many times to converge.");
                            }
                        }
                        // Shifts the newest point into the "previous" slot before the next
                        // measurement.
                        iterations++;
                        val1 = val2;
                        meas1 = meas2;
                        val2 = nextVal;
                        prevSignDelta = signDelta;
                        prevDeltaSign = deltaSign;
                        prevDelta = delta;
                    }
                }  //end while loop
            }
            else     //initial value meets our needs already
            {
                meas2 = meas1;
                val2 = val1;
            }

            measuredValue = meas2;
            return val2;
        }

        //****************************************************************************************************
        /// <summary>
        /// This function minimizes an offset one integer value at a time.  It is good for small step sizes and ranges.
        /// </summary>
        /// <param name="desiredMeas">The desired measured value that we want to minimize the offset to.</param>
        /// <param name="initialValue">The initial value that minimizes the offset routine will start looking at.</param>
        /// <param name="initialSlope">The initial guess at the slope between the setting value and the measurement - i.e. if non-zero we
        ///   use this to when our initial value isn't good enough for tolerance.</param>
        /// <param name="tolerance">How close we need to converge on the desired offset.</param>
        /// <param name="requireTolerance">If true the requested tolerance must be achieved, otherwise the closest possible measurement is returned.</param>
        /// <param name="upperLimit">The maximum setting value.</param>
        /// <param name="lowerLimit">The minimum setting value.</param>
        /// <param name="maxIterations">The maximum number of times that the minimum offset routine should be allowed iterate before
        ///   timing out.</param>
        /// <param name="measuredValue">Our measured value based upon the result when we have set the setting value to the minimized result.</param>
        /// <param name="measure">A delegate method that will determine the measured value at different steps while we are trying to minimize
        /// the offset.</param>
        /// <returns>The resulting integer value that resulted in the minimized offset based upon the return measured value.</returns>
        public static int MinimizeOffsetInt(double desiredMeas, int initialValue, double initialSlope, double tolerance, bool requireTolerance, int upperLimit, int lowerLimit, int maxIterations, ref double measuredValue, MinimizeOffsetMeasureValue measure)
        {
            // A resolution of 1 makes the integer setting the value passed to measure.
            return MinimizeOffsetRoutine(desiredMeas, initialValue, initialSlope, tolerance, requireTolerance, upperLimit, lowerLimit, maxIterations, ref measuredValue, 1, measure);
        }
        
        //****************************************************************************************************
        /// <summary>
        /// This is so we can use the slope to minimize the offset.  The slope may be initially guessed to something, but this function
        /// will try to minimize the offset until its measurement is within the given tolerance.  It then sets slope to the last 
        /// value of the slope routine used to determine the setting value.
        /// </summary>
        /// <param name="desiredMeas">The desired measured value that we want to minimize the offset to.</param>
        /// <param name="initialValue">The initial value that minimizes the offset routine will start looking at.</param>
        /// <param name="initialSlope">The initial guess at the slope between the setting value and the measurement - i.e. if non-zero we
        ///   use this to when our initial value isn't good enough for tolerance.</param>
        /// <param name="tolerance">How close we need to converge on the desired offset.</param>
        /// <param name="requireTolerance">If true the requested tolerance must be achieved, otherwise the closest possible measurement is returned.</param>
        /// <param name="upperLimit">The maximum setting value.</param>
        /// <param name="lowerLimit">The minimum setting value.</param>
        /// <param name="maxIterations">The maximum number of times that the minimum offset routine should be allowed iterate before
        ///   timing out.</param>
        /// <param name="measuredValue">Our measured value based upon the result when we have set the setting value to the minimized result.</param>
        /// <param name="measure">A delegate method that will determine the measured value at different steps while we are trying to minimize
        /// the offset.</param>
        /// <returns>The resulting integer value that resulted in the minimized offset based upon the return measured value.</returns>
        public static int MinimizeOffsetIntWithSlope(double desiredMeas, int initialValue, ref double initialSlope, double tolerance, bool requireTolerance, int upperLimit, int lowerLimit, int maxIterations, ref double measuredValue, MinimizeOffsetMeasureValue measure)
        {
            m_slope = initialSlope;

            // MinimizeOffsetRoutine overwrites m_slope at its start and as it runs. The slope
            // learned there is copied back to the caller through initialSlope.
            var theOffsetInt = MinimizeOffsetRoutine(desiredMeas, initialValue, initialSlope, tolerance, requireTolerance, upperLimit, lowerLimit, maxIterations, ref measuredValue, 1, measure);

            initialSlope = m_slope;

            return theOffsetInt;
        }

        //****************************************************************************************************
        /// <summary>
        /// This function minimizes an offset one floating point value at a time.  Each value is converterted to an integer based upon the given
        /// resolution. It is good for small step sizes and ranges greater than the maximum integer.  It takes longer to run then the integer routine.
        /// </summary>
        /// <param name="desiredMeas">The desired measured value that we want to minimize the offset to.</param>
        /// <param name="initialValue">The initial value that minimizes the offset routine will start looking at.</param>
        /// <param name="initialSlope">The initial guess at the slope between the setting value and the measurement - i.e. if non-zero we
        ///   use this to when our initial value isn't good enough for tolerance.</param>
        /// <param name="tolerance">How close we need to converge on the desired offset.</param>
        /// <param name="requireTolerance">If true the requested tolerance must be achieved, otherwise the closest possible measurement is returned.</param>
        /// <param name="upperLimit">The maximum setting value.</param>
        /// <param name="lowerLimit">The minimum setting value.</param>
        /// <param name="maxIterations">The maximum number of times that the minimum offset routine should be allowed iterate before
        ///   timing out.</param>
        /// <param name="measuredValue">Our measured value based upon the result when we have set the setting value to the minimized result.</param>
        /// <param name="measure">A delegate method that will determine the measured value at different steps while we are trying to minimize
        /// the offset.</param>
        /// <returns>The resulting value that resulted in the minimized offset based upon the return measured value.</returns>
        public static double MinimizeOffsetDouble(double desiredMeas, double initialValue, double initialSlope, double tolerance, bool requireTolerance, double upperLimit, double lowerLimit, int maxIterations, ref double measuredValue, double resolution, MinimizeOffsetMeasureValue measure)
        {
            // The limits and start are scaled to integer units of resolution. The slope is scaled
            // the opposite way, so setting changes per measurement unit stay the same. For
            // example, resolution 0.01 maps 2.5 to 250.
            var theOffsetInt = MinimizeOffsetRoutine(desiredMeas, (int)Math.Round(initialValue / resolution, 0), initialSlope / resolution, tolerance, requireTolerance, (int)Math.Round(upperLimit / resolution, 0), (int)Math.Round(lowerLimit / resolution, 0), maxIterations, ref measuredValue, resolution, measure);

            var theOffsetDouble = theOffsetInt * resolution;

            return theOffsetDouble;
        }

        //****************************************************************************************************
        /// <summary>
        /// This is so we can use the slope to minimize the offset.  The slope may be initially guessed to something, but this function
        /// will try to minimize the offset until its measurement is within the given tolerance.  It then sets slope to the last 
        /// value of the slope routine used to determine the setting value. (Uses Double for the setting args).
        /// </summary>
        /// <param name="desiredMeas">The desired measured value that we want to minimize the offset to.</param>
        /// <param name="initialValue">The initial value that minimizes the offset routine will start looking at.</param>
        /// <param name="initialSlope">The initial guess at the slope between the setting value and the measurement - i.e. if non-zero we
        ///   use this to when our initial value isn't good enough for tolerance.</param>
        /// <param name="tolerance">How close we need to converge on the desired offset.</param>
        /// <param name="requireTolerance">If true the requested tolerance must be achieved, otherwise the closest possible measurement is returned.</param>
        /// <param name="upperLimit">The maximum setting value.</param>
        /// <param name="lowerLimit">The minimum setting value.</param>
        /// <param name="maxIterations">The maximum number of times that the minimum offset routine should be allowed iterate before
        ///   timing out.</param>
        /// <param name="measuredValue">Our measured value based upon the result when we have set the setting value to the minimized result.</param>
        /// <param name="measure">A delegate method that will determine the measured value at different steps while we are trying to minimize
        /// the offset.</param>
        /// <returns>The resulting value that resulted in the minimized offset based upon the return measured value.</returns>
        public static double MinimizeOffsetWithSlope(double desiredMeas, double initialValue, ref double initialSlope, double tolerance, bool requireTolerance, double upperLimit, double lowerLimit, int maxIterations, ref double measuredValue, double resolution, MinimizeOffsetMeasureValue measure)
        {
            m_slope = initialSlope;

            var theOffsetInt = MinimizeOffsetRoutine(desiredMeas, (int)Math.Round(initialValue / resolution, 0), initialSlope / resolution, tolerance, requireTolerance, (int)Math.Round(upperLimit / resolution, 0), (int)Math.Round(lowerLimit / resolution, 0), maxIterations, ref measuredValue, resolution, measure);

            var theOffsetDouble = theOffsetInt * resolution;

            // The internal slope is in integer units, so multiplying by resolution converts it
            // back to setting units.
            initialSlope = m_slope * resolution;

            return theOffsetDouble;
        }
        

        //****************************************************************************************************
        private static bool WithinTolerance(double desiredMeas, double measuredValue, double tolerance)
        {
            // The comparison is strict, so a tolerance of zero can never be met.
            if (Math.Abs(measuredValue - desiredMeas) < tolerance)
                return true;
            return false;
        }
        //*************************************************************************************************
        //  This function calculates the next value to use in the measurement algorithm, based
        //  on the slope through the current point.  Without a slope a fixed defaultStep size is used.
        private static void CalculateFirstVal(double desiredMeas, int val1, double meas1, double slope, int lowerBound, int upperBound, int defaultStep, int initialValue, ref double delta, ref int signOfDelta, ref int val2)
        {
            // With a known slope, the first step is the secant estimate. It is capped at 10
            // defaultSteps, forced to at least one unit, and kept one unit inside the bounds if it
            // overshoots.
            if (slope != 0)
            {
                delta = (desiredMeas - meas1) * slope;
                signOfDelta = Math.Sign(delta);
                if (Math.Abs(delta) > 10 * defaultStep)
                    delta = signOfDelta * 10 * defaultStep;
                if (Math.Abs(delta) < 1)
                    delta = signOfDelta;
                val2 = val1 + (int)Math.Round(delta, 0);
                if (val2 > upperBound || val2 < lowerBound)
                {
                    if (val2 > upperBound)
                        val2 = upperBound - 1;
                    else
                        val2 = lowerBound + 1;
                    delta = (val2 - val1);
                    signOfDelta = Math.Sign(delta);
                }
            }
            else
            {
                // With no slope, a fixed step is taken away from the upper bound whenever a
                // forward step would reach it.
                if (val1 + defaultStep >= upperBound)
                    delta = -defaultStep;
                else
                    delta = defaultStep;
                val2 = val1 + ((int)Math.Round(delta, 0));
                signOfDelta = Math.Sign(delta);
            }
        }

        //****************************************************************************************************
        private static double MeasureValueResolution(int val, double resolution, ref double slope, MinimizeOffsetMeasureValue measure)
        {
            // The measure delegate sees and updates the slope in setting units, and the routine
            // keeps it per integer unit.
            var localSlope = slope * resolution;

            var retVal = measure(val * resolution, ref localSlope);

            slope = localSlope / resolution;
            return retVal;
        }
    }
}
