/*
 * Adjusts the ALC high-power DAC at each calibration frequency in a range so a power sensor reads
 * the target power, storing the DAC value per frequency and plotting the measured power. UserRun
 * takes start power, start frequency and stop frequency from its arguments or from band and option
 * defaults. It then sets per-option target powers and latch values and runs a supervised
 * minimizeOffset search with widening tolerance at each frequency. PerformHighPowerDacAdjust is a
 * protected, simpler variant: one search per frequency at a fixed power, tighter tolerance and no
 * retries. Both rely on the inherited FreqIndexArray, PowerSensor and mDut.
 */
using System.Collections.Generic;
using System.Drawing;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;
using System;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{

	/// <summary>
	/// Performs measurements to calibrate Alc High Power DAC.
	/// </summary>
	[DesignerCategory("Code"), CalTestAlgorithmAttribute(114, "High Power ALC Linearity", OperationTypeEnum.Cal, OperationRecoverTypeEnum.None)]
	public class HighPowerALCLinearity : ALCLinearity
	{

        /// <summary>
        /// Used only to name the test in the invalid-argument exception.
        /// </summary>
        string mTestName = "High Power ALC Linearity";

		#region Public Methods

		/// <summary>
		/// Constructor.  Adds this instance to the <see cref="System.ComponentModel.Container"/>
		/// </summary>
		/// <param name="container">System.ComponentModel Container</param>
		public HighPowerALCLinearity(IContainer container) : base(container)
		{
			// Required due to use of System.ComponentModel.Component
		}

		/// <summary>
		/// Default Constructor - required by framework
		/// </summary>
		public HighPowerALCLinearity()
		{
			// Required due to use of System.ComponentModel.Component
		}


		/// <summary>
		/// Executes the algorithm.
		/// </summary>
		/// <param name="vars">Any variables that are required by the algorithm at clean-up time</param>
		/// <returns>The result of the execution</returns>
		public override PrimaryOutcome UserRun(object[] vars)
		{
			// Local pass flag for this run; once false it stays false.
			bool passed = true;
			if (!mDut.OptionPresent("1EU"))
			{
				PsgUtilities.EnableOption1EU(mDut);
			}

            double startPwr_dBm;
            double startFreq_MHz;
            double stopFreq_MHz;

            // Initialize start parameters
            if (vars == null)
            {
                // Default arguments are {start power dBm, start MHz, stop MHz}. Low band ends at
                // 3200 MHz and starts either at the first high-band frequency with option 521 or
                // at 50.10 MHz.
                if (this.AdjustmentBand == AdjustmentBandEnum.LowBand)
                {
                    if (mDut.OptionPresent("521"))
                    {
						vars = new object[] { 20, GetFirstHighbandFrequency_MHz(), 3200 }; // split adjustment around 3.2 to verify that we don't have a jump in power during band swtich
                    }
                    else
                    {
						vars = new object[] { 20, 50.10, 3200 };
                    }
                }
                else // high band
                {
                    if (mDut.OptionPresent("521"))
                    {
						// Starting just above 3200 keeps the inclusive range test from adjusting
						// 3200 MHz twice, since the low-band run already includes it.
						vars = new object[] { 19.96, 3200.000000001, mDut.MaxFrequency_MHz }; // split adjustment around 3.2 to verify that we don't have a jump in power during band swtich
                    }
                    else
                    {
                        // High band without option 521 is rejected rather than given defaults.
                        throw new Exception("HighPowerALCLinearity only supports option 521 in Highband");
                    }
                }
            }

            // Caller-supplied vars go through the same conversion and must also yield exactly
            // three values.
            List<double> passedVars = MiscUtils.DataPtValue(vars);

            if (passedVars.Count != 3)
            {
                throw new Exception("Invalid driving data for " + mTestName);
            }

			startPwr_dBm = passedVars[0];
			startFreq_MHz = passedVars[1];
			stopFreq_MHz = passedVars[2];

            string graphName = "High Power Dac Cal vs. Frequency";

            // Report that the test is running
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, string.Format("Performing {0}...", graphName));

            // Setup graphs
            IXYGraphProperties graph;
            IXYCurveProperties curve;

            CreateHighPowerGraph(graphName, startFreq_MHz, stopFreq_MHz, out graph, out curve);

            // Setup the instrument parameters
            mDut.Amplitude_dBm = startPwr_dBm;

            // Initialize the class globals for the power adjustment variables
            CommonTypes.PowerMeterMeas Pm = new CommonTypes.PowerMeterMeas(PowerSensor, "High Power Dac Measurement", 0, false, 1);
            // Same argument order as the DAC setting in AlcModOfsDacSens: start 32, min 0, max 64,
            // step 1.
            CommonTypes.DacSetting Adac = new CommonTypes.DacSetting(mDut, "ALC: HIPWRCAL_DAC", 32, 0, 64, 1);
            // Targets startPwr_dBm within 0.03 using a slope of -5 and at most 20 steps. The
            // target is replaced per frequency when an option block below changes the power.
            MinimizeOffsetIteration iter = new MinimizeOffsetIteration("High Power Iteration",
                                                                        Adac, Pm, Adac.SettingValue, Pm.MeasValue,
                                                                        startPwr_dBm, 0.03, -5, 20);

            // Counts every FreqIndexArray element, in range or not, so
            // FreqDependentHiPwrCalArray[index] lines up with that frequency's position.
            int index = 0;
            
            foreach (double f in FreqIndexArray)
            {
                double freq = (double)f;
                double freq_MHz = freq / 1e6;
                
                // Only run adjustments at the frequencies defined by the passed parameters
                if ((freq_MHz >= startFreq_MHz) && (freq_MHz <= stopFreq_MHz))
                {
                    mDut.Frequency_MHz = freq_MHz;
                    //Option 550 adjustment
                    if (mDut.OptionPresent("567") || mDut.OptionPresent("550") || mDut.OptionPresent("532") || mDut.OptionPresent("540"))
                    {
                        // Below 250 MHz all four options use 17 dBm. Above it only 567 and 550
                        // reset to 19 dBm, so 532 and 540 keep whatever startPwr_dBm held from the
                        // previous frequency or the arguments.
                        if (freq_MHz < 250) // Reserved for option 540
                        {
                            startPwr_dBm = 17.0;
                        }
                        else if (mDut.OptionPresent("567") || mDut.OptionPresent("550"))
                        {
                            startPwr_dBm = 19.0;
                        }
                        iter.DesiredMeas = startPwr_dBm;
                        mDut.Amplitude_dBm = startPwr_dBm;
                    }
                    // H18 option adjustment
                    if (mDut.IsDigital && mDut.OptionPresent("H18"))
                    {
                        // The blocks run in order, so a later match overrides an earlier target,
                        // and HTS, checked last, wins over all.
                        startPwr_dBm = 18.0;
                        iter.DesiredMeas = startPwr_dBm;
                        mDut.Amplitude_dBm = startPwr_dBm;
                    }
                    //Option 532 production only adjustment
                    if (mDut.OptionPresent("HTS"))
                    {
                        startPwr_dBm = 19.0;
                        iter.DesiredMeas = startPwr_dBm;
                        mDut.Amplitude_dBm = startPwr_dBm;
                    }
                    // Define starting levels
                    mDut.WriteDevice("DIAG:LBF:ATT:ENAB 1");
                    // The step attenuator latch is 2 here, against 3 in PerformHighPowerDacAdjust.
                    mDut.WriteLatch("LBF: STEP_ATTEN", 2);
                    
                    if (mDut.IsDigital)
                    {
                        mDut.WriteLatch("LBOUT: GAIN_ADJ_MOD_BIAS_DAC", 2000);
                    }

                    mDut.WriteLatch("ALC: PWR_LIMIT_DAC", 255);

                    // Set the PowerSensor frequency
                    PowerSensor.Frequency_MHz = freq_MHz;
                    
                    // Rewrites the current DAC value, which is the result from the previous
                    // frequency, so each search starts from there; the measurement then refreshes
                    // MeasValue.
                    iter.ApplySetting(iter.SettingValue);
                    iter.MakeMeas();

                    // Perform supervision of the measurement
                    bool tolerance_issue = true;
                    int loop_count = 0;
                    int resultCode=0;
                    // After any earlier failure the count starts at 4, so the loop below makes one
                    // attempt and exits.
                    if (!passed)
                    {
                        loop_count = 4;
                    }

                    // Reset at each frequency, since the retry branches below loosen it.
                    iter.Tolerance = 0.03;
                    // Trace from loop_count 0 with no success: attempts run at tolerance 0.03,
                    // 0.03, 0.04, 0.04, then 0.05, with the DAC reset to 32 before each of the
                    // last three. After the fifth attempt loop_count is 4, and the loop exits
                    // whatever the result.
                    while (tolerance_issue)
                    {
                        int activeAttenIndex;
                        IterationRoutines.minimizeOffset(iter, out activeAttenIndex, out resultCode);
                        if ((resultCode == 0) || (loop_count > 3))
                        {
                            tolerance_issue = false;
                        }
                        loop_count++;
                        if ((loop_count > 1) && (loop_count <= 3) && (resultCode != 0))
                        {
                            iter.ApplySetting(32);
                            iter.Tolerance = 0.04;
                        }
                        else if ((loop_count > 3) && (loop_count < 5) && (resultCode != 0))
                        {
                            iter.ApplySetting(32);
                            iter.Tolerance = 0.05;
                        }
                    }

                    // Stores the final DAC value even when the search failed.
                    FreqDependentHiPwrCalArray[index] = iter.SettingValue;
                    // Update the internal data structures to hold the results
                    UpdateFrequencyIndexedResult("ALC HIGH PWR CAL", freq_MHz, iter.SettingValue, "");
					// Plots the sensor power, not the DAC setting stored above.
					this.GraphingService.AddPointToCurve(graph, curve, freq_MHz, iter.MeasValue);

					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("High Power Dac at {0} MHz: {1}, {2}", freq_MHz, iter.SettingValue, iter.MeasValue));

                    // Only the last attempt's result counts toward pass or fail.
                    if (resultCode != 0)
                    {
                        passed = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Can't get in tolerance, adjustment will fail.");
                    }
                }

                // Breaks in the same pass that set passed to false, before index advances, so the
                // remaining frequencies are not adjusted or written.
                if(ReturnImmediatelyUponFailure && !passed)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("High Power Adjustments failed at {0} MHz", freq_MHz));
                    break;
                }

                index++;
            }
			// Status is set once, after the loop, from the accumulated flag.
			UpdateStatus(passed);

			return Status;
		}

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Builds a green diamond curve on a graph titled and named graphName, with the x axis
        /// spanning the adjustment range; the callers then add points through AddPointToCurve.
        /// </summary>
        private void CreateHighPowerGraph(string graphName, double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
			graph = this.GraphingService.GetGraphProperties();
			curve = this.GraphingService.GetCurveProperties();

			curve.Color = Color.Green;
			curve.Label = "Adjusted Power";
			curve.SymbolType = SymbolType.Diamond;

			graph.Title = graphName;
            graph.Name = graph.Title;
			graph.YAxisLabel = "Power Level (dBm)";
			graph.XAxisLabel = "Frequency (MHz)";
			graph.XAxisMin = calStartFreq_MHz;
			graph.XAxisMax = calStopFreq_MHz;
			graph.CurveColorAutoMode = false;

            this.GraphingService.PlotCurveOnGraph(graph, curve);
		}

        /// <summary>
        /// Unlike UserRun, it makes one search per frequency with tolerance 0.01, with no retries
        /// or per-option powers, and does not write FreqDependentHiPwrCalArray. It returns true
        /// only if every in-range search returned code 0.
        /// </summary>
        protected bool PerformHighPowerDacAdjust(double power_dBm, double startFreq_MHz, double stopFreq_MHz)
        {
            bool tempCalPassed = true;
            string graphName = "High Power Dac Cal vs. Frequency";

            // Report that the test is running
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, string.Format("Performing {0}...", graphName));
            // Setup graphs
            IXYGraphProperties graph;
            IXYCurveProperties curve;

            CreateHighPowerGraph(graphName, startFreq_MHz, stopFreq_MHz, out graph, out curve);

            // Setup the instrument parameters
            mDut.WriteDevice("DIAG:LBF:ATT:ENAB 1");
            mDut.WriteLatch("LBF: STEP_ATTEN", 3);
            mDut.Amplitude_dBm = power_dBm;
            // Initialize the class globals for the power adjustment variables
            CommonTypes.PowerMeterMeas Pm = new CommonTypes.PowerMeterMeas(PowerSensor, "High Power Dac Measurement", 0, false, 1);
            CommonTypes.DacSetting Adac = new CommonTypes.DacSetting(mDut, "ALC: HIPWRCAL_DAC", 32, 0, 64, 1);
            MinimizeOffsetIteration iter = new MinimizeOffsetIteration("High Power Iteration",
                                                                        Adac, Pm, Adac.SettingValue, Pm.MeasValue,
                                                                        power_dBm, 0.01, -5, 20);
            int resultCode;

            int index = 0;

            foreach (double f in FreqIndexArray)
            {
                double freq = (double)f;
                double freq_MHz = freq / 1e6;

                // Only run adjustments at the frequencies defined by the passed parameters
                if ((freq_MHz >= startFreq_MHz) && (freq_MHz <= stopFreq_MHz))
                {
                    // Adjust the High Power DACs
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("High Power Dac at {0} MHz: {1}", freq_MHz, iter.MeasValue));
                    mDut.Frequency_MHz = freq_MHz;
                    // Set the PowerSensor frequency
                    PowerSensor.Frequency_MHz = freq_MHz;

                    // Each search starts from the DAC value left by the previous frequency, since
                    // the setting is neither reapplied nor reset here.
                    iter.MakeMeas();
                    int activeAttenIndex;
                    IterationRoutines.minimizeOffset(iter, out activeAttenIndex, out resultCode);

                    // Update the internal data structures to hold the results
                    UpdateFrequencyIndexedResult("ALC HIGH PWR CAL", freq_MHz, iter.SettingValue, "");
                    this.GraphingService.AddPointToCurve(graph, curve, freq_MHz, iter.MeasValue);
                    // Failures accumulate without stopping the sweep.
                    tempCalPassed = tempCalPassed && (resultCode == 0);
                    index++;
                }
            }

            return tempCalPassed;
        }

        #endregion Private Methods
    }
}
