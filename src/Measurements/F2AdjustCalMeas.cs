/*
 * Adjusts a synthesizer potentiometer that is moved by pulsing SYNTH latches, using a spectrum
 * analyzer to watch a tone and its noise skirt, and the DUT's F_2 ABUS reading to set a target.
 * PerformF2Adjustment sets up both instruments, drives the pot 100 steps one way, then finds where
 * the tone appears. It then raises the pot until the noise skirt rises, backs off, and steps
 * toward a voltage derived from the ABUS reading at that point. The counter compteur tracks the
 * pot position in steps throughout and is replayed after L_SELECT_E_POT is pulsed. Up to three
 * attempts run until the kept ABUS reading falls between 1 and 1.4.
 */
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMDeveloper.ComponentModel;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon.Algorithms_10x;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(430, "F2AdjustCal", OperationTypeEnum.Driver, OperationRecoverTypeEnum.NextMeasurement)]
    [DesignerCategory("Code")]
    public class F2AdjustCalMeas : PsgAdjustmentBase
    {
        [Resource(ResourceKind.Device, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;
        /// <summary>
        /// Settling delay in milliseconds, per the comment at its later use, taken before the
        /// background-noise reading and the first ABUS reading.
        /// </summary>
        int mVcoWaitTime = 2000;
        string mTestName = "F2AdjustCal";

        public F2AdjustCalMeas(IContainer container) : base(container) { }
        public F2AdjustCalMeas() : base() { }

        #region implemented abstract methods
        protected override void UserAssemble()
        {
            base.UserAssemble();

            mSpectrumAnalyzer = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
            return;
        }
        protected override void UserSetup()
        {
            base.UserSetup();
            mDut.PowerOnPreset();
            mDut.ClearErrorQueue();
        }
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            bool status = true;
            List<object[]> testRequests = new List<object[]>();
            // Without driving data, a single F/2 ADJUSTMENT request runs; the name match is
            // case-sensitive and any other name throws.
            if (vars == null)
            {
                testRequests.Add(new object[] { "F/2 ADJUSTMENT" });
            }
            else
            {
                testRequests.Add(vars);
            }

            foreach (object[] request in testRequests)
            {
                string requestId = System.Convert.ToString(request[0]);
                switch (requestId)
                {
                    case "F/2 ADJUSTMENT":
                        {
                            status &= PerformF2Adjustment();
                            break;
                        }

                    default:
                        throw new Exception("Invalid Action in " + mTestName);
                }
            }
            UpdateStatus(status);
            return Status;
        }
        /// <summary>
        /// Resets the DUT and the analyzer before the base class cleanup.
        /// </summary>
        protected override void UserCleanup()
        {
            mDut.Reset();
            mSpectrumAnalyzer.Reset();
            base.UserCleanup();
        }
        #endregion

        /// <summary>
        /// Called at the start of every attempt, so each retry begins from a DUT reset and an
        /// analyzer preset. The analyzer ends at 750 MHz with a 0.1 MHz span, 0.001 MHz RBW and a
        /// single sweep of 1801 points.
        /// </summary>
        private void InitializeDutAndETE()
        {
            mDut.Reset();
            mDut.Amplitude_dBm = 0;
            mDut.Frequency_MHz = 750;
            mDut.WriteLatch("CPU: ABUS_OUT", 1);
            mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 0);
            mDut.RFState = true;

            mSpectrumAnalyzer.Preset();
            mSpectrumAnalyzer.Frequency_MHz = 750;
            mSpectrumAnalyzer.ReferenceLevel_dBm = 0;
            mSpectrumAnalyzer.FrequencySpan_MHz = 0.1;
            mSpectrumAnalyzer.SweepContinuousState = false;
            mSpectrumAnalyzer.ResolutionBandwidth_MHz = .001;
            mSpectrumAnalyzer.SweepNumPoints = 1801;
        }
        private bool PerformF2Adjustment()
        {
            int numOfTries = 0;
            // numOfTries reaches 1, 2 and 3 before the loop test fails, so at most three attempts
            // run.
            do
            {
                numOfTries++;
                int i;
                InitializeDutAndETE();
                // 576 + 96 + 49.6 = 721.6 MHz; both the DUT and the analyzer are tuned there.
                double cwFreqInMhz = (576.0 + 96.0 + 49.6);

                mDut.Frequency_MHz = cwFreqInMhz;
                mSpectrumAnalyzer.Frequency_MHz = cwFreqInMhz;

                double IFfrequencyInHz;
                mDut.QueryDevice("DIAG:SAMP:IF?", out IFfrequencyInHz);

                // The IF reply is in hertz, like the 750e6 it is summed with.
                double fractionalSynthFreq = 500e6 + 250e6 + IFfrequencyInHz;

                // For example, an IF reply of 1e6 gives 751e6, which is written to the
                // fractional-N frequency diagnostic.
                mDut.WriteDevice("diag:fracn:freq " + fractionalSynthFreq);
                mDut.WriteLatch("SMP: FM_MODE_A_B", 1);
                // UP_DOWN = 1 is the same direction the later "go down" step uses. The 100 pulses
                // below move the pot up to 100 steps that way, giving the start from which
                // compteur counts.
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);

                for (i = 0; i < 100; i++)
                {
                    PauseService.Check(this);
                    // Each step is a 1-then-0 pulse on the INCREMENT latch.
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }
                int compteur = 0;
                bool tone_exceeded = false;

                double FindNoise_Meas;
                do
                {
                    PauseService.Check(this);
                    mSpectrumAnalyzer.TakeSweep();
                    mSpectrumAnalyzer.MarkerType = "Normal";
                    FindNoise_Meas = mSpectrumAnalyzer.MarkerRead();

                    // A marker reading above -20 counts as the tone found; otherwise the pot steps
                    // once the other way (UP_DOWN = 0) and the sweep repeats.
                    if (FindNoise_Meas > -20)
                    {
                        tone_exceeded = true;
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "No signal present; Will increment the DAC and check again.");
                        mDut.WriteLatch("SYNTH: UP_DOWN", 0);
                        mDut.WriteLatch("SYNTH: INCREMENT", 1);
                        mDut.WriteLatch("SYNTH: INCREMENT", 0);
                        compteur++;
                        // After 100 steps without a tone, the method returns false at once without
                        // using the remaining attempts.
                        if (compteur == 100)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Too many DAC increments.  Cal will fail.");
                            return false;
                        }
                    }
                } while (!tone_exceeded);

                // Switches to zero span 0.015 MHz above the carrier with a band marker, so
                // MarkerRead reports noise in that band rather than the tone. BkgndNoise is that
                // reading, taken before the pot moves further.
                mSpectrumAnalyzer.MarkerType = "Off";
                mSpectrumAnalyzer.FrequencySpan_MHz = 0;
                mSpectrumAnalyzer.SweepTime_s = .05;
                mSpectrumAnalyzer.Frequency_MHz = cwFreqInMhz + 0.015;
                mSpectrumAnalyzer.FrequencySpan_MHz = 0;
                mSpectrumAnalyzer.SweepContinuousState = false;
                mSpectrumAnalyzer.MarkerFunction = "Band";

                mSpectrumAnalyzer.MarkerSetBand(0.0025, 0.0475);

                MiscUtils.sleep(mVcoWaitTime);

                mSpectrumAnalyzer.TakeSweep();
                double BkgndNoise = mSpectrumAnalyzer.MarkerRead();

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Finding pot setting which raises noise skirt at least 4 dB.");

                mDut.WriteLatch("SYNTH: UP_DOWN", 0);

                double NoiseDiff;
                // Steps up one position at a time, 100 ms apart, until the band reading is at
                // least 4 above background or compteur reaches 100; compteur continues from the
                // tone search.
                do
                {
                    PauseService.Check(this);
                    compteur++;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                    MiscUtils.sleep(100);

                    mSpectrumAnalyzer.TakeSweep();
                    FindNoise_Meas = mSpectrumAnalyzer.MarkerRead();

                    NoiseDiff = FindNoise_Meas - BkgndNoise;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Count = " + compteur + "; Noise Meas = " + NoiseDiff);
                } while (NoiseDiff < 4 & compteur < 100);
                //pot at onset of noise.

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Finding pot settinga at onset of noise");

                //Go down until noise skirt gets to 1 dB minimum.
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);
                // Records the highest position reached, so the back-off below is limited to 20
                // steps.
                int counterMax = compteur;
                double tempdiff;
                // Steps down until the rise over background is 1 or less, or 20 steps have been
                // taken.
                do
                {
                    PauseService.Check(this);
                    compteur--;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                    MiscUtils.sleep(100);
                    mSpectrumAnalyzer.TakeSweep();
                    FindNoise_Meas = mSpectrumAnalyzer.MarkerRead();
                    tempdiff = FindNoise_Meas - BkgndNoise;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Count = " + compteur + "; Noise Meas = " + tempdiff);
                } while (tempdiff > 1 & counterMax - compteur < 20);

                //Wait until ABUS_OUT gets above 1 V.
                MiscUtils.sleep(mVcoWaitTime);       // Wait mVcoWaitTime * 1 ms


                // ABUS1 is read at the backed-off position. The target lies between two fixed
                // offsets below it, on average 0.1746 lower, so ABUS1 = 1.30 gives a target of
                // about 1.1254.
                double ABUS1 = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20, 10);
                double ABUSupper = ABUS1 - 0.17682539682539686;
                double ABUSlower = ABUS1 - 0.17238095238095238;
                double ABUStarget = (ABUSupper + ABUSlower) / 2;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "ABUS Target = " + ABUStarget);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Finding Epot setting to achieve target voltage");
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);
                double ABUSLessThanLower, ABUSGreaterThanHigher;
                ABUSLessThanLower = ABUS1;
                // Steps down, reading ABUS after each step, until a reading is at or below the
                // target or compteur reaches 0.
                do
                {
                    PauseService.Check(this);
                    compteur--;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                    MiscUtils.sleep(100);
                    // Holds the reading from before this step, so after the loop it is the last
                    // value above the target (ABUS1 if the first step already met it).
                    ABUSGreaterThanHigher = ABUSLessThanLower; //'save the voltage that was above ABUSupper later if needed
                    ABUSLessThanLower = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20, 10);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Count = " + compteur + "; Abus Meas = " + ABUSLessThanLower);
                } while (!(ABUSLessThanLower <= ABUStarget | compteur == 0));

                int lastState;
                double Abus;

                // Keeps whichever of the last two readings is closer to the target: the earlier
                // one sets lastState to 2 and the last one sets it to 1. Abus holds the kept
                // reading for the range check.
                if ((ABUSGreaterThanHigher - ABUStarget) < (ABUStarget - ABUSLessThanLower))
                {
                    lastState = 2;
                    Abus = ABUSGreaterThanHigher;
                }
                else
                {
                    lastState = 1;
                    Abus = ABUSLessThanLower;
                }

                // Moves the pot up lastState steps, adding each step to compteur.
                mDut.WriteLatch("SYNTH: UP_DOWN", 0);

                for (i = 1; i <= lastState; i++)
                {
                    compteur++;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Final Count = " + compteur);
                // INCREMENT is left high while L_SELECT_E_POT is pulsed.
                mDut.WriteLatch("SYNTH: INCREMENT", 1);
                mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 1);
                mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 0);

                // Repeats the starting 100-step run in the UP_DOWN = 1 direction, then steps
                // compteur - 1 times the other way; a final count of 37 gives 36 steps.
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);
                for (i = 1; i <= 100; i++)
                {
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }

                mDut.WriteLatch("SYNTH: UP_DOWN", 0);
                for (i = 1; i <= compteur - 1; i++)
                {
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }

                // Only a kept reading from 1 to 1.4 inclusive ends the adjustment, with
                // FM_MODE_A_B cleared; otherwise the next attempt starts over from
                // InitializeDutAndETE.
                if (Abus >= 1 & Abus <= 1.4)
                {
                    mDut.WriteLatch("SMP: FM_MODE_A_B", 0);
                    return true;
                }
            } while (numOfTries <= 2);

            // Reached only when all three attempts end with the kept reading outside the range.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Unable to adjust VCO bias within spec.  Aborting Adjustment.");
            return false;
        }

    }
}
