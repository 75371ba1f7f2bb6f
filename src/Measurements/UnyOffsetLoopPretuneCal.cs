/*
 * Finds, band by band, an offset-loop pretune DAC value that gives a locked loop, and stores the
 * values in the "FREQ OFFSET PRETUNE DAC" calibration array. UserSetup presets the instrument and
 * loads that array into mOffsetPretuneCalArray, which must happen before UserRun calls
 * PerformOffsetLoopPretuneCal. For each band, that method tunes the frequency and seeds the DAC
 * from the value saved for the band before plus a fixed margin. A coarse search then moves the DAC
 * one step at a time until the interrupt source changes, and a fine search continues until lock
 * bit 3 is set and the ABUS reading is inside ±0.005. UserCleanup reverses the latch states
 * written at the start of each band.
 */
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;

using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;

using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;

using String = System.String;
using System;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(415, "Offset Loop Pretune Cal (UNY || HNY)", OperationTypeEnum.Other)] //SCPI: FREQ:OFFS:ESLC:PRET:CAL
    public class UnyOffsetLoopPretuneCal : PsgAdjustmentBase
    {
        /// <summary>
        /// The UnyOffsetLoopPretuneCal algorithm is used to create optimal
        /// DAC settings for the vcxo DAC to achieve lock across all frequencies.
        /// It steps through each band, and optimizes the DAC setting for
        /// achieving lock.
        /// </summary>
        #region Member Data

        private const string mTestName = "Offset Loop Pretune Cal (UNY || HNY)";

        // Variables used to move/access DACs
        private const string mOffsetPretuneCalArrayName = "FREQ OFFSET PRETUNE DAC";

        /// <summary>
        /// Array for archiving the DACs
        /// </summary>
        private List<double> mOffsetPretuneCalArray;

        #endregion Member Data

        #region Standard Algorithm Methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container"></param>
        public UnyOffsetLoopPretuneCal(IContainer container): base(container)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public UnyOffsetLoopPretuneCal()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();

            // An E8663D with option 503 is rejected here by throwing, while other models and
            // options go on.
            if ((mDut.ModelNumber == "E8663D")
                && (mDut.OptionPresent("503")))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief,
                        "The E8663D with option 503 should not run this calibration, it should run firmware OffsetLoopPretuneCalibration");
                throw(new Exception("Run the firmware version on this E8663D option 503"
                                + UnyOffsetLoopPretuneCal.mTestName));
            }
        }

        /// <summary>
        /// User called setup
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
                       
            //Set a default output power
            mDut.PowerOnPreset();
            mDut.Amplitude_dBm = 0.0;
            mDut.Frequency_MHz = 2500;
            mDut.RFState = true;

            // Negative integrator does not need to be set for standard PSG
            mDut.ZeroAbusNode();
            mDut.WriteLatch("CPU: ABUS_OUT",1);

            mDut.ClearErrorQueue();

            // The array is indexed up to 2*59+2 = 120 later on, so it needs at least 121 entries.
            mOffsetPretuneCalArray = GetCalArrayForReadWrite(mOffsetPretuneCalArrayName);

        }


        /// <summary>
        /// User called test
        /// </summary>
        /// <param name="vars"></param>
        /// <returns>Status</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // A null or empty argument array is accepted, and anything else throws.
            if ((vars != null) && (vars.Length != 0))
            {
                throw new Exception("Unexpected arguments passed to run method for "
                                    + UnyOffsetLoopPretuneCal.mTestName);
            }
            // This counts i = 4..59, giving 56 progress steps, which matches the default band
            // range; the total stays 56 even when an E8663D option narrows the range.
            int numberOfSubSteps = 0;
            int i = 4; //For all BANDs

            while (i <= 59)
            {
                numberOfSubSteps++;
                i++;
            }

            SetProgressBarTotalSteps(numberOfSubSteps);
            bool ret = PerformOffsetLoopPretuneCal();
            // The Status returned below is what UpdateStatus sets from the boolean result.
            UpdateStatus(ret);

            return Status;
        }

        /// <summary>
        /// User called cleanup
        /// </summary>
        protected override void UserCleanup()
        {

            // These writes undo the per-band settings: YO and OS normal mode go from 1 to 0, cal
            // mode goes from 0 to 1, and RELOCK goes from 0 to 1.
            mDut.WriteLatch("OFS: YO_LOOP_NORM_MODE_L", 0);
            mDut.WriteLatch("OFS: OS_LOOP_CAL_MODE_L", 1);
            mDut.WriteLatch("OFS: OS_LOOP_NORM_MODE_L", 0);
            mDut.WriteDevice("DIAG:MFG \"RELOCK,1\";");


            base.UserCleanup();
        }


#endregion Standard Algorithm Methods
#region Private algorithm methods

/// <summary>
/// NEC adjustment and calibration algorithm code
/// </summary>
/// <returns></returns>    
        public bool PerformOffsetLoopPretuneCal()
        {
            int event_source;
            double DAC = 0;
            double ABUS_Status;
            double LOCKED_BIT;
            // Thread.Sleep takes milliseconds, so each settle is 500 ms, and every fine-search
            // step waits three times, about 1.5 s in all.
            int PRETUNE_LIMIT = 500;
            // The fine search stops only when the ABUS reading lies strictly between -0.005 and
            // +0.005.
            double ABUS_LIMIT = 0.005;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, "Performing OSL pretune cal");

            int BAND;
            int BAND_START;
            double DAC_DIVIDER = 1;

            BAND = 59;
            BAND_START = 4;

            if (mDut.ModelNumber == "E8663D")
            {
                if (mDut.OptionPresent("509"))
                {
                    // The last band is derived from the maximum frequency, e.g. 9000 MHz gives
                    // floor(((9000-2531.25)/62.5 - 1)/2) = floor(51.25) = 51, so bands 4..51 run.
                    BAND = System.Convert.ToInt16(Math.Floor((((mDut.MaxFrequency_MHz - 2531.25)/62.5) - 1) / 2));
                }
                else if (mDut.OptionPresent("503"))
                {
                    // Option 503 limits the run to bands 10..43, and every band frequency below is
                    // divided by 4.
                    BAND_START = 10;
                    BAND = 43;
                    DAC_DIVIDER = 4;
                }
                else
                {
                    // An E8663D with neither option 509 nor 503 aborts the calibration.
                    throw (new Exception("Unexpected options on E8663D passed to run method for "
                                        + UnyOffsetLoopPretuneCal.mTestName));
                }
            }
           
            for(int NEC_BAND=BAND_START; NEC_BAND <= BAND; NEC_BAND++)
            {                
                IncrementProgress();

                PauseService.Check(this); // Check for a pause in the testflow

                mDut.WriteLatch("OFS: INT_ENABLE", 0);
                mDut.WriteLatch("OFS: YO_LOOP_NORM_MODE_L", 1);
                mDut.WriteLatch("OFS: OS_LOOP_CAL_MODE_L", 0);
                mDut.WriteLatch("OFS: OS_LOOP_NORM_MODE_L", 1);
                // Every band starts from the same latch state and RELOCK 0, which UserCleanup
                // later reverses.
                mDut.WriteDevice("DIAG:MFG \"RELOCK,0\";");

                // Band 4 (on any model) and bands 10 and 11 (on an E8663D with option 503) use
                // 2*BAND+4 instead of 2*BAND+1.
                if ((NEC_BAND == 4) ||
                    (((NEC_BAND == 10) || (NEC_BAND == 11)) &&
                        (mDut.ModelNumber == "E8663D")
                        && (mDut.OptionPresent("503"))))
                {
                    // Example: band 4 gives floor(2531.25 + 12*62.5) = 3281 MHz; with option 503,
                    // band 10 gives floor((2531.25 + 24*62.5)/4) = floor(1007.81) = 1007 MHz.
                    mDut.Frequency_MHz = Math.Floor((2531.25 + (2 * NEC_BAND + 4) * 62.5) / DAC_DIVIDER);
                }
                else
                {
                    // Example: band 5 gives floor(2531.25 + 11*62.5) = floor(3218.75) = 3218 MHz.
                    mDut.Frequency_MHz = Math.Floor((2531.25 + (2 * NEC_BAND + 1) * 62.5) / DAC_DIVIDER);
                }

                //Prepare pretune arrays
                if (NEC_BAND == 4)
                   DAC = 900;
                // Slot 2*BAND-1 equals 2*(BAND-1)+1, the slot the previous band saved, e.g. band 5
                // starts at slot 9 + 100; when the run starts at band 10, slot 19 still holds the
                // value loaded in setup.
                if ((NEC_BAND > 4) && (NEC_BAND < 12))
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 100;
                if ((NEC_BAND > 11) && (NEC_BAND < 15))
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 125;
                if ((NEC_BAND > 14) && (NEC_BAND < 17))
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 175;
                // Band 16 first matches the +175 range, and this later assignment replaces it with
                // +220.
                if (NEC_BAND == 16)
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 220;
                if (NEC_BAND == 17)
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 250;
                if (NEC_BAND == 18)
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 280;
                if (NEC_BAND == 19)
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 325;
                // Band 20 takes a fixed start of 235 and ignores the stored value.
                if (NEC_BAND == 20)
                   DAC = 235;
                if ((NEC_BAND > 20) && (NEC_BAND < 48))
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 50;
                if ((NEC_BAND > 47) && (NEC_BAND < 53))
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 75;
                if ((NEC_BAND > 52) && (NEC_BAND < 57))
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 130;
                if (NEC_BAND > 56)
                   DAC = mOffsetPretuneCalArray[2 * NEC_BAND - 1] + 150;

                // The logged index is the slot where this band's result will be saved.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, "Index= " + (2 * NEC_BAND + 1) + " Frequency= " + mDut.Frequency_MHz);

                // Do a coarse find-band search starting at predicted attempt
                mDut.WriteLatch("OFS: OSL_PRETUNE_DAC", DAC);
                // This closes the loop on the pretune DAC and then selects the PFD, waiting after
                // each step before the interrupt source is read.
                mDut.WriteLatch("OFS: OS_LOOP_OPEN_L", 0);
                System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                mDut.WriteLatch("OFS: OS_LOOP_SELECT_PFD_L", 0);
                System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                event_source = System.Convert.ToInt16(mDut.ReadLatch("OFS: INT_SOURCE"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "Coarse setting DAC to band crossing...");
                
                bool TOP_OF_BOX = false;
                // Source 1 steps the DAC up until source 2 appears or the DAC reaches 4095; source
                // 2 steps it down until source 1 appears or the DAC reaches 0; any other value
                // skips the coarse search.
                if (event_source == 1)
                {
                   // SEARCH UP FROM PREDICTED ATTEMPT
                   do
                   {
                      PauseService.Check(this); // Check for a pause in the testflow

                      DAC = DAC + 1;
                      mDut.WriteLatch("OFS: OSL_PRETUNE_DAC", DAC);
                      System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                      event_source = System.Convert.ToInt16(mDut.ReadLatch("OFS: INT_SOURCE"));
                      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, "DAC= " + DAC + " " + "Event= " + event_source);
                   } while ((event_source != 2) && (DAC != 4095)); // Looking for unlocked condition, which means we've passed top of the box!
                   // TOP_OF_BOX is set only when the transition was seen; reaching a DAC limit
                   // leaves it false, so the fine search is skipped and the band goes straight to
                   // the lock check.
                   if (event_source == 2) TOP_OF_BOX = true;
                }
                else if (event_source == 2)
                {
                   // SEARCH DOWN FROM PREDICTED ATTEMPT
                   do
                   {
                      PauseService.Check(this); // Check for a pause in the testflow

                      DAC = DAC - 1;
                      mDut.WriteLatch("OFS: OSL_PRETUNE_DAC", DAC);
                      System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                      event_source = System.Convert.ToInt16(mDut.ReadLatch("OFS: INT_SOURCE"));
                      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, "DAC= " + DAC + " " + "Event= " + event_source);
                   } while ((event_source != 1) && (DAC != 0)); // Looking for locked condition!
                   if (event_source == 1) TOP_OF_BOX = true;
                }
                


                // The loop is opened and then left to settle before the ABUS reading and the lock
                // bit decide the fine-search direction.
                mDut.WriteLatch("OFS: OS_LOOP_SELECT_PFD_L", 0);
                mDut.WriteLatch("OFS: OS_LOOP_OPEN_L", 1);

                //Set a wait, so Cword gets updated in Abus
                System.Threading.Thread.Sleep(PRETUNE_LIMIT);

                // These readings are also what the final lock check uses when TOP_OF_BOX is false.
                ABUS_Status = mDut.ReadAbus("OFS: OSL_INT_OUT",1024,20,1);
                LOCKED_BIT = mDut.ReadLatch("OFS: INT_SOURCE");


                if (TOP_OF_BOX)
                {
                   LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "Fine setting DAC to achieve locked condition..");
                        
                    // ADJUST DAC TO ACHIEVE LOCKED CONDITION
                   if (ABUS_Status > 0)
                    {
                       // The DAC is backed off by one so that the first pass of the loop re-tests
                       // the current value before stepping up.
                       DAC = DAC - 1;
                       do
                        {
                            PauseService.Check(this); // Check for a pause in the testflow

                            DAC = DAC + 1;

                            // Going above 4090 ends the whole calibration with false, and this
                            // band's value is not saved.
                            if (DAC > 4090)
                            {
                                LoggingUtils.logErrorMessage("PerformOffsetLoopPretuneCal()", "Unable to adjust OSL pretune DAC. Value too high!");
                                return false;
                            }

                            // Each fine step closes the loop, writes the new DAC, reopens the loop
                            // and reads again, waiting after each write.
                            mDut.WriteLatch("OFS: OS_LOOP_OPEN_L", 0);
                            mDut.WriteLatch("OFS: OS_LOOP_SELECT_PFD_L", 0);
                            System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                            mDut.WriteLatch("OFS: OSL_PRETUNE_DAC", DAC);
                            System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                            mDut.WriteLatch("OFS: OS_LOOP_OPEN_L", 1);
                            System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                            ABUS_Status = mDut.ReadAbus("OFS: OSL_INT_OUT",1024,20,1);
                            LOCKED_BIT = mDut.ReadLatch("OFS: INT_SOURCE");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed,
                                            "DAC= " + DAC + " Locked bit= " + LOCKED_BIT + " Abus= " + ABUS_Status);
                        } while (LOCKED_BIT != 3 || (ABUS_Status <= -ABUS_LIMIT || ABUS_Status >= ABUS_LIMIT));
                    }
                    else
                    {
                       // An ABUS reading of exactly 0 leads to no fine adjustment.
                       if(ABUS_Status < 0)
                       {
                          // This mirrors the upward search: one step is added back so the current
                          // value is re-tested first, and the DAC then steps down until lock, with
                          // a floor of 75.
                          DAC = DAC + 1;
                          do
                           {
                            PauseService.Check(this); // Check for a pause in the testflow
                               
                               DAC = DAC - 1;

                                // Going below 75 ends the whole calibration with false, and this
                                // band is not saved.
                                if ( DAC < 75 )
                                {
                                    LoggingUtils.logErrorMessage("PerformOffsetLoopPretuneCal()", "Unable to adjust OSL pretune DAC. Value too low!");
                                    return false;
                                }

                                mDut.WriteLatch("OFS: OS_LOOP_OPEN_L", 0);
                                mDut.WriteLatch("OFS: OS_LOOP_SELECT_PFD_L", 0);
                                System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                                mDut.WriteLatch("OFS: OSL_PRETUNE_DAC", DAC);
                                System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                                mDut.WriteLatch("OFS: OS_LOOP_OPEN_L", 1);
                                System.Threading.Thread.Sleep(PRETUNE_LIMIT);
                                ABUS_Status = mDut.ReadAbus("OFS: OSL_INT_OUT",1024,20,1);
                                LOCKED_BIT = mDut.ReadLatch("OFS: INT_SOURCE");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed,
                                                "DAC= " + DAC + " Locked bit= " + LOCKED_BIT + " Abus= " + ABUS_Status);
                            } while (LOCKED_BIT != 3 || (ABUS_Status <= -ABUS_LIMIT || ABUS_Status >= ABUS_LIMIT));
                       }
                    }
                }

                //SAVE DAC
                mOffsetPretuneCalArray[2 * NEC_BAND + 1] = DAC;
                // Each band's DAC is stored in two slots, 2*NEC_BAND+1 and 2*NEC_BAND+2. The +1
                // slot is the one the next band reads as its starting guess.
                mOffsetPretuneCalArray[2 * NEC_BAND + 2] = DAC;

                // Lock bit 3 is required for every band; the first unlocked band stops the run,
                // and later bands are left unprocessed.
                if (LOCKED_BIT == 3)
                    LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed,
                                                            "Offset loop is LOCKED");
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Detailed,
                                                            "DAC= " + DAC + " Locked bit= " + (LOCKED_BIT) + " Abus= " + (ABUS_Status));
                    LoggingUtils.logErrorMessage("PerformOffsetLoopPretuneCal()",
                                                            "Offset loop is UNLOCKED");
                    return false;
                }

            } //end of for loop for NEC bands

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed,
                                                   "Offset loop Pretune DAC values:");

            // Slots 9 to 119 cover the values written by bands 4 through 59.
            for (int index = 9; index < 120; index++)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed,
                                                        "Index: " + index +
                                                        "  DAC value: " + mOffsetPretuneCalArray[index]);

            // True is reached only after every band in the range has locked.
            return true;
        }
#endregion Private Algorithm Methods
    }
}
