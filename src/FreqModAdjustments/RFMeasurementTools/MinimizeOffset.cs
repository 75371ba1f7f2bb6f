using System;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools
{
    /// <summary>
    /// Delegate used to make the call to the user defined measurement function
    /// </summary>
    /// <param name="parameter">The value passed to the delegate to be used when taking the measurement</param>
    /// <param name="slope">The slope of the current curve being iterated on. Since the slope is different depending on the curve, it is set by the measurement function once we find a suitable point to figure out the slope. This is required to be reentrant code.</param>
    /// <returns>The measured value after taking the measurement on the method called in the MinimizeOffset call</returns>
    public delegate Double MinimizeOffsetMeasureValue(double parameter, ref double slope);

    /// <summary>
    /// Routine that has the purpose of converging measured value at some 
    /// input set point to a desired value in a short number of iterations.
    /// 
    /// This works by doing a measurement, then taking another measurement
    /// based on a previous measurement and an interpolated slope calculation.
    /// The obscure method of finding the next point on the slope makes this
    /// function converge very quickly. This function needs to know what
    /// resolution is needed (i.e. Amplitude = 0.05dB, frequency = 500Hz, 
    /// frequency = 1Hz, etc).
    /// 
    /// The main reason for including this function is to help prevent test writers
    /// from breaking instruments in tests like PM HC offset minimize as to prevent
    /// lock on tests, and other scenarios where value based convergence is needed.
    /// This can be used for any test and any measurement method required.
    /// 
    /// The other major reason is to minimize the number of measurements we have to take
    /// to fine tune something. Most of our tests choose two points, and then interpolate
    /// a best value. This is unnecessary because we know that a slope is followed. In many 
    /// cases, the second point was unimportant. i.e. the AM Ext1 250 mV tests. The only thing
    /// unique about that is an internal AMG level.
    /// 
    /// We chose a function like this because our measurement functions
    /// are Drivers in Gondor, which are all over the place.
    /// The parameter is completely abstracted so that any kind of value could
    /// be converged. This MinimizeOffset method would not do any "unit" calculations
    /// whatsoever, so always use a value at the highest resolution required.
    /// </summary>
    /// <param name="desiredMeas">The value that we are trying to achieve</param>
    /// <param name="initialValue">The suggested next point when trying to achieve the desired value</param>
    /// <param name="initialSlope">The initial slope to start with for all the proceeding measurements. This is a suggestion and is recalculated after the first point is taken.</param>
    /// <param name="tolerance">The amount of tolerance (+/-) for the achieved measurement</param>
    /// <param name="requireTolerance">Whether to throw an exception to the user when the desired tolerance cannot be achieved, default is false returns the point that it was at.</param>
    /// <param name="upperLimit">The upper bound to try to take measurements at</param>
    /// <param name="lowerLimit">The lower bound to try to take measurements at</param>
    /// <param name="maxIterations">The maximum number of times MinimizeOffset should iterate on a value before giving up, throws an exception if it cannot find a point within bounds</param>
    /// <param name="measuredValue">The out parameter determining what value was actually achieved by measurement function.</param>
    /// <param name="measure">The measurement function that takes the parameter as a parameter and returns a measured value (measured machine to desired value)</param>
    /// <returns>The value used to achieve the desired measurement.</returns>

    public class MinimizeOffset
    {
        /// <summary>
        /// Used by callers as the usual iteration cap; the routine itself has no default and takes
        /// the cap as given.
        /// </summary>
        public const int maxIterationsDefault = 35;

        /// <summary>
        /// Shared by every call, so concurrent calls overwrite each other's slope; the WithSlope
        /// wrappers read it back after the routine returns.
        /// </summary>
        private static double m_slope;

        private MinimizeOffset() { }

        /// <summary>
        /// Function that does the work for the minimizeOffset, it uses an iterator dividing the 
        /// searchable range in half every time and then calculates the slope at that point. This
        /// slope is used in subsequent iterations to calculate the next set point. 
        /// 
        /// In most cases the range is set so that the middle point is the ideal starting point. If
        /// the measurement function is far off, the range can be set so that we go until we find the
        /// point.
        /// </summary>
        /// <param name="desiredMeas"></param>
        /// <param name="initialValue"></param>
        /// <param name="initialSlope"></param>
        /// <param name="tolerance"></param>
        /// <param name="requireTolerance"></param>
        /// <param name="upperLimit"></param>
        /// <param name="lowerLimit"></param>
        /// <param name="maxIterations"></param>
        /// <param name="measuredValue"></param>
        /// <param name="resolution"></param>
        /// <param name="measure"></param>
        /// <returns></returns>
        private static int MinimizeOffsetRoutine(double desiredMeas, int initialValue, double initialSlope,
            double tolerance, bool requireTolerance, int upperLimit, int lowerLimit,
            int maxIterations, ref double measuredValue, double resolution, MinimizeOffsetMeasureValue measure)
        {
            //converting the desired value to ticks to 
            //just to do the math, and then recoverting back to values which are 
            //doubles in future releases these parameters may be changed to work 
            //with doubles instead of integers and then we get rid of ticks,
            //however, for now, this is for the usage of minimizing the glitch.
            int lowerBound, upperBound, defaultStep, val1, val2, nextValue;
            int iterator, signOfDelta, signOfPrevious, signOfCurrent, previousResult, pingCount;
            double best, worst;
            double previousMeasurement, previousDelta, measurementDelta, delta;           
            bool useDefault;
            
            lowerBound = lowerLimit;
            upperBound = upperLimit;
            // One fiftieth of the full range, never below one tick; for limits 0..1000 it is 20,
            // and steps are clamped to ten of these, 200 ticks.
            defaultStep = Math.Max(1, (upperLimit - lowerLimit) / 50);
            val1 = initialValue;
            val2 = 0;
            nextValue = 0;
            pingCount = 0;
            iterator = 0;
            previousMeasurement = 0;
            
            m_slope = initialSlope;
            
            // A NaN measuredValue asks for a fresh measurement at the initial value; any other
            // value is taken as already measured there, saving one call.
            if (Double.IsNaN(measuredValue))
                measurementDelta = MeasureValueResolution(val1, resolution, ref m_slope, measure);
            else
                measurementDelta = measuredValue;
            
            // If the starting point already meets tolerance the search is skipped and the initial
            // value is returned unchanged.
            if (!WithinTolerance(desiredMeas, measurementDelta, tolerance))
            {
                delta = 0;
                signOfDelta = 0;
                previousDelta = 0;
                useDefault = false;
                // Start as the extreme doubles so that the first real measurement always counts as
                // closer to the target.
                worst = double.MaxValue;
                best = double.MinValue;
                CalculateFirstVal(desiredMeas, val1, measurementDelta, m_slope, lowerBound, upperBound,
                    defaultStep, initialValue, ref delta, ref signOfDelta, ref val2);
                
                previousResult = signOfDelta;
                // Records which side of the target the last measurement fell on, so a later sign
                // change shows that the target was crossed.
                signOfPrevious = Math.Sign(desiredMeas - measurementDelta);

                while (true)
                {
                    /*
                     * If our iterator is larger than the maximum
                     * number of iterations that we can do, it means 
                     * that the the desired value is close to one of the two
                     * bounds that we've chosen. So we will try taking the 
                     * two bounding points, and determine which one is closer 
                     * to the desired value, supposedly allowing us to converge.
                     */
                    if (iterator > maxIterations)
                    {
                        // Both limits are measured only after the iteration count is exceeded;
                        // each call may also update the slope.
                        double lowerMeasurement = MeasureValueResolution(lowerLimit, resolution, ref m_slope, measure);
                        double upperMeasurement = MeasureValueResolution(upperLimit, resolution, ref m_slope, measure);
                        previousMeasurement = upperMeasurement;
                        
                        // A target outside the span measured at the two limits cannot be reached,
                        // and a second exhaustion pass (useDefault) is not retried.
                        if ((desiredMeas > Math.Max(lowerMeasurement, upperMeasurement)) || 
                            (desiredMeas < Math.Min(lowerMeasurement, upperMeasurement)) || useDefault)
                        {
                            if (lowerBound != lowerLimit && upperBound != upperLimit)
                                val2 = (lowerBound + upperBound) / 2;
                            throw new CouldNotConvergeBestValueException("Could not converge while trying to determine the best value.");
                        }

                        // Restarts one tick inside the limit whose measurement is nearer the
                        // target, stepping inward by the default step.
                        if (Math.Abs(desiredMeas - lowerMeasurement) < Math.Abs(desiredMeas - upperMeasurement))
                        {
                            val1 = lowerLimit + 1;
                            measurementDelta = lowerMeasurement;
                            delta = defaultStep;
                        }
                        else
                        {
                            val1 = upperLimit - 1;
                            measurementDelta = upperMeasurement;
                            delta = -defaultStep;
                        }

                        /*
                         * since what dicates which value is closest is based on 
                         * the slope at the end point, we should check that our 
                         * slope point is actually in the vicinity of the desired
                         * value.
                         */
                        iterator /= 2;
                        upperBound = upperLimit;
                        lowerBound = lowerLimit;
                        worst = double.MaxValue;
                        best = double.MinValue;
                        m_slope = 0;
                        useDefault = true;
                        
                        CalculateFirstVal(desiredMeas, val1, measurementDelta, m_slope, lowerBound, upperBound,
                            defaultStep, initialValue, ref delta, ref signOfDelta, ref val2);
                        previousResult = signOfDelta;
                        signOfPrevious = Math.Sign(desiredMeas - measurementDelta);
                    }
                    else
                    {
                        // Each pass measures the candidate val2 and compares it with the previous
                        // point (val1, measurementDelta).
                        previousMeasurement = MeasureValueResolution(val2, resolution, ref m_slope, measure);
                        
                        signOfCurrent = Math.Sign(desiredMeas - previousMeasurement);
                        /*
                         * converged success
                         */ 
                        if (WithinTolerance(desiredMeas, previousMeasurement, tolerance))
                        {
                            break;
                        }

                        /*
                         * These if statements are used to set the worst and best 
                         * case scenario when trying to converge on a value, they are 
                         * required so that if at the end we cannot get the exact value
                         * desired (in the case of integer tick values), we can return 
                         * something that is "close" to the desired measurement, and
                         * "close" thus far represents some number of ticks away from the
                         * ideal value that is symmetrical from the desired value.
                         */
                        if (iterator > 0)
                        {
                            // A sign change means the target lies between val1 and val2, so the
                            // bounds close in on whichever of the pair lies on each side.
                            if (signOfPrevious != signOfCurrent)
                            {
                                if (previousResult > 0)
                                {
                                    if (val2 < upperBound && (Math.Abs(previousMeasurement - desiredMeas) <= Math.Abs(worst - desiredMeas)))
                                    {
                                        upperBound = val2;
                                        worst = previousMeasurement;
                                    }

                                    if (val1 > lowerBound && (Math.Abs(measurementDelta - desiredMeas) <= Math.Abs(best - desiredMeas)))
                                    {
                                        lowerBound = val1;
                                        best = measurementDelta;
                                    }
                                }
                                if (previousResult < 0)
                                {
                                    if (val1 < upperBound && (Math.Abs(measurementDelta - desiredMeas) <= Math.Abs(worst - desiredMeas)))
                                    {
                                        upperBound = val1;
                                        worst = measurementDelta;
                                    }
                                    if (val2 > lowerBound && (Math.Abs(previousMeasurement - desiredMeas) <= Math.Abs(best - desiredMeas)))
                                    {
                                        lowerBound = val2;
                                        best = previousMeasurement;
                                    }
                                }
                            }
                            else
                            {
                                // Without a crossing the bounds are tightened only once both have
                                // already moved off the user limits.
                                if (upperBound != upperLimit && lowerBound != lowerLimit)
                                {
                                    if (Math.Abs(previousMeasurement - desiredMeas) <= Math.Abs(measurementDelta - desiredMeas))
                                    {
                                        if (previousResult > 0 && val2 > lowerBound &&
                                            ((Math.Abs(previousMeasurement - desiredMeas) <= Math.Abs(best - desiredMeas)) ||
                                            (Math.Abs(worst - desiredMeas) <= Math.Abs(best - desiredMeas))))
                                        {

                                            lowerBound = val2;
                                            best = previousMeasurement;
                                        }
                                        if (previousResult < 0 && val2 < upperBound &&
                                            ((Math.Abs(previousMeasurement - desiredMeas) <= Math.Abs(worst - desiredMeas)) ||
                                            (Math.Abs(best - desiredMeas) <= Math.Abs(worst - desiredMeas))))
                                        {
                                            upperBound = val2;
                                            worst = previousMeasurement;
                                        }
                                    }
                                    else
                                    {
                                        if (previousResult < 0 && val1 > lowerBound &&
                                            ((Math.Abs(previousMeasurement - desiredMeas) <= Math.Abs(best - desiredMeas)) ||
                                            (Math.Abs(worst - desiredMeas) <= Math.Abs(best - desiredMeas))))
                                        {

                                            lowerBound = val1;
                                            best = measurementDelta;
                                        }
                                        if (previousResult > 0 && val1 < upperBound &&
                                            ((Math.Abs(previousMeasurement - desiredMeas) <= Math.Abs(worst - desiredMeas)) ||
                                            (Math.Abs(best - desiredMeas) <= Math.Abs(worst - desiredMeas))))
                                        {
                                            upperBound = val1;
                                            worst = measurementDelta;
                                        }
                                    }
                                }
                            }
                        }

                        /*
                         * the value to use is within two ticks, so
                         * we'll try to use the worst/best value
                         */

                        if ((Math.Abs(upperBound - val2) <= 1) && (Math.Abs(val2 - lowerBound) <= 1) || (Math.Abs(upperBound - lowerBound) <= 1))
                        {
                            if ((Math.Abs(worst - desiredMeas) < Math.Abs(best - desiredMeas))
                                && Math.Abs(worst - desiredMeas) <= Math.Abs(previousMeasurement - desiredMeas))
                            {
                                previousMeasurement = worst;
                                val2 = upperBound;
                            }
                            else if ((Math.Abs(best - desiredMeas) < Math.Abs(worst - desiredMeas))
                                && Math.Abs(best - desiredMeas) <= Math.Abs(previousMeasurement - desiredMeas))
                            {
                                previousMeasurement = best;
                                val2 = lowerBound;
                            }

                            if (requireTolerance)
                            {
                                throw new CouldNotConvergeToleranceException("Could not converge on the desired value because the tolerance is too tight and the measured value could not be achieved.");
                            }
                            else
                            {
                                break;
                            }
                        }

                        // With exactly one tick left between the bounds, that tick is the only
                        // candidate, so the slope estimate is skipped.
                        if ((upperBound - lowerBound) == 2)
                        {
                            nextValue = lowerBound + 1;
                            delta = nextValue - val2;
                            signOfDelta = Math.Sign(delta);
                        }
                        else
                        {
                            double difference = previousMeasurement - measurementDelta;
                            // Two equal measurements give no slope; doubling the step moves
                            // farther in search of a region where the output changes.
                            if (difference == 0)
                            {
                                delta = 2 * delta;
                            }
                            else
                            {
                                // Integer subtraction before the division; slope is ticks per unit
                                // of measurement, so for val1=100, val2=110 and a 5-unit change it
                                // is 2, and a target 3 units away gives a 6-tick step.
                                m_slope = (val2 - val1) / difference;
                                delta = (desiredMeas - previousMeasurement) * m_slope;
                            }

                            signOfDelta = Math.Sign(delta);
                            if (Math.Abs(delta) > 10 * defaultStep)
                            {
                                // Caps the step at ten default steps; if the capped step merely
                                // reverses the previous one, doubling it avoids oscillating
                                // between two points.
                                delta = signOfDelta * 10 * defaultStep;
                                if (delta == -previousDelta)
                                {
                                    delta = 2 * delta;
                                }
                            }

                            // A nonzero step smaller than one tick would round to no movement, so
                            // it becomes a full tick in its own direction.
                            if (Math.Abs(delta) < 1) delta = signOfDelta;

                            nextValue = val2 + (int)Math.Round(delta);
                        }
                        // A candidate on or past a bound is replaced by the bracket midpoint once
                        // both bounds have moved, otherwise by the tick just inside the bound it
                        // crossed.
                        if (nextValue >= upperBound || nextValue <= lowerBound)
                        {
                            if (upperBound != upperLimit && lowerBound != lowerLimit)
                                nextValue = (lowerBound + upperBound) / 2;
                            else
                            {
                                if (nextValue >= upperBound) nextValue = upperBound - 1; else nextValue = lowerBound + 1;
                            }
                            delta = nextValue - val2;
                            // A zero step would measure the same point again, so one tick toward
                            // whichever side still has room is taken.
                            if (delta == 0)
                            {
                                if (val2 + 1 < upperBound) delta = 1;
                                else if (val2 - 1 > lowerBound) delta = -1;
                                nextValue = val2 + (int)Math.Round(delta);
                            }
                            signOfDelta = Math.Sign(delta);
                        }

                        if (nextValue >= upperBound || nextValue <= lowerBound)
                        {
                            throw new CouldNotConvergeBoundedException("When trying to determine the next value the value tried is out of bounds.");
                        }

                        /*
                         * In case something weird is happening, 
                         * such as the AMG pinging at a limit, then
                         * we want to throw a warning because different 
                         * machines could ping on a limit and then the value
                         * used when it converges would be off. We want to 
                         * at least give an indication as to what was achieved
                         * and a message on why.
                         */
                        if (!(nextValue > lowerLimit + 1))
                        {
                            pingCount += 1;
                            if (pingCount > 4) //dont want to get hung up when the absolute worst happens
                            {
                                throw new CouldNotConvergePingException("When trying to converge on a measured value the limits are being pinged too many times to converge.");
                            }
                        }
                        if (!(nextValue < upperLimit - 1))
                        {
                            pingCount += 1;
                            if (pingCount > 4) //probably shouldnt continue in this situation
                            {
                                throw new CouldNotConvergePingException("When trying to converge on a measured value the limits are being pinged too many times to converge.");
                            }
                        }

                        // Shifts the window: the measured point becomes the previous one and the
                        // candidate becomes the next to measure.
                        iterator = iterator + 1;
                        val1 = val2;
                        measurementDelta = previousMeasurement;
                        val2 = nextValue;
                        signOfPrevious = signOfCurrent;
                        previousResult = signOfDelta;
                        previousDelta = delta;
                    }
                }
            }           
            else 
            {
                previousMeasurement = measurementDelta;
                val2 = val1;
            }

            // Returned through the ref parameter; on success it is the measurement that met
            // tolerance, otherwise the best one kept.
            measuredValue = previousMeasurement;

            return val2;
        }

        /// <summary>
        /// Method that does the work of measuring a user defined method
        /// that has an integer input parameter. Not every function is like
        /// this, however integers are easy to deal with.
        /// </summary>
        /// <param name="desiredMeas"></param>
        /// <param name="initialValue"></param>
        /// <param name="initialSlope"></param>
        /// <param name="tolerance"></param>
        /// <param name="requireTolerance"></param>
        /// <param name="upperLimit"></param>
        /// <param name="lowerLimit"></param>
        /// <param name="maxIterations"></param>
        /// <param name="measuredValue"></param>
        /// <param name="measure"></param>
        /// <returns></returns>
        public static int MinimizeOffsetInt(double desiredMeas, int initialValue, double initialSlope,
            double tolerance, bool requireTolerance, int upperLimit, int lowerLimit,
            int maxIterations, ref double measuredValue, MinimizeOffsetMeasureValue measure)
        {
            // Resolution 1 makes ticks and caller values identical, so the slope passes through
            // unscaled.
            return MinimizeOffsetRoutine(desiredMeas, initialValue, initialSlope, tolerance,
                requireTolerance, upperLimit, lowerLimit, maxIterations, ref measuredValue, 1, measure);
        }

        /// <summary>
        /// Method that does the work of measuring a user defined method
        /// that has an integer input parameter. Not every function is like
        /// this, however integers are easy to deal with.
        /// </summary>
        /// <param name="desiredMeas"></param>
        /// <param name="initialValue"></param>
        /// <param name="initialSlope"></param>
        /// <param name="tolerance"></param>
        /// <param name="requireTolerance"></param>
        /// <param name="upperLimit"></param>
        /// <param name="lowerLimit"></param>
        /// <param name="maxIterations"></param>
        /// <param name="measuredValue"></param>
        /// <param name="measure"></param>
        /// <returns></returns>
        public static int MinimizeOffsetIntWithSlope(double desiredMeas, int initialValue, ref double initialSlope,
            double tolerance, bool requireTolerance, int upperLimit, int lowerLimit,
            int maxIterations, ref double measuredValue, MinimizeOffsetMeasureValue measure)
        {
            // The routine overwrites m_slope from initialSlope itself; after the call m_slope
            // holds the last slope the search used, which is handed back to the caller.
            m_slope = initialSlope;
            int retVal = MinimizeOffsetRoutine(desiredMeas, initialValue, initialSlope, tolerance,
                requireTolerance, upperLimit, lowerLimit, maxIterations, ref measuredValue, 1, measure);
            initialSlope = m_slope;
            return retVal;
        }

        /// <summary>
        /// Method that takes care of the functions where the user has values passed to the
        /// MinimizeOffset method are doubles not integer ticks.
        /// </summary>
        /// <param name="desiredMeas"></param>
        /// <param name="initialValue"></param>
        /// <param name="initialSlope"></param>
        /// <param name="tolerance"></param>
        /// <param name="requireTolerance"></param>
        /// <param name="upperLimit"></param>
        /// <param name="lowerLimit"></param>
        /// <param name="maxIterations"></param>
        /// <param name="measuredValue"></param>
        /// <param name="resolution"></param>
        /// <param name="measure"></param>
        /// <returns></returns>
        public static double MinimizeOffsetDouble(double desiredMeas, double initialValue, double initialSlope,
            double tolerance, bool requireTolerance, double upperLimit, double lowerLimit,
            int maxIterations, ref double measuredValue, double resolution, MinimizeOffsetMeasureValue measure)
        {
            // Values are rounded to whole multiples of resolution; with resolution 0.05, an
            // initial value 1.23 becomes tick 25 and a returned tick 25 becomes 1.25.
            return MinimizeOffsetRoutine(desiredMeas, (int)Math.Round(initialValue / resolution, 0), initialSlope / resolution, tolerance,
                requireTolerance, (int)Math.Round(upperLimit / resolution, 0), (int)Math.Round(lowerLimit / resolution, 0),
                maxIterations, ref measuredValue, resolution, measure) * resolution;
        }

        /// <summary>
        /// Method that takes care of the functions where the user has values passed to the
        /// MinimizeOffset method are doubles not integer ticks.
        /// </summary>
        /// <param name="desiredMeas"></param>
        /// <param name="initialValue"></param>
        /// <param name="initialSlope"></param>
        /// <param name="tolerance"></param>
        /// <param name="requireTolerance"></param>
        /// <param name="upperLimit"></param>
        /// <param name="lowerLimit"></param>
        /// <param name="maxIterations"></param>
        /// <param name="measuredValue"></param>
        /// <param name="resolution"></param>
        /// <param name="measure"></param>
        /// <returns></returns>
        public static double MinimizeOffsetWithSlope(double desiredMeas, double initialValue, ref double initialSlope,
            double tolerance, bool requireTolerance, double upperLimit, double lowerLimit,
            int maxIterations, ref double measuredValue, double resolution, MinimizeOffsetMeasureValue measure)
        {
            m_slope = initialSlope;
            double retVal = MinimizeOffsetRoutine(desiredMeas, (int)Math.Round(initialValue / resolution, 0), initialSlope / resolution, tolerance,
                requireTolerance, (int)Math.Round(upperLimit / resolution, 0), (int)Math.Round(lowerLimit / resolution, 0),
                maxIterations, ref measuredValue, resolution, measure) * resolution;
            // Converts the per-tick slope back to the caller's units, matching
            // MeasureValueResolution's scaling.
            initialSlope = m_slope * resolution;
            return retVal;
        }

        /// <summary>
        /// function to tell if the last measurement was within 
        /// the defined tolerance threshold, needs to be using ticks.
        /// </summary>
        /// <param name="desiredMeas"></param>
        /// <param name="measuredValue"></param>
        /// <param name="tolerance"></param>
        /// <returns>Whether the desired value is within the tolerance threshold of the measured value</returns>
        private static bool WithinTolerance(double desiredMeas, double measuredValue, double tolerance)
        {
            // Strictly less than, so a miss equal to the tolerance does not count, and a zero
            // tolerance is never met.
            if (Math.Abs(measuredValue - desiredMeas) < tolerance)
                return true;
            else
                return false;
        }

        /// <summary>
        /// method to determine what our first value is going to be
        /// based on some old slopes, slope gets reset only when the 
        /// desired measurement is on the curve that needs a positive slope.
        /// </summary>
        /// <param name="desiredMeas"></param>
        /// <param name="val1"></param>
        /// <param name="meas1"></param>
        /// <param name="slope"></param>
        /// <param name="lowerBound"></param>
        /// <param name="upperBound"></param>
        /// <param name="defaultStep"></param>
        /// <param name="initialValue"></param>
        /// <param name="delta"></param>
        /// <param name="signOfDelta"></param>
        /// <param name="val2"></param>
        ///
        private static void CalculateFirstVal(double desiredMeas, int val1, double meas1, double slope,
            int lowerBound, int upperBound, int defaultStep, int initialValue, ref double delta, ref int signOfDelta, ref int val2)
        {
            // A known slope gives a proportional first step, clamped like later steps and pulled
            // one tick inside a bound it would cross.
            if (slope != 0)
            {
                delta = (desiredMeas - meas1) * slope;
                signOfDelta = Math.Sign(delta);
                if (Math.Abs(delta) > 10 * defaultStep) delta = signOfDelta * 10 * defaultStep;
                if (Math.Abs(delta) < 1) delta = signOfDelta;
                val2 = val1 + (int)Math.Round(delta);

                if ((val2 > upperBound) || (val2 < lowerBound))
                {
                    if (val2 > upperBound) val2 = upperBound - 1; else val2 = lowerBound + 1;
                    delta = val2 - val1;
                    signOfDelta = Math.Sign(delta);
                }
            }
            else
            {
                // With no slope the default step is taken upward, or downward when that would
                // reach the upper bound.
                if (val1 + defaultStep >= upperBound)
                    delta = -defaultStep;
                else
                    delta = defaultStep;

                val2 = val1 + (int)Math.Round(delta);
                signOfDelta = Math.Sign(delta);
            }
        }

        /// <summary>
        /// method to determine what the measured value is at the 
        /// value parameter, will convert it back to the resolution
        /// format or calculate the slope based on the resolution
        /// format.
        /// </summary>
        /// <param name="val"></param>
        /// <param name="resolution"></param>
        /// <param name="slope"></param>
        /// <param name="measure"></param>
        /// <returns></returns>
        private static double MeasureValueResolution(int val, double resolution, ref double slope, MinimizeOffsetMeasureValue measure)
        {
            // The delegate works in caller units, so the tick and slope are scaled out before the
            // call and the returned slope scaled back to ticks.
            double valSlope = slope * resolution;
            double ret = measure(val * resolution, ref valSlope);
            slope = valSlope / resolution;
            return ret;
        }
    }
}
