using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools
{
    public class SGInstrumentHelpers
    {
        private IPsgAdjustment mDut;
        public SGInstrumentHelpers(IPsgAdjustment dut)
        {
            mDut = dut;
        }

        /// <summary>
        /// Get an array of calibration values from the instrument.
        /// </summary>
        /// <param name="calName">The parameter name of the cal array to retrieve.</param>
        /// <returns></returns>
        public double[] GetCalibrationArray(string calName)
        {
            List<double> calArray;

            calArray = mDut.GetCalArray(calName);

            // This returns a copy of the instrument list as an array.
            return calArray.ToArray();
        }

        /// <summary>
        /// Initialize the measured attenuation calibration value array. 
        /// </summary>
        public void PutCalibrationArray(string calName, double defaultValue)
        {
            ArrayList arr;
            int calArraySize;

            calArraySize = mDut.GetCalArraySize(calName);
            // The array is filled with the default value, but it is never sent to the instrument
            // or returned.
            arr = new ArrayList(calArraySize);
            for (int i = 0; i < calArraySize; i++)
            {
                arr.Add(defaultValue);
            }
        }

        /// <summary>
        /// Put a calibration array into the instrument.
        /// </summary>
        /// <param name="calArray"></param>
        public void PutCalibrationArray(string calName, double[] calArray)
        {
            List<double> list;

            list = new List<double>();
            for (int i = 0; i < calArray.Length; i++)
            {
                list.Add(calArray[i]);
            }

            mDut.WriteCalArray(calName, list);
        }

        /// <summary>
        /// waits until operation complete is true
        /// if it takes more than the maximum number of tries, it throws an exception
        /// </summary>
        /// <remarks></remarks>
        public void PerformOpComplete()
        {
            PerformOpComplete(HelperConstants.opCompleteTimeout);
        }

        /// <summary>
        /// waits until operation complete is true
        /// if it takes more than the maximum number of tries, it throws an exception
        /// </summary>
        /// <remarks></remarks>
        public void PerformOpComplete(int timeout)
        {
            // int.MinValue marks that the timeout was never read. This way the finally block
            // leaves the timeout alone if reading it was what failed.
            int originalTimeout = int.MinValue;
            try
            {
                // cache the current timeout
                originalTimeout = mDut.TimeOut_ms;

                // set the new timeout
                mDut.TimeOut_ms = timeout;

                // loop until operationComplete or an arbitrary number of tries has occurred
                int tryCount = 1;
                bool opComplete = false;
                // Because of the post-increment and the strict less-than, at most
                // opCompleteMaxTries - 1 queries are made.
                while ((opComplete == false && tryCount++ < HelperConstants.opCompleteMaxTries))
                {
                    try
                    {
                        opComplete = mDut.OperationComplete();
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        //we have to consume the exception, but we don't really care about the exception, as this routine
                        //  is meant to try to get past any old issues up its command pipe
                    }
                }

                // check tryCount, if we ran through our max try count, throw
                if (!opComplete)
                {
                    throw new Exception("The maximum number of tries (" + HelperConstants.opCompleteMaxTries + ") was encountered while trying to determine if the operation was complete on the UUT.");
                }
            }
            finally
            {

                // give control back to the user before finishing; reset the timeout period, but only if it was cached
                if (originalTimeout != int.MinValue) mDut.TimeOut_ms = originalTimeout;
            }

        }

        /// <summary>
        /// Get the current value of the specified instrument DAC.
        /// </summary>
        /// <param name="dacName">The name of the DAC being queried.  Must be a valid PsgSequencer DAC name.</param>
        /// <returns>The dac value as an integer.</returns>
        /// <remarks></remarks>
        public int GetDACValue(string dacName)
        {
            return (int)mDut.ReadLatch(dacName);
        }

        /// <summary>
        /// Set a specific DAC value.
        /// </summary>
        /// <param name="dacName">The name of the DAC being set.  Must be a valid PsgSequencer DAC name.</param>
        /// <param name="dacValue">The value the DAC should be set to.</param>
        public void SetDACValue(string dacName, int dacValue)
        {
            // Test for custom device commands.
            if (dacName == "DIAG:BBG1:DACI" || dacName == "DIAG:BBG1:DACQ" || dacName == "DIAG:BBG2:DACI" || dacName == "DIAG:BBG2:DACQ" || dacName == "DIAG:BBG3:DACI" || dacName == "DIAG:BBG3:DACQ")
            {
                throw new Exception("This section of SetDACValue routine has not yet been verified");
            }
            else if (dacName == "DIAG:BBG1:ICAL" || dacName == "DIAG:BBG1:QCAL" || dacName == "DIAG:BBG2:ICAL" || dacName == "DIAG:BBG2:QCAL" || dacName == "DIAG:BBG3:ICAL" || dacName == "DIAG:BBG3:QCAL")
            {
                // These fine cal commands go out as a text device command, "name value", instead
                // of a latch write.
                mDut.WriteDevice(dacName + " " + dacValue);
            }
            else
            {
                // If not a custom diagnostic, do basic latch write.
                mDut.WriteLatch(dacName, dacValue);
            }
        }

        public enum InitIQMuxCondition
        {
            Default, // This default condition only affects the IQ Mux Cal card, so it is correct for most measurements.
            CalDacTo4GHzMod,
            ExtTo4GHzMod,
            BBG1ToCarMod,
            ExtOutOn,
        }

        public enum InitIQMuxMux
        {
            A,
            B,
        }

        /// <summary>
        /// Set the IQ Mux settings to a predefined condition. Will uses both SetDACValue for IQ Mux DACs and SetSwitch for A Switches.
        /// </summary>
        /// <param name="condition">The condition to set the IQ Mux to.</param>
        public void InitIQMux(InitIQMuxCondition condition, InitIQMuxMux mux)
        {
            string boardVersion;
            // 1) Initialize the IQ Mux.
            switch (condition)
            {
                // Default resets every IQ Mux DAC and switch. The other conditions change only a
                // few latches on top of the current state, so Default is normally applied first.
                case InitIQMuxCondition.Default:
                    // The board version decides the coarse offset midscale and whether the filter
                    // latch exists. A null version, when it is unreadable, takes the non-A0100
                    // path.
                    boardVersion = GetBoardVersion("PAR SLOT 2");
                    // DACs
                    SetDACValue("IQM: EXT_IN_I_OFFSET_DAC", 8192);
                    SetDACValue("IQM: EXT_IN_Q_OFFSET_DAC", 8192);
                    SetDACValue("IQM: PATH1_I_FINE_ADJ_DAC", 8192);
                    SetDACValue("IQM: PATH1_Q_FINE_ADJ_DAC", 8192);
                    SetDACValue("IQM: PATH2_I_FINE_ADJ_DAC", 8192);
                    SetDACValue("IQM: PATH2_Q_FINE_ADJ_DAC", 8192);
                    SetDACValue("IQM: EXT_OUT_I_FINE_ADJ_DAC", 8192);
                    SetDACValue("IQM: EXT_OUT_Q_FINE_ADJ_DAC", 8192);
                    SetDACValue("IQM: EXT_OUT_I_OFFSET_DAC", 8192);
                    SetDACValue("IQM: EXT_OUT_Q_OFFSET_DAC", 8192);
                    SetDACValue("IQM: EXT_OUT_I_BAR_OFFSET_DAC", 8192);
                    SetDACValue("IQM: EXT_OUT_Q_BAR_OFFSET_DAC", 8192);
                    SetDACValue("IQM: I_RMS_OFFSET_ADJ_DAC", 8192);
                    SetDACValue("IQM: Q_RMS_OFFSET_ADJ_DAC", 8192);
                    SetDACValue("IQM: CW_BIAS_I_DAC", 8192);
                    SetDACValue("IQM: CW_BIAS_Q_DAC", 8192);
                    SetDACValue("IQM: CAL_I_DAC", 2048);
                    SetDACValue("IQM: CAL_Q_DAC", 2048);
                    // A0100 boards use 2048 as the coarse offset midscale and have no
                    // EXT_OUT_FILTER_ON latch. Other versions use 8192 and do have it.
                    if (boardVersion == "A0100")
                    {
                        SetDACValue("IQM: COARSE_OFFSET_I_DAC", 2048);
                        SetDACValue("IQM: COARSE_OFFSET_Q_DAC", 2048);
                    }
                    else
                    {
                        SetDACValue("IQM: COARSE_OFFSET_I_DAC", 8192);
                        SetDACValue("IQM: COARSE_OFFSET_Q_DAC", 8192);
                    }
                    SetDACValue("IQM: FINE_OFFSET_I_DAC", 2048);
                    SetDACValue("IQM: FINE_OFFSET_Q_DAC", 2048);

                    // Adjustment muxes
                    SetDACValue("IQM: PATH1_SEL", 5);
                    SetDACValue("IQM: PATH2_SEL", 5);
                    SetDACValue("IQM: SUM_SW1", 3);
                    SetDACValue("IQM: SUM_SW2", 3);
                    SetDACValue("IQM: SUM_SW3", 3);
                    SetDACValue("IQM: SUM_SW4", 3);

                    // Muxes
                    SetDACValue("IQM: IQ_POL_SEL", 1);
                    SetDACValue("IQM: EXT_OUT_SEL", 3);

                    // Gains.
                    SetDACValue("IQM: PATH1_I_GAIN", 0);
                    SetDACValue("IQM: PATH1_Q_GAIN", 0);
                    SetDACValue("IQM: PATH2_I_GAIN", 0);
                    SetDACValue("IQM: PATH2_Q_GAIN", 0);
                    SetDACValue("IQM: EXT_OUT_I_GAIN", 0);
                    SetDACValue("IQM: EXT_OUT_Q_GAIN", 0);

                    // Assorted other uses.
                    SetDACValue("IQM: IQ_ATT_SEL", 1);
                    SetDACValue("IQM: CAL_ON", 0);
                    SetDACValue("IQM: OFFSET_CAL_ON_L", 1);
                    SetDACValue("IQM: Z600_SEL", 0);
                    SetDACValue("IQM: DRIFT_CANCEL_INTG_SEL", 3);
                    SetDACValue("IQM: DRIFT_CANCEL_SEL", 0);
                    SetDACValue("IQM: CAL_I_POL_SEL", 0);
                    SetDACValue("IQM: CAL_Q_POL_SEL", 0);
                    SetDACValue("IQM: ABUS_GAIN_SEL", 1);
                    SetDACValue("IQM: FADER_ON", 0);
                    if (boardVersion != "A0100") SetDACValue("IQM: EXT_OUT_FILTER_ON", 0);
                    break;
                case InitIQMuxCondition.CalDacTo4GHzMod:
                    SetDACValue("IQM: OFFSET_CAL_ON_L", 0);
                    break;
                case InitIQMuxCondition.ExtTo4GHzMod:
                    SetDACValue("IQM: PATH1_SEL", 2);
                    SetDACValue("IQM: PATH1_I_GAIN", 63);
                    SetDACValue("IQM: PATH1_Q_GAIN", 63);
                    SetDACValue("IQM: SUM_SW1", 0);
                    SetDACValue("IQM: SUM_SW2", 0);
                    SetDACValue("IQM: SUM_SW3", 0);
                    SetDACValue("IQM: SUM_SW4", 0);
                    SetDACValue("IQM: IQ_POL_SEL", 0);
                    break;
                case InitIQMuxCondition.BBG1ToCarMod:
                    SetDACValue("IQM: PATH1_SEL", 0);
                    SetDACValue("IQM: PATH1_I_GAIN", 63);
                    SetDACValue("IQM: PATH1_Q_GAIN", 63);
                    SetDACValue("IQM: SUM_SW1", 0);
                    SetDACValue("IQM: SUM_SW2", 0);
                    SetDACValue("IQM: SUM_SW3", 0);
                    SetDACValue("IQM: SUM_SW4", 0);
                    SetDACValue("IQM: IQ_POL_SEL", 0);
                    break;
                case InitIQMuxCondition.ExtOutOn:
                    SetDACValue("IQM: EXT_OUT_I_GAIN", 63);
                    SetDACValue("IQM: EXT_OUT_Q_GAIN", 63);
                    SetDACValue("IQM: EXT_OUT_SEL", 0);
                    break;
            }
        }

        /// <summary>
        /// Get the board version from a passed board name.
        /// </summary>
        /// <param name="boardName">the name of the board to get the version of.</param>
        /// <returns>The version as a string. Will be null if the version is not readable.</returns>
        public string GetBoardVersion(string boardName)
        {
            string cardInformation;
            string[] arrayInformation;

            mDut.WriteDevice(string.Format("SERV:PROD:CARD:DATA? \"{0}\"", boardName));
            cardInformation = mDut.ReadDevice();

            arrayInformation = cardInformation.Split(',');
            // The version is field 3 of the comma-separated card data. A missing or empty field
            // clears the instrument error queue, so the failed query leaves no stale error behind.
            if (arrayInformation.Length > 3 && arrayInformation[3] != "")
            {
                return arrayInformation[3];
            }
            else
            {
                mDut.ClearErrorQueue();
                return null;
            }
        }

        public string GetBoardPartNumber(string boardName)
        {
            string cardInformation;
            string[] arrayInformation;

            mDut.WriteDevice(string.Format("SERV:PROD:CARD:DATA? \"{0}\"", boardName));
            cardInformation = mDut.ReadDevice();

            arrayInformation = cardInformation.Split(',');
            // The part number is field 1. Only three fields are required here, whereas the version
            // needs four.
            if (arrayInformation.Length >= 3 && arrayInformation[1] != "")
            {
                return arrayInformation[1];
            }
            else
            {
                mDut.ClearErrorQueue();
                return null;
            }
        }

        /// <summary>
        /// Set the specified precalibration point based on scale factor and circle point position.
        /// </summary>
        /// <param name="position">The circle point position to set the calibration to.</param>
        /// <param name="mode">What precalibration dacs should be set.</param>
        /// <param name="waitTime">The amount of time to wait after setting the cal dacs before measuring.  This time is used to wait for analog bandwidth to settle.</param>
        /// <param name="scaleFactor">A multiplier to apply to the default precalibration dac values.</param>
        /// <remarks></remarks>
        public void SetCirclePoint(CirclePointPosition position, CirclePointMode mode, TimeSpan waitTime, double scaleFactor)
        {
            //block scaleFactor out of bounds
            double localScaleFactor = scaleFactor;
            // The scale factor is clamped to ±2 so the circle radius stays within a known multiple
            // of the default amplitude. The range check further down still throws if the rounded
            // DAC value exceeds the mode's limits.
            if (localScaleFactor > 2.0) localScaleFactor = 2;
            if (localScaleFactor < -2.0) localScaleFactor = -2;

            int maxCalDac = 0;
            string calDac1Name = null, calDac2Name = null, calDac1PolName = null, calDac2PolName = null;

            int calDac1Val = 0;
            int calDac2Val = 0;
            int calDac1PolVal = 0;
            int calDac2PolVal = 0;
            int maxDac = 0;
            int minDac = 0;
            double circleCenter = 0;
            double circleRadius = 0;

            // initialize relevant cal dac values based on mode and condition
            switch (mode)
            {
                case CirclePointMode.IQMux:
                case CirclePointMode.IQMuxI: // Same as IQ Mux, but only change the I path.
                    // initialize cal dac control varibles
                    if (mode == CirclePointMode.IQMux) maxCalDac = 2047;
                    else maxCalDac = 4095;
                    circleCenter = 0;
                    circleRadius = (maxCalDac * localScaleFactor);
                    minDac = -4095;
                    maxDac = 4095;
                    calDac1Name = "IQM: CAL_I_DAC";
                    calDac1PolName = "IQM: CAL_I_POL_SEL";
                    calDac2Name = "IQM: CAL_I_DAC";
                    calDac2PolName = "IQM: CAL_Q_POL_SEL";
                    break;

                case CirclePointMode.BBG1:
                case CirclePointMode.BBG2:
                case CirclePointMode.BBG3:
                    // For the BBG modes a scale of 1 puts a radius of 23200 inside the ±32767 DAC
                    // range. At a scale of 2 the radius is 46400, and positions 1, 3, 5 and 7 then
                    // fail the range check.
                    maxCalDac = 23200;
                    circleCenter = 0;
                    circleRadius = maxCalDac * localScaleFactor;
                    minDac = -32767;
                    maxDac = 32767;
                    // These DIAG:BBGn:DACI/DACQ names are exactly the ones SetDACValue rejects
                    // with an exception, so the non-F BBG modes cannot complete a circle point.
                    calDac1Name = "DIAG:" + mode.ToString() + ":DACI";
                    calDac2Name = "DIAG:" + mode.ToString() + ":DACQ";
                    break;

                case CirclePointMode.BBG1F:
                case CirclePointMode.BBG2F:
                case CirclePointMode.BBG3F:
                    maxCalDac = 23200;
                    circleCenter = 0;
                    circleRadius = maxCalDac * localScaleFactor;
                    minDac = -32767;
                    maxDac = 32767;
                    // The first four characters of the mode name, such as "BBG1" from "BBG1F",
                    // select the fine ICAL/QCAL diagnostic commands. SetDACValue sends these as
                    // device writes rather than latch writes.
                    calDac1Name = "DIAG:" + mode.ToString().Substring(0, 4) + ":ICAL";
                    calDac2Name = "DIAG:" + mode.ToString().Substring(0, 4) + ":QCAL";
                    break;
            }

            // calculate the cal dacs based on condition
            switch (position)
            {
                case CirclePointPosition._1:
                    calDac1Val = (int)Math.Round(circleCenter + circleRadius, 0);
                    calDac2Val = (int)circleCenter;
                    break;
                case CirclePointPosition._2:
                    calDac1Val = (int)Math.Round(circleCenter + circleRadius * Math.Sqrt(2.0) / 2, 0);
                    calDac2Val = calDac1Val;
                    break;
                case CirclePointPosition._3:
                    calDac1Val = (int)circleCenter;
                    calDac2Val = (int)Math.Round(circleCenter + circleRadius, 0);
                    break;
                case CirclePointPosition._4:
                    calDac1Val = (int)Math.Round(circleCenter - circleRadius * Math.Sqrt(2.0) / 2, 0);
                    calDac2Val = (int)Math.Round(circleCenter + circleRadius * Math.Sqrt(2.0) / 2, 0);
                    break;
                case CirclePointPosition._5:
                    calDac1Val = (int)Math.Round(circleCenter - circleRadius, 0);
                    calDac2Val = (int)circleCenter;
                    break;
                case CirclePointPosition._6:
                    calDac1Val = (int)Math.Round(circleCenter - circleRadius * Math.Sqrt(2.0) / 2, 0);
                    calDac2Val = calDac1Val;
                    break;
                case CirclePointPosition._7:
                    calDac1Val = (int)circleCenter;
                    calDac2Val = (int)Math.Round(circleCenter - circleRadius, 0);
                    break;
                case CirclePointPosition._8:
                    calDac1Val = (int)Math.Round(circleCenter + circleRadius * Math.Sqrt(2.0) / 2, 0);
                    calDac2Val = (int)Math.Round(circleCenter - circleRadius * Math.Sqrt(2.0) / 2, 0);
                    break;
                case CirclePointPosition._9:
                    calDac1Val = (int)circleCenter;
                    calDac2Val = calDac1Val;
                    break;
                case CirclePointPosition._10:
                    calDac1Val = (int)Math.Round(circleCenter + circleRadius * 0.33, 0);
                    calDac2Val = (int)circleCenter;
                    break;
            }

            // check values
            if (calDac1Val < minDac || calDac1Val > maxDac || calDac2Val < minDac || calDac2Val > maxDac)
                throw new Exception("The Circle Point routine has calculated a dac value to use that is out of range.");

            // set relevant cal dac values based on mode and condition
            switch (mode)
            {
                case CirclePointMode.IQMux:
                case CirclePointMode.IQMuxI:
                    // determine polarity dac settings
                    if (calDac1Val == 0)
                    {
                        // no correction = zero value in DAC; polarity dac set to zero
                        calDac1PolVal = 0;
                        calDac1Val = Math.Abs(calDac2Val);
                    }
                    else if (calDac1Val < 0)
                    {
                        // negative correction = negative value in DAC; polarity dac set to one
                        calDac1PolVal = 1;
                        // The DAC takes only magnitudes, so the sign moves into the polarity
                        // latch: 1 for negative, 2 for positive, 0 for off.
                        calDac1Val = -calDac1Val;
                    }
                    else
                    {
                        // positive correction = positive value in DAC; polarity dac set to two
                        calDac1PolVal = 2;
                    }

                    if (calDac2Val == 0)
                    {
                        // no correction = zero value in DAC; polarity dac set to zero
                        calDac2PolVal = 0;
                    }
                    else if (calDac2Val < 0)
                    {
                        // negative correction = negative value in DAC; polarity dac set to one
                        calDac2PolVal = 1;
                    }
                    else
                    {
                        // positive correction = positive value in DAC; polarity dac set to two
                        calDac2PolVal = 2;
                    }

                    // set dacs
                    SetDACValue(calDac1Name, calDac1Val);
                    SetDACValue(calDac1PolName, calDac1PolVal);
                    SetDACValue(calDac2PolName, calDac2PolVal);
                    break;

                default:
                    SetDACValue(calDac1Name, calDac1Val);
                    SetDACValue(calDac2Name, calDac2Val);
                    break;
            }

            // wait
            Thread.Sleep(waitTime);
        }

        public enum CirclePointMode
        {
            IQMux,
            IQMuxI,
            BBG1,
            BBG2,
            BBG3,
            BBG1F,
            BBG2F,
            BBG3F
        }

        public enum CirclePointPosition
        {
            _1, _2, _3, _4, _5, _6, _7, _8, _9, _10
        }

        /// <summary>
        /// Sets the adjustable gain portion of the IQ Mux.  This method sets the digital gains and the analog iqgainmagnitude DAC such that
        /// the total I and Q gains are both a very close as possible to the target gain and ratio requested.
        /// </summary>
        /// <param name="path">Target path to set the gains on.</param>
        /// <param name="iqGainRatio">The target I/Q ratio including any CW biasing and initial accuracy of the attenuation calibration of the I and
        /// Q attenuators.  Example: if your prefactor/cw bias/etc. are all set to get a nominal I/Q gain ratio of 1.5, but the attenuator calibration
        /// imply that the actual ratio is 1.53, you would pass a 1.5, and the output would be as close as possible to setting a 1.53.</param>
        /// <param name="iqGainMagnitude">The target picked out from the path output between -1 and 1, 1 being the highest possible gain and -1 
        /// being equal and opposite. This picked output is not final I/Q gain because of a final 13 bit fine DAC portion that if the digital portion found
        /// in this routine is much less than full scale, adding more bits of precision and also amplifing the found Magntitude to be closer to how much
        /// it would normally have been in trying to hit the requested request. If the target ratio is greater than one, this number is the target ratio
        /// out of the positive I side, and if the ratio target is less than one, this number is the target ratio out of the positive Q side.</param>
        /// <param name="iVirtualDac">The final, overall I side gain value as applicable to the DAC LSB FS = 8191</param>
        /// <param name="qVirtualDac">The final, overall Q side gain value as applicable to the DAC LSB FS = 8191</param>
        /// <param name="iAttenCal">The three entry calibration array required for every I side attenuator.</param>
        /// <param name="qAttenCal">The three entry calibration array required for every Q side attenuator.</param>
        public void SetIQGain(IQPath path, double iqGainRatio, double iqGainMagnitude, ref int iVirtualDac, ref int qVirtualDac, double[] iAttenCal, double[] qAttenCal)
        {
            int iLatchVal = 0, iDacVal = 0, qLatchVal = 0, qDacVal = 0;
            string pathName;

            IQMGain(iqGainRatio, iqGainMagnitude, out iLatchVal, out iDacVal, out qLatchVal, out qDacVal, iAttenCal, qAttenCal);

            // Calculate the "virtual" dac that can be used for multiplying against a standard bias setting
            // Virtual DAC is equal to what the dac number should be if the dacs were lined up assuming
            // no attenuator calibration.
            iVirtualDac = 8192 * iLatchVal + iDacVal - 8192;
            qVirtualDac = 8192 * qLatchVal + qDacVal - 8192;

            pathName = GetPathName(path);

            // The path name picks the latch family: PATH1, PATH2, or EXT_OUT for any other value.
            // Coarse gains are written before the fine DACs.
            SetDACValue("IQM: " + pathName + "_I_GAIN", iLatchVal);
            SetDACValue("IQM: " + pathName + "_Q_GAIN", qLatchVal);
            SetDACValue("IQM: " + pathName + "_I_FINE_ADJ_DAC", iDacVal);
            SetDACValue("IQM: " + pathName + "_Q_FINE_ADJ_DAC", qDacVal);
        }

        private string GetPathName(IQPath path)
        {
            if (path == IQPath.Path1)
                return "PATH1";
            else if (path == IQPath.Path2)
                return "PATH2";
            else
                return "EXT_OUT";
        }


        public enum IQPath
        {
            Path1,
            Path2,
            ExtOut
        }

        /// <summary>
        /// This method accepts I-Latch, Q-Latch, I-Dac, and Q-Dac values (Dacs on UUT, Latches read from UUT)
        /// And calculates an iqGainRatio and an IQGainMagnitude out of them. The magnitude is also corrected
        /// using a root Sum Squares of the matagnitude of the I-vector and Q-vector, such that the largest IQ vector = 1.0 gain,
        /// and all other I-Q combinations have a gain magnitude based off of this Root Sum Squares.
        /// </summary>
        /// <param name="iqGainRatio">Output: I/Q gain ratio out of found fine dac settings, and found latch settings (latches also have to all be turned on)</param>
        /// <param name="iqGainMagnitude">Output: A 0 to 1 gain value that represents the output of the I and Q dacs, but it corrected such that unity is the highest gain,
        /// and the overall combination of IQ vectors is represented as a root sum square of each individual vectors magnitude.</param>
        /// <param name="iLatchVal">Input: Integer value read from the UUT (all I latch bits turned on) that is the I-path coarse gain DAC</param>
        /// <param name="iDacVal">Input: Integer value of the fine IQM (fine adj) I path DAC</param>
        /// <param name="qLatchVal">Input: Integer value read from the UUT (all Q latch bits turned on) that is the Q-path coarse gain DAC</param>
        /// <param name="qDacVal">Input: Integer value of the fine IQM (fine adj) Q path DAC</param>
        /// <param name="iAttenCal">Input: Attenuation Calibration array for the I-path, same cal array used in the IQMGain method</param>
        /// <param name="qAttenCal">Input: Attenuation Calibration array for the Q-path, same cal array used in the IQMGain method</param>
        /// <param name="iqAttenCal">Input: Attenuation Calibration array for the combined IQMux attenuators together, same cal array used in the IQMGain method.
        /// This input can be null, in which it is ignored, but this cal is recommended, as it will correct the final answer by the same amount the gain attenuators are off of
        /// ideal gain when all attenuators are on, thus very good gain_magnitude will be found. Ignoring it, will make the IQMGain value slightly off by whatever
        /// the attenuation missmatch is from ideal</param>
        public void CalculateIQMGain(out double iqGainRatio, out double iqGainMagnitude, int iLatchVal, int iDacVal, int qLatchVal, int qDacVal, double[] iAttenCal, double[] qAttenCal, double[] iqAttenCal)
        {
            // 524287 is the 19-bit full scale: 6 coarse latch bits above 13 fine bits, where 8191
            // is the fine full scale. The cal array starts with offset and slope, so the per-bit
            // entries begin at index 2 (totalNumData).
            int numDacBits = 6, fineDacBits = 13, maxDacVal = 524287, maxFineDacVal = 8191, totalNumData = 2;
            int k, latchVal;
            int offsetIndex = 0, slopeIndex = 1;
            double regrSlope = 1;
            int iDacLatchVal = 0, qDacLatchVal = 0;
            double iTotalOffset = 0, qTotalOffset = 0;
            int iDacComponent, qDacComponent;

            iqGainRatio = 0;
            iqGainMagnitude = 0;

            if (iqAttenCal != null)
            {
                int iqAttenIndex;

                // The current attenuator selection read back from the instrument is used as the
                // index into the combined cal array. A latch value beyond the array length would
                // throw.
                iqAttenIndex = GetDACValue("IQM: IQ_ATT_SEL");
                regrSlope = iqAttenCal[iqAttenIndex];
            }

            // This rebuilds the 19-bit value from the coarse latch. Each set bit k contributes
            // 2^(k+13) and its per-bit correction from entry k+2, which mirrors the split in
            // IQMGain.
            for (k = numDacBits - 1; k >= 0; k += -1)
            {
                latchVal = (int)(Math.Pow(2, k));
                if (iLatchVal >= latchVal)
                {
                    iDacLatchVal = iDacLatchVal + (int)Math.Pow(2, k + fineDacBits);
                    iTotalOffset = iTotalOffset + iAttenCal[k + totalNumData];
                    // The latch value is a local copy, so reducing it here leaves the caller's
                    // argument unchanged.
                    iLatchVal = iLatchVal - latchVal;
                }
                if (qLatchVal >= latchVal)
                {
                    qDacLatchVal = qDacLatchVal + (int)Math.Pow(2, k + fineDacBits);
                    qTotalOffset = qTotalOffset + qAttenCal[k + totalNumData];
                    qLatchVal = qLatchVal - latchVal;
                }
            }

            // This reverses the IQMGain fine DAC formula. The offset and per-bit corrections are
            // removed, then the value is rescaled by 8191/slope back to 13-bit fine counts. The
            // cast truncates toward zero, so the result can fall up to one count low.
            iDacComponent = (int)((iDacVal - iTotalOffset - iAttenCal[offsetIndex]) * (maxFineDacVal / iAttenCal[slopeIndex]));
            qDacComponent = (int)((qDacVal - qTotalOffset - qAttenCal[offsetIndex]) * (maxFineDacVal / qAttenCal[slopeIndex]));

            iDacLatchVal = iDacLatchVal + iDacComponent;
            qDacLatchVal = qDacLatchVal + qDacComponent;

            // The larger side is normalised to the 524287 full scale, then multiplied by the
            // combined attenuator cal entry when one was supplied. Example: 262144 / 524287 ≈ 0.5.
            iqGainMagnitude = (double)Math.Max(iDacLatchVal, qDacLatchVal) / maxDacVal * regrSlope;
            // If the Q total comes out as zero, this double division gives infinity or NaN and
            // throws no exception.
            iqGainRatio = (double)iDacLatchVal / qDacLatchVal;
        }

        /// <summary>
        /// Calculate the actual I/Q gain ratio between the I and Q paths/DACs.
        /// </summary>
        /// <param name="iqGainRatio">The I/Q gain ratio between the I and Q paths.</param>
        /// <param name="iqGainMagnitude">The largest I or Q gain setting possible for the set ratio.</param>
        /// <param name="iLatchVal">The digital pot coarse path I.</param>
        /// <param name="iDacVal">The 13-bit fine path I DAC.</param>
        /// <param name="qLatchVal">The digital pot coarse path Q.</param>
        /// <param name="qDacVal">The 13-bit fine path Q DAC.</param>
        /// <param name="iAttenCal">An array containing the linear regression coefficients for the path I attenuations.</param>
        /// <param name="qAttenCal">An array containing the linear regression coefficients for the path Q attenuations.</param>
        public void CalculateIQMGain(out double iqGainRatio, out double iqGainMagnitude, int iLatchVal, int iDacVal, int qLatchVal, int qDacVal, double[] iAttenCal, double[] qAttenCal)
        {
            double[] iqAttenCal = null;
            CalculateIQMGain(out iqGainRatio, out iqGainMagnitude, iLatchVal, iDacVal, qLatchVal, qDacVal, iAttenCal, qAttenCal, iqAttenCal);
        }

        /// <summary>
        /// Uses the Circle Point method to measure the difference in generated RF between the I and Q points.
        /// </summary>
        /// <param name="mode">The calibration dac to use as the source for the PreCal points.</param>
        /// <param name="averages">The number of ABUS samples to acquire.</param>
        /// <param name="period">The period between ABUS samples.</param>
        /// <param name="waitTime">The wait time after setting the relevant PreCal circle points.</param>
        /// <param name="scaleFactor">The amplitude scale factor to apply to the PreCal circle points.</param>
        /// <param name="abusRailed">Flag to show if abus railed during measuring</param>
        public double MeasureGainDelta(CirclePointMode mode, int averages, int period, TimeSpan waitTime, double scaleFactor, out bool abusRailed)
        {
            // This fixed ±12 V railing limit is separate from HelperConstants.AbusMax, which the
            // other measurements use. A reading that rails sets the flag but still returns a
            // value.
            double abusLimit = 12.0;
            abusRailed = false;

            //measure the +I and -I points
            SetCirclePoint(CirclePointPosition._1, mode, waitTime, scaleFactor);
            double plusI = GetABUSAvg(averages, period);
            SetCirclePoint(CirclePointPosition._5, mode, waitTime, scaleFactor);
            double minusI = GetABUSAvg(averages, period);

            //measure the +Q and -Q points
            SetCirclePoint(CirclePointPosition._3, mode, waitTime, scaleFactor);
            double plusQ = GetABUSAvg(averages, period);
            SetCirclePoint(CirclePointPosition._7, mode, waitTime, scaleFactor);
            double minusQ = GetABUSAvg(averages, period);

            //check for ABUS railing
            if (Math.Abs(plusI) > abusLimit || Math.Abs(plusQ) > abusLimit || Math.Abs(minusI) > abusLimit || Math.Abs(minusQ) > abusLimit) abusRailed = true;

            return plusQ + minusQ - (plusI + minusI);
        }

        /// <summary>
        /// Use the IQ Mux to perform a VNA-free measurement of I/Q Delta.  Calibration and setup is done at the caller level.  This method assumes we are set up the
        /// the receiver of interest and the ABUS already.
        /// </summary>
        /// <param name="Path">The path we which to measure the I/Q delta on: I or Q.  If I is selected, -1.0 and +1.0 PreCal points will be set; if Q selected,
        /// 0.0 and 2.0 PreCal points will be set.</param>
        /// <param name="CalSource">The IQ Mux calibration dac to use as the source for the PreCal points.  See "set_circlepoint" for more details.</param>
        /// <param name="Averages">The number of ABUS samples to acquire.</param>
        /// <param name="Period">The period between ABUS samples.</param>
        /// <param name="WaitTime_ms">The wait time after setting the relevant PreCal circle points.</param>
        /// <param name="Scale">The amplitude scale factor to apply to the PreCal circle points.  For extremely large I/Q adjustments, decreasing this number may be
        /// a way to prevent ABUS from railing, though the trade-off is that the measurements are less accurate.</param>
        /// <returns>Returns a value that represents I/Q Delta in volts.</returns>
        public double MeasureIQDelta(MeasureDeltaPath Path, CirclePointMode CalSource, int Averages, double Period, int WaitTime_ms, double Scale, out bool AbusRailed)
        {
            //default return value
            AbusRailed = false;

            //variable declarations
            CirclePointPosition ThisPanelPoint, OtherPanelPoint;
            double Value1, Value2;
            string logMessage;

            //set the positions of the precalibration points relative to the measurement path
            switch (Path)
            {
                case MeasureDeltaPath.IDelta:
                    ThisPanelPoint = CirclePointPosition._1;
                    OtherPanelPoint = CirclePointPosition._5;
                    break;
                // Any path value other than IDelta is treated as Q.
                case MeasureDeltaPath.QDelta:
                default:
                    ThisPanelPoint = CirclePointPosition._3;
                    OtherPanelPoint = CirclePointPosition._7;
                    break;
            }

            //measure first point
            SetCirclePoint(ThisPanelPoint, CalSource, new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            Value1 = GetABUSAvg(Averages, Period);

            //measure second point
            SetCirclePoint(OtherPanelPoint, CalSource, new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            Value2 = GetABUSAvg(Averages, Period);

            //check for ABUS railing
            if (Math.Abs(Value1) > HelperConstants.AbusMax || Math.Abs(Value2) > HelperConstants.AbusMax)
            {
                AbusRailed = true;

                if (Math.Abs(Value1) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V",
                    HelperConstants.AbusMax, Value1);
                    LoggingUtils.logErrorMessage("MeasureIQDelta", logMessage);
                }
                if (Math.Abs(Value2) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V",
                    HelperConstants.AbusMax, Value2);
                    LoggingUtils.logErrorMessage("MeasureIQDelta", logMessage);
                }

            }

            //return value subtracts the 2nd measurement from the 1st
            return Value1 - Value2;

        }

        /// <summary>
        /// Use the IQ Mux to perform a VNA-free measurement of I/Q Delta.  Calibration and setup is done at the caller level.  This method assumes we are set up the
        /// the receiver of interest and the ABUS already.
        /// </summary>
        /// <param name="Path">The path we which to measure the I/Q delta on: I or Q.  If I is selected, -1.0 and +1.0 PreCal points will be set; if Q selected,
        /// 0.0 and 2.0 PreCal points will be set.</param>
        /// <param name="CalSource">The IQ Mux calibration dac to use as the source for the PreCal points.  See "set_circlepoint" for more details.</param>
        /// <param name="Averages">The number of ABUS samples to acquire.</param>
        /// <param name="Period">The period between ABUS samples.</param>
        /// <param name="WaitTime_ms">The wait time after setting the relevant PreCal circle points.</param>
        /// <param name="Scale">The amplitude scale factor to apply to the PreCal circle points.  For extremely large I/Q adjustments, decreasing this number may be
        /// a way to prevent ABUS from railing, though the trade-off is that the measurements are less accurate.</param>
        /// <returns>Returns a value that represents I/Q Delta in volts.</returns>
        public double MeasureIQDelta(MeasureDeltaPath Path, CirclePointMode CalSource, int Averages, double Period, int WaitTime_ms, double Scale)
        {
            bool UnusedRailFlag = false;

            return MeasureIQDelta(Path, CalSource, Averages, Period, WaitTime_ms, Scale, out UnusedRailFlag);
        }

        /// <summary>
        /// Use the IQ Mux to perform a VNA-free measurement of I/Q Delta.  Calibration and setup is done at the caller level.  This method assumes we are set up the
        /// the receiver of interest and the ABUS already.  A scale of 1 will automatically be applied.
        /// </summary>
        /// <param name="Path">The path we which to measure the I/Q delta on: I or Q.  If I is selected, -1.0 and +1.0 PreCal points will be set; if Q selected,
        /// 0.0 and 2.0 PreCal points will be set.</param>
        /// <param name="CalSource">The IQ Mux calibration dac to use as the source for the PreCal points.  See "set_circlepoint" for more details.</param>
        /// <param name="Averages">The number of ABUS samples to acquire.</param>
        /// <param name="Period">The period between ABUS samples.</param>
        /// <param name="WaitTime_ms">The wait time after setting the relevant PreCal circle points.</param>
        /// <returns>Returns a value that represents I/Q Delta in volts.</returns>
        public double MeasureIQDelta(MeasureDeltaPath Path, CirclePointMode CalSource, int Averages, double Period, int WaitTime_ms)
        {
            double UnusedScale = 1;

            return MeasureIQDelta(Path, CalSource, Averages, Period, WaitTime_ms, UnusedScale);
        }

        /// <summary>
        /// Use the IQ Mux to perform a VNA-free measurement of I/Q Delta.  Calibration and setup is done at the caller level.  This method assumes we are set up the
        /// the receiver of interest and the ABUS already.  A wait time of 40ms and scale of 1 will automatically be applied.
        /// </summary>
        /// <param name="Path">The path we which to measure the I/Q delta on: I or Q.  If I is selected, -1.0 and +1.0 PreCal points will be set; if Q selected,
        /// 0.0 and 2.0 PreCal points will be set.</param>
        /// <param name="CalSource">The IQ Mux calibration dac to use as the source for the PreCal points.  See "set_circlepoint" for more details.</param>
        /// <param name="Averages">The number of ABUS samples to acquire.</param>
        /// <param name="Period">The period between ABUS samples.</param>
        /// <returns>Returns a value that represents I/Q Delta in volts.</returns>
        public double MeasureIQDelta(MeasureDeltaPath Path, CirclePointMode CalSource, int Averages, double Period)
        {
            int UnusedWaitTime = 40;

            return MeasureIQDelta(Path, CalSource, Averages, Period, UnusedWaitTime);
        }

        /// <summary>
        /// Use the IQ Mux to perform a VNA-free measurement of I/Q Delta.  Calibration and setup is done at the caller level.  This method assumes we are set up the
        /// the receiver of interest and the ABUS already.  A wait time of 40ms, 20uS ABUS sampling period and scale of 1 will automatically be applied.
        /// </summary>
        /// <param name="Path">The path we which to measure the I/Q delta on: I or Q.  If I is selected, -1.0 and +1.0 PreCal points will be set; if Q selected,
        /// 0.0 and 2.0 PreCal points will be set.</param>
        /// <param name="CalSource">The IQ Mux calibration dac to use as the source for the PreCal points.  See "set_circlepoint" for more details.</param>
        /// <param name="Averages">The number of ABUS samples to acquire.</param>
        /// <returns>Returns a value that represents I/Q Delta in volts.</returns>
        public double MeasureIQDelta(MeasureDeltaPath Path, CirclePointMode CalSource, int Averages)
        {
            double UnusedPeriod = 20.0;

            return MeasureIQDelta(Path, CalSource, Averages, UnusedPeriod);
        }

        /// <summary>
        /// Use the IQ Mux to perform a VNA-free measurement of I/Q Delta.  Calibration and setup is done at the caller level.  This method assumes we are set up the
        /// the receiver of interest and the ABUS already.  A wait time of 40ms, 20uS ABUS sampling period and scale of 1 will automatically be applied.  128 averages
        /// on the ABUS will be taken.
        /// </summary>
        /// <param name="Path">The path we which to measure the I/Q delta on: I or Q.  If I is selected, -1.0 and +1.0 PreCal points will be set; if Q selected,
        /// 0.0 and 2.0 PreCal points will be set.</param>
        /// <param name="CalSource">The IQ Mux calibration dac to use as the source for the PreCal points.  See "set_circlepoint" for more details.</param>
        /// <returns>Returns a value that represents I/Q Delta in volts.</returns>
        public double MeasureIQDelta(MeasureDeltaPath Path, CirclePointMode CalSource)
        {
            int UnusedAverages = 128;

            return MeasureIQDelta(Path, CalSource, UnusedAverages);
        }

        public enum MeasureDeltaPath
        {
            IDelta, QDelta
        }

        /// <summary>
        /// Uses the Circle Point method to measure the difference in generated RF by changing from I to Q.
        /// </summary>
        /// <param name="CalSource">The IQMux calibration dac to use as the source for the PreCal points.</param>
        /// <param name="Averages">The number of ABUS samples to acquire.</param>
        /// <param name="Period">The period between ABUS samples.</param>
        /// <param name="WaitTime_ms">The wait time after setting the relevant PreCal circle points.</param>
        /// <param name="Scale">The amplitude scale factor to apply to the PreCal circle points.</param>
        /// <param name="abusRailed">Flag to show if abus railed during adjusting</param>
        /// <remarks></remarks>
        public double MeasureQuadDelta(CirclePointMode CalSource, int Averages, double Period, int WaitTime_ms, double Scale, out bool abusRailed)
        {
            abusRailed = false;
            //variable declarations
            CirclePointPosition plus45, minus45, minusI, plusI;
            double Value1, Value2, Value3, Value4;

            //set the positions of the precalibration points that measure quad delta.
            plus45 = CirclePointPosition._2;
            minus45 = CirclePointPosition._4;
            minusI = CirclePointPosition._6;
            plusI = CirclePointPosition._8;

            //measure first point
            SetCirclePoint(plus45, CalSource, new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            Value1 = GetABUSAvg(Averages, Period);

            //measure second point
            SetCirclePoint(minus45, CalSource, new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            Value2 = GetABUSAvg(Averages, Period);

            //measure third point
            SetCirclePoint(minusI, CalSource, new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            Value3 = GetABUSAvg(Averages, Period);

            //measure fourth point
            SetCirclePoint(plusI, CalSource, new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            Value4 = GetABUSAvg(Averages, Period);

            //check for ABUS railing
            if (Math.Abs(Value1) > HelperConstants.AbusMax || Math.Abs(Value2) > HelperConstants.AbusMax || Math.Abs(Value3) > HelperConstants.AbusMax || Math.Abs(Value4) > HelperConstants.AbusMax)
            {
                abusRailed = true;

                String logMessage;
                if (Math.Abs(Value1) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V",
                    HelperConstants.AbusMax, Value1);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }
                if (Math.Abs(Value2) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V",
                    HelperConstants.AbusMax, Value2);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }
                if (Math.Abs(Value3) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V",
                    HelperConstants.AbusMax, Value3);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }
                if (Math.Abs(Value4) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V",
                    HelperConstants.AbusMax, Value4);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }
            }


            //return value
            double NumeratorValue = Value2 + Value4;
            double DenominatorValue = Value1 + Value3;
            // The sum of positions 2 and 6, minus the sum of positions 4 and 8, gives the
            // quadrature difference. The points lie on the two diagonals, and each sum pairs
            // opposite points to cancel common offsets.
            return DenominatorValue - NumeratorValue;

        }

        /// <summary>
        /// Modifies the input gain ratio and gain parameters to different DAC settings that will produce the same results with better resolution.
        /// </summary>
        /// <param name="iqGainRatio">The I/Q gain ratio between the I and Q paths.  Change this one if the attenutor caloration has changed.</param>
        /// <param name="iqGainMagnitude">The largest I or Q gain setting possible for the set ratio.  coarseGainRatio = (double)(iLatchVal * iDacVal) / (qLatchVal * qDacVal)
        /// where iLatchVal and qLatchVal are gain settings from the attenuator chain and iDacVal and qDacVal are the normalized true gain out of the I and Q paths.</param>
        /// <param name="iLatchVal">Input and output.  The digital pot coarse setting for path I.</param>
        /// <param name="iDacVal">Input and output.  The 13-bit fine path I setting.</param>
        /// <param name="qLatchVal">Input and output.  The digital poet coarse setting for path Q.</param>
        /// <param name="qDacVal">Input and output.  The 13-bit fine path I setting,</param>
        /// <param name="iAttenCal">An array contining the linear regression coefficients for the path I attenuations.</param>
        /// <param name="qAttenCal">An array containing the linear regression coefficients for the path Q attenuations.</param>
        /// <remarks>This routine uses an optimization that produces the most accurate results when the magnitude is large, commonly used when optimizing for maximum gain.
        /// To optimize when the magnitude is smaller, different techniques must be used
        /// </remarks>
        public void IQMGain(double iqGainRatio, double iqGainMagnitude, out int iLatchVal, out int iDacVal, out int qLatchVal, out int qDacVal, double[] iAttenCal, double[] qAttenCal)
        {
            int numDacBits = 6, fineDacBits = 13, maxDacVal = 524287, maxFineDacVal = 8191;
            int k;
            int maxAdjustableValue;

            int iSetValue;
            int iSettingValue = 0, qSettingValue = 0;
            int x;

            iLatchVal = 0;
            iDacVal = 0;
            qLatchVal = 0;
            qDacVal = 0;

            // The cal array layout is [offset, slope, bit0..bit5], so at least 8 entries are
            // needed. Shorter arrays would otherwise fail with an index error partway through the
            // latch loop.
            if (iAttenCal.Length < numDacBits + 2 || qAttenCal.Length < numDacBits + 2) throw new ArgumentException("The passed iAttenCal or qAttenCal array to the CalculateIQMGain method was not the intended size of " + (numDacBits + 2).ToString());

            // The target is scaled to 19 bits: 6 coarse latch bits above the 13-bit fine DAC, with
            // full scale 524287. Example: a magnitude of 0.5 gives 262143.
            maxAdjustableValue = (int)(maxDacVal * iqGainMagnitude);

            // The larger side is always filled from the full magnitude and the other side is
            // derived from it by the ratio. A ratio of exactly one takes the Q-first branch, and
            // with equal targets the result is the same. A ratio of zero or below makes the
            // derived side's target zero or negative.
            if (iqGainRatio > 1d)
            {
                iSetValue = maxAdjustableValue;
                // The target is split greedily from the top bit down. Each coarse bit k is worth
                // 2^(k+13) counts, so bit 5 is 262144 and bit 0 is 8192. Each selected bit also
                // adds its own calibration correction from entry k+2.
                for (k = numDacBits - 1; k >= 0; k += -1)
                {
                    x = (int)Math.Pow(2, k + fineDacBits);

                    if (iSetValue >= x)
                    {
                        iLatchVal += (int)Math.Pow(2, k);
                        iSetValue -= x;
                        // The calibration entry is truncated to an int before it is added, so
                        // fractional corrections are lost one bit at a time. The two-argument
                        // CalculateIQMGain sums the same entries as doubles.
                        iSettingValue += (int)iAttenCal[k + 2];
                    }

                }

                // Converts the leftover below the smallest coarse step into fine DAC counts. The
                // fine portion is scaled by slope/8191, then the cal offset and the summed per-bit
                // corrections of the selected latch bits are added. Example: with offset 10, slope
                // 8191, leftover 4000 and no latch bits set, the result is 4010.
                iDacVal = (int)Math.Round(iAttenCal[0] + iAttenCal[1] / maxFineDacVal * iSetValue + iSettingValue, 0);


                iSetValue = (int)(maxAdjustableValue / iqGainRatio);
                for (k = numDacBits - 1; k >= 0; k += -1)
                {
                    x = (int)Math.Pow(2, k + fineDacBits);
                    if (iSetValue >= x)
                    {
                        qLatchVal = qLatchVal + (int)Math.Pow(2, k);
                        iSetValue -= x;
                        qSettingValue += (int)qAttenCal[k + 2];
                    }

                }
                qDacVal = (int)Math.Round(qAttenCal[0] + qAttenCal[1] / maxFineDacVal * iSetValue + qSettingValue, 0);

            }
            else
            {
                iSetValue = maxAdjustableValue;
                for (k = numDacBits - 1; k >= 0; k += -1)
                {
                    x = (int)Math.Pow(2, k + fineDacBits);
                    if (iSetValue >= x)
                    {
                        qLatchVal = qLatchVal + (int)Math.Pow(2, k);
                        iSetValue -= x;
                        qSettingValue += (int)qAttenCal[k + 2];
                    }
                }
                qDacVal = (int)Math.Round(qAttenCal[0] + qAttenCal[1] / maxFineDacVal * iSetValue + qSettingValue, 0);

                iSetValue = (int)(maxAdjustableValue * iqGainRatio);
                for (k = numDacBits - 1; k >= 0; k += -1)
                {
                    x = (int)Math.Pow(2, k + fineDacBits);
                    if (iSetValue >= x)
                    {
                        iLatchVal = iLatchVal + (int)Math.Pow(2, k);
                        iSetValue -= x;
                        iSettingValue += (int)iAttenCal[k + 2];
                    }

                }

                iDacVal = (int)Math.Round(iAttenCal[0] + iAttenCal[1] / maxFineDacVal * iSetValue + iSettingValue, 0);

            }
        }

        /// <summary>
        /// Measures the average of the specified number of ABUS samples.
        /// </summary>
        /// <param name="numSamples">The number of samples to take.</param>
        /// <param name="period_Usec">The time interval to wait between samples in µsec.</param>
        /// <returns>The average of the digitized samples.</returns>
        public double GetABUSAvg(int numSamples, double period_Usec)
        {
            double dValue;
            // The period is sent in microseconds, and the instrument returns the averaged reading
            // in volts.
            mDut.QueryDevice(string.Format(":DIAG:BLOC:ABUS:AVER? {0},{1}", numSamples, period_Usec), out dValue);
            return dValue;
        }

    }
}
