using System;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools
{
    /// <summary>
    /// Holds only static search routines; the private constructor keeps it from being instantiated.
    /// </summary>
    public class FindMinMax
    {
        public const int maxIterationsDefault = 100;
        private FindMinMax()
        {
        }

        //*******************************************************************************************************
        /// <summary>
        /// FindMinMaxRoutine uses a golden section search technique to find the best settings that results in a minimized
        /// or maximized measured value.  To be guaranteed to find the minimum/maximum the measured value should
        /// be only a function of a single setting value.  
        /// </summary>
        /// <param name="tolerance">Amount of uncertainty that is allowed in the setting. The final solution for the setting value is 
        /// only known to be within +-tolerance.</param>
        /// <param name="settingCurrent">Starting search point for the setting value.  This value may not be within the minimum/maximum
        /// boundaries.  It will be adjusted appropriately the first time called.</param>
        /// <param name="maxIterations">Maximum number of iterations to use while examining the points to converge to the solution.</param>
        /// <param name="measure">A delegate method that takes the setting value and measures the value.  The final settingCurrent
        /// should be the one resulting in the min/max measuredValue.  This method must return the measured value.</param>
        /// <param name="setup">A method that sets the instrument with the initial setting values and returns the boundaries for
        /// the setting value.</param>
        /// <returns>Returns the min/max measured value that results when the settingCurrent is changed.</returns>
        public static double FindMinMaxRoutine(double tolerance, ref double settingCurrent, int maxIterations, FindMinMaxMeasureValue measure, FindMinMaxSetupValue setup)
        {
            var settingLowerLimit = double.NaN;
            var settingUpperLimit = double.NaN;
            var settingMid = double.NaN;
            var settingDelta = double.NaN;
            var minimize = false;

            // The setup delegate supplies the search bounds, the delta term and whether to
            // minimize; every one stays NaN or false if it does not set them.
            setup(ref settingLowerLimit, ref settingUpperLimit, ref settingDelta, ref minimize);

            var measuredValue = double.NaN;
            // Clamps the starting point into the bounds returned by setup, so the first
            // measurement is always taken inside them.
            if (settingCurrent < settingLowerLimit)
                settingCurrent = settingLowerLimit;
            if (settingCurrent > settingUpperLimit)
                settingCurrent = settingUpperLimit;

            // All three remembered points begin equal, so the first pass takes a golden-section
            // step and skips the parabolic fit.
            var testPoint = new double[3] { settingCurrent, settingCurrent, settingCurrent };
            measuredValue = measure(settingCurrent, minimize);

            var measuredPoint = new double[3] { measuredValue, measuredValue, measuredValue };

            // The delta from setup is used through its square root and added to a third of the
            // caller's tolerance. For example, a delta of 0.0001 and a tolerance of 0.03 give tol
            // = 0.01 + 0.01 = 0.02.
            settingDelta = Math.Sqrt(settingDelta);
            var tol = settingDelta + tolerance / 3;

            // r is about 0.382, the golden-section fraction of the larger remaining interval.
            var r = (3 - Math.Sqrt(5)) / 2; // This is the golden search number.

            var step = 0.0;
            var previousStep = 0.0;
            double delta_X = double.NaN, delta_Y = double.NaN, delta = double.NaN;
            settingMid = (settingLowerLimit + settingUpperLimit) / 2.0;
            var iterations = 0;

            // Stops once the best point is within 2*tol of the interval ends, or when the
            // iteration cap is passed. The post-increment leaves iterations at maxIterations + 1
            // only when the cap ran out.
            while (Math.Abs(testPoint[0] - settingMid) > 2 * tol - (settingUpperLimit - settingLowerLimit) / 2
                    && iterations++ < maxIterations)
            {
                var goldenSearch = false;
                // A step no bigger than tol cannot shrink the interval usefully, so the search
                // falls back to a golden-section step into the larger side.
                if (Math.Abs(previousStep) <= tol)
                {
                    previousStep = (testPoint[0] >= settingMid) ? settingLowerLimit - testPoint[0] : settingUpperLimit - testPoint[0];
                    step = r * previousStep;
                    goldenSearch = true;
                }
                else
                {
                    // Fits a parabola through the three best points; delta/delta_Y is the offset
                    // from testPoint[0] to its vertex.
                    delta_X = (testPoint[0] - testPoint[2]) * (measuredPoint[0] - measuredPoint[1]);
                    delta_Y = (testPoint[0] - testPoint[1]) * (measuredPoint[0] - measuredPoint[2]);
                    delta = delta_Y * (testPoint[0] - testPoint[1]) - delta_X * (testPoint[0] - testPoint[2]);
                    delta_Y = 2.0 * (delta_Y - delta_X);
                    if (delta_Y > 0.0)
                        delta = -1.0 * delta;
                    delta_Y = Math.Abs(delta_Y);
                    delta_X = previousStep;
                    previousStep = step;
                    // The parabolic step is rejected if it is not less than half the step before
                    // last or if it lands outside the bounds. In that case a golden-section step
                    // is used.
                    if ((Math.Abs(delta) >= Math.Abs(delta_Y * delta_X / 2.0))
                        || (delta < delta_Y * (settingLowerLimit - testPoint[0]))
                        || (delta >= delta_Y * (settingUpperLimit - testPoint[0])))
                    {
                        previousStep = (testPoint[0] >= settingMid) ? settingLowerLimit - testPoint[0] : settingUpperLimit - testPoint[0];
                        step = r * previousStep;
                        goldenSearch = true;
                    }
                }

                if (!goldenSearch)
                {
                    step = delta / delta_Y;
                    settingCurrent = testPoint[0] + step;
                    // A parabolic point within 2*tol of either bound is replaced by a tol-sized
                    // step toward the midpoint, so the search does not sit on an edge.
                    if ((settingCurrent - settingLowerLimit) < (2.0 * tol) || (settingUpperLimit - settingCurrent) < (2.0 * tol))
                    {
                        step = settingMid - testPoint[0] > 0 ? Math.Abs(tol) : -1.0 * Math.Abs(tol);
                    }

                }

                // Every new point is at least tol away from the best point, so two measurements
                // are never taken at nearly the same setting.
                if (Math.Abs(step) >= tol)
                {
                    settingCurrent = testPoint[0] + step;
                }
                else
                {
                    settingCurrent = step > 0.0 ? testPoint[0] + Math.Abs(tol) : testPoint[0] - Math.Abs(tol);
                }

                // Get our measurement.
                measuredValue = measure(settingCurrent, minimize);

                // Update our range and test points.
                if (measuredValue <= measuredPoint[0])
                {
                    if (settingCurrent >= testPoint[0])
                    {
                        settingLowerLimit = testPoint[0]; /*This is the minimum value case.  x >= xmin then new lower boundary, b.*/
                    }
                    if (settingCurrent < testPoint[0])
                    {
                        settingUpperLimit = testPoint[0];  /*This is the minimum value case.  x < xmin then new upper boundary, a.*/
                    }

                    testPoint[1] = testPoint[2];
                    measuredPoint[1] = measuredPoint[2];

                    testPoint[2] = testPoint[0];
                    measuredPoint[2] = measuredPoint[0];

                    testPoint[0] = settingCurrent;
                    measuredPoint[0] = measuredValue;
                }
                else
                {
                    // A worse point still narrows the bracket from its own side.
                    if (settingCurrent < testPoint[0])
                        settingLowerLimit = settingCurrent;
                    if (settingCurrent >= testPoint[0])
                        settingUpperLimit = settingCurrent;

                    // Keeps testPoint[2] as the second best and testPoint[1] as the third best for
                    // the next parabolic fit. The equality checks replace duplicate points left
                    // over from the start.
                    if ((measuredValue <= measuredPoint[2]) || (testPoint[2] == testPoint[0]))  /* CASE 1 & CASE 2 The current point is actually less than the stored x2.*/
                    {
                        testPoint[1] = testPoint[2];
                        measuredPoint[1] = measuredPoint[2];

                        testPoint[2] = settingCurrent;
                        measuredPoint[2] = measuredValue;
                    }

                    if ((measuredValue <= measuredPoint[1]) || (testPoint[1] == testPoint[0]) || (testPoint[1] == testPoint[2]))  /* CASE 3 & CASE 4 The current point is actually less than the stored current*/
                    {
                        testPoint[1] = settingCurrent;
                        measuredPoint[1] = measuredValue;
                    }
                }

                settingMid = (settingLowerLimit + settingUpperLimit) / 2.0;
            }

            // Exceeding the cap throws instead of returning a partly converged setting.
            if (iterations > maxIterations)
                throw new CouldNotConvergeException("Could not converge on the desired value because the tolerance is too tight and the measured value could not be achieved.");

            // The sign of the returned value is flipped when minimizing; settingCurrent is left at
            // the best point found.
            measuredValue = measuredPoint[0];
            if (minimize)
                measuredValue = -1.0 * measuredValue;
            settingCurrent = testPoint[0];

            return measuredValue;
        }
    }
}
