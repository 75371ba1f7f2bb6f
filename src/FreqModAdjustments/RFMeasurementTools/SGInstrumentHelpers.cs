using System;
using System.Collections.Generic;
using System.Threading;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools
{
    /// <summary>
    /// Drives the IQ mux, calibration DACs and ABUS averaging through one IPsgAdjustment. It holds
    /// no other state, and every call talks to the instrument.
    /// </summary>
    public class SGInstrumentHelpers
    {
        #region Local Members

        private IPsgAdjustment mDut;
        #endregion

        #region SGInstrumentHelpers Constructor
        /// <summary>
        /// The reference is stored as given and used by every method.
        /// </summary>
        public SGInstrumentHelpers(IPsgAdjustment dut)
        {
            mDut = dut;
        }
        #endregion

        #region Public Methods
        public int GetDACValue(string dacName)
        {
            //readback the current DAC value
            return (int)mDut.ReadLatch(dacName);
        }
        public void SetDACValue(string dacName, int dacValue)
        {
            // Dispatch is by exact, case-sensitive string match. DACI and DACQ names throw before
            // any write, and ICAL and QCAL names go out as a raw device command. Every other name,
            // including misspelled ones, goes to WriteLatch.
            if (dacName == "DIAG:BBG1:DACI" || dacName == "DIAG:BBG1:DACQ" || dacName == "DIAG:BBG2:DACI" || dacName == "DIAG:BBG2:DACQ" || dacName == "DIAG:BBG3:DACI" || dacName == "DIAG:BBG3:DACQ")
            { //these DACs are the instrument's virtual DACs, which in place of the Cal IQMux logic, are accessed through the instruction DIAG:BBG* 
                throw new Exception("This section of SetDACValue routine has not yet been verified");
            }
            else if (dacName == "DIAG:BBG1:ICAL" || dacName == "DIAG:BBG1:QCAL" || dacName == "DIAG:BBG2:ICAL" || dacName == "DIAG:BBG2:QCAL" || dacName == "DIAG:BBG3:ICAL" || dacName == "DIAG:BBG3:QCAL")
            { //These DACs require using Diag:BBG* and are not latchable.
                // Sent as name, space, value, e.g. "DIAG:BBG1:ICAL 23200".
                mDut.WriteDevice(dacName + " " + dacValue);
            }
            else
            { //assume everything else is a latch type write.
                mDut.WriteLatch(dacName, dacValue);
            }
        }

        /// <summary>
        /// The initializes the IQMUX to default or specific conditions.  The default conditions is called first
        /// The specific conditions are used to set a particular path for a measurement and are called after 
        /// the default condition only when the parameter change.
        /// </summary>
        /// <param name="condition">The specific condition of the mux</param>
        /// <param name="mux">The mux being initialized</param>

        public void InitIQMux(InitIQMuxCondition condition, InitIQMuxMux mux)
        {
            // Only Default writes the full state. The other conditions change a few settings on
            // top of it, so they assume Default ran first.
            switch (condition)
            {
                case InitIQMuxCondition.Default: //To common settings
                    
                    // Read once, before any write. A null version does not equal A0100, so it
                    // takes the non-A0100 settings: coarse offsets at 8192 and EXT_OUT_FILTER_ON
                    // written.
                    string PARBoardVer = GetBoardVersion("PAR SLOT 2");

                    //DC bias DACs mid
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
                    //set cal dac to integrator rail on waveform boards (dc dac now moved to waveform board)
                    
                    if (PARBoardVer == "A0100")   //880, 850, and 830 use second stage MB so DC dac is on MB instead 
                    {
                        SetDACValue("IQM: COARSE_OFFSET_I_DAC", 2048);
                        SetDACValue("IQM: COARSE_OFFSET_Q_DAC", 2048);
                    }
                    else
                    {
                        SetDACValue("IQM: COARSE_OFFSET_I_DAC", 8192);
                        SetDACValue("IQM: COARSE_OFFSET_Q_DAC", 8192);
                    }
                    
                    //Fine Dc bais now on MB instead of WB
                    SetDACValue("IQM: FINE_OFFSET_I_DAC", 2048);
                    SetDACValue("IQM: FINE_OFFSET_Q_DAC", 2048);   

                    //ALC Signal Path
                    SetDACValue("IQM: PATH1_SEL", 5); //Cal DACs
                    SetDACValue("IQM: PATH2_SEL", 5); //Cal DACs
                    SetDACValue("IQM: SUM_SW1", 3);
                    SetDACValue("IQM: SUM_SW2", 3);
                    SetDACValue("IQM: SUM_SW3", 3);
                    SetDACValue("IQM: SUM_SW4", 3);
                    SetDACValue("IQM: IQ_POL_SEL", 1); //Normal
                    SetDACValue("IQM: EXT_OUT_SEL", 3); //General purpose DACs

                    SetDACValue("IQM: PATH1_I_GAIN", 0);
                    SetDACValue("IQM: PATH1_Q_GAIN", 0);
                    SetDACValue("IQM: PATH2_I_GAIN", 0);
                    SetDACValue("IQM: PATH2_Q_GAIN", 0);
                    SetDACValue("IQM: EXT_OUT_I_GAIN", 0);
                    SetDACValue("IQM: EXT_OUT_Q_GAIN", 0);
                    SetDACValue("IQM: IQ_ATT_SEL", 1); //10dB attenuator inserted with approximate loss 3dB
                    SetDACValue("IQM: CAL_ON", 0); //IQ calibration dacs disconnected from modulator input
                    SetDACValue("IQM: OFFSET_CAL_ON_L", 1);//Gain path connected to modulator input(IQDC)
                    SetDACValue("IQM: Z600_SEL", 0); //50 ohm termination for ext input
                    SetDACValue("IQM: DRIFT_CANCEL_INTG_SEL", 3); //10MHz Rate
                    SetDACValue("IQM: DRIFT_CANCEL_SEL", 0); //Drift_Cancel Off
                    SetDACValue("IQM: CAL_I_POL_SEL", 0); //Pos., normal
                    SetDACValue("IQM: CAL_Q_POL_SEL", 0); //Pos., normal
                    SetDACValue("IQM: ABUS_GAIN_SEL", 1); //Gain = X8.0
                    SetDACValue("IQM: FADER_ON", 0); //faders disconnected from modulator input

                    // A0100 boards never get this write.
                    if (PARBoardVer != "A0100") SetDACValue("IQM: EXT_OUT_FILTER_ON", 0); //External I/Q outputs are unfiltered

                    break;

                
                // Changes OFFSET_CAL_ON_L from Default's 1 to 0; everything else stays as Default
                // left it.
                case InitIQMuxCondition.CalDacTo4GHzMod: //Specific stuff for IQMOD.
                    SetDACValue("IQM: OFFSET_CAL_ON_L", 0);
                    break;
                
                // Routes external input through path 1 at gain latch 63 with IQ_POL_SEL 0.
                // Default's DC and offset settings stay.
                case InitIQMuxCondition.ExtTo4GHzMod:  //Specific stuff for IQMOD.  Removing U1021, assuming user supply input are do-not-touch DC stuff here
                    SetDACValue("IQM: PATH1_SEL", 2); //Ext In
                    SetDACValue("IQM: PATH1_I_GAIN", 63);
                    SetDACValue("IQM: PATH1_Q_GAIN", 63);
                    SetDACValue("IQM: SUM_SW1", 0); //Coarse DC, Ext In, Fader
                    SetDACValue("IQM: SUM_SW2", 0); //Ext In, Fader
                    SetDACValue("IQM: SUM_SW3", 0); //Ext In, Fader
                    SetDACValue("IQM: SUM_SW4", 0); //Ext In, Fader
                    SetDACValue("IQM: IQ_POL_SEL", 0); //Reversed. Required because EXT IQ Invert is on?
                    break;

                // Same as the external case, but PATH1_SEL 0 takes the BBG A I/Q.
                case InitIQMuxCondition.BBG1ToCarMod: //Specific stuff for IQMOD.  Removing U1021, assuming user supply input are do-not-touch DC stuff here
                    SetDACValue("IQM: PATH1_SEL", 0); //BBG A I/Q
                    SetDACValue("IQM: PATH1_I_GAIN", 63);
                    SetDACValue("IQM: PATH1_Q_GAIN", 63);
                    SetDACValue("IQM: SUM_SW1", 0); //Coarse DC, Ext In, Fader
                    SetDACValue("IQM: SUM_SW2", 0); //Ext In, Fader
                    SetDACValue("IQM: SUM_SW3", 0); //Ext In, Fader
                    SetDACValue("IQM: SUM_SW4", 0); //Ext In, Fader
                    SetDACValue("IQM: IQ_POL_SEL", 0); //Reversed. Required because EXT IQ Invert is on?
                    break;

                // Replaces Default's zero output gains and select 3 with gains of 63 and select 0.
                case InitIQMuxCondition.ExtOutOn:  //Set so that External ouputs are connected to the DAC signal
                    SetDACValue("IQM: EXT_OUT_I_GAIN", 63);
                    SetDACValue("IQM: EXT_OUT_Q_GAIN", 63);
                    SetDACValue("IQM: EXT_OUT_SEL", 0);
                    break;

            }

        }


        /// <summary>
        /// Returns the fourth comma-separated field of the card data reply. It returns null when
        /// there are fewer than four fields or that field is empty. A null return also clears the
        /// error queue so the failed query does not remain in it.
        /// </summary>
        public string GetBoardVersion(string boardName)
        {
            mDut.WriteDevice( string.Format("SERV:PROD:CARD:DATA? \"{0}\"", boardName));
            string result = mDut.ReadDevice();

             // Plain Split ignores quoting, so a comma inside a quoted field shifts every later
             // index.
             string[] resultArray = result.Split(',');
             if (resultArray.Length > 3 && resultArray[3] != "")
             {
                 return resultArray[3];
             }
             else
             {
                 //there may be an error in the queue if the response was empty. So, clear it.
                 mDut.ClearErrorQueue();
                 return null;
             }


        }

        /// <summary>
        /// Same query as GetBoardVersion, but returns the second field and needs only three fields.
        /// </summary>
        public string GetBoardPartNumber(string boardName)
        {
            mDut.WriteDevice(string.Format("SERV:PROD:CARD:DATA? \"{0}\"", boardName));
            string result = mDut.ReadDevice();

            string[] resultArray = result.Split(',');
            if (resultArray.Length >= 3 && resultArray[1] != "")
            {
                return resultArray[1];
            }
            else
            {
                //there may be an error in the queue if the response was empty. So, clear it.
                mDut.ClearErrorQueue();
                return null;
            }


        }

        /// <summary>
        /// Sets the double-sideband level of the Quad Modulator, to control the carrier feedthrough and to maintain loop operation.
        /// Diagnostic function for IQDC and fast iq feedthru. 
        /// </summary>
        /// <param name="position">Up to 10 "positions" are available, 9 circle positions and an IQ carrier feedthrough position</param>
        /// <param name="mode">Which DAC mode for instrument A modulator</param>
        /// <param name="waitTime">time in seconds to wait between moving to a new position</param>
        /// <param name="scaleFactor">magnitude of the vector length</param>
        public void SetCirclePoint(CirclePointPosition position, CirclePointMode mode,
            TimeSpan waitTime, Double scaleFactor)
        {
            // Scale is clamped to ±2, but the range check below is tighter for some modes. IQMuxI
            // allows |scale| of about 1 on the axes (limit 4095). The BBG modes allow about 1.412,
            // since 23200 * 1.4124 rounds to 32768, which throws.
            Double scale = scaleFactor;
            //limit the scale to -2 to +2
            if (scale > 2)
                scale = 2;
            if (scale < -2)
                scale = -2;

            int fullScale = 0;
            string iDac = null;
            string qDac = null;
            string iSignDac = null;
            string qSignDac = null;
            int iDacValue = 0;
            int qDacValue = 0;
            int iSignValue = 0;
            int qSignValue = 0;
            int lowLimit = 0;
            int highLimit = 0;
            double circleCenter = 0;
            double circleRadius = 0;

            switch (mode)
            {
                case CirclePointMode.IQMux:
                case CirclePointMode.IQMuxI:
                    // With 2047, even scale 2 stays inside the ±4095 check (4094).
                    if (mode == CirclePointMode.IQMux)
                        fullScale = 2047; //for fastIQ feedthru cancelation, need to handle sign seperatley
                    else
                        fullScale = 4095; //for IQDC feedthru, magnitude only is used
                    circleCenter = 0;
                    // A negative scale mirrors every point through the center, so position 1 then
                    // lands at 180 degrees.
                    circleRadius = fullScale * scale;
                    lowLimit = -4095;
                    highLimit = 4095;
                    iDac = "IQM: CAL_I_DAC";
                    iSignDac = "IQM: CAL_I_POL_SEL";
                    qDac = "IQM: CAL_I_DAC";
                    qSignDac = "IQM: CAL_Q_POL_SEL";
                    break;
                case CirclePointMode.BBG1:
                case CirclePointMode.BBG2:
                case CirclePointMode.BBG3:
                    //full scale for BBG used by QuadMod calibration is 0.72Vdc.  
                    //This translates to a diciaml value 23,200 when scpi command is :DIAG:BBG, 3FA0  when scpi is :DIAG:BIN
                    fullScale = 23200; 
                    circleCenter = 0;
                    circleRadius = fullScale * scale;
                    lowLimit = -32767;
                    highLimit = 32767;
                    iDac = "DIAG:" + mode.ToString() + ":DACI";
                    qDac = "DIAG:" + mode.ToString() + ":DACQ";
                    break;
                case CirclePointMode.BBG1F:
                case CirclePointMode.BBG2F:
                case CirclePointMode.BBG3F:
                    //full scale for BBG used by QuadMod calibration is 0.72Vdc.  
                    //This translates to a diciaml value 23,200 when scpi command is :DIAG:BBG, 3FA0  when scpi is :DIAG:BIN
                    fullScale = 23200;
                    circleCenter = 0;
                    circleRadius = fullScale * scale;
                    lowLimit = -32767;
                    highLimit = 32767;
                    // Enum names become command text. BBG1F to BBG3F keep their first four
                    // characters, giving DIAG:BBGn:ICAL or QCAL, which SetDACValue sends as a
                    // direct device write. Renaming these members changes the commands.
                    iDac = "DIAG:" + mode.ToString().Substring(0,4) + ":ICAL"; //remove the F at the end
                    qDac = "DIAG:" + mode.ToString().Substring(0,4) + ":QCAL"; //remove the F at the end
                    break;
            }



            switch (position)
            {
                // Positions 1 to 8 step counterclockwise in 45-degree increments from +I. Position
                // 9 is the center, and 10 is a third of the radius on +I. Math.Round here rounds
                // half to even.
                case CirclePointPosition._1: //vector angle equals 0 degrees
                    iDacValue = (int)Math.Round(circleCenter + circleRadius, 0);
                    qDacValue = (int)circleCenter;
                    break;
                case CirclePointPosition._2:
                    iDacValue = (int)Math.Round(circleCenter + circleRadius * Math.Sqrt(2) / 2, 0);
                    qDacValue = iDacValue;
                    break;
                case CirclePointPosition._3: //vector angle equals 90 degrees
                    iDacValue = (int)circleCenter;
                    qDacValue = (int)Math.Round(circleCenter + circleRadius, 0);
                    break;
                case CirclePointPosition._4:
                    iDacValue = (int)Math.Round(circleCenter - circleRadius * Math.Sqrt(2) / 2, 0);
                    qDacValue = (int)Math.Round(circleCenter + circleRadius * Math.Sqrt(2) / 2, 0);
                    break;
                case CirclePointPosition._5: //vector angle equals 180 degrees
                    iDacValue = (int)Math.Round(circleCenter - circleRadius, 0);
                    qDacValue = (int)circleCenter;
                    break;
                case CirclePointPosition._6:
                    iDacValue = (int)Math.Round(circleCenter - circleRadius * Math.Sqrt(2) / 2, 0);
                    qDacValue = iDacValue;
                    break;
                case CirclePointPosition._7: //vector angle equals 270 degrees
                    iDacValue = (int)circleCenter;
                    qDacValue = (int)Math.Round(circleCenter - circleRadius, 0);
                    break;
                case CirclePointPosition._8:
                    iDacValue = (int)Math.Round(circleCenter + circleRadius * Math.Sqrt(2) / 2, 0);
                    qDacValue = (int)Math.Round(circleCenter - circleRadius * Math.Sqrt(2) / 2, 0);
                    break;
                case CirclePointPosition._9:
                    iDacValue = (int)circleCenter;
                    qDacValue = iDacValue;
                    break;
                case CirclePointPosition._10:
                    // Example: IQMux at scale 1 gives round(2047 * 0.33) = 676.
                    iDacValue = (int)Math.Round(circleCenter + circleRadius * 0.33, 0);
                    qDacValue = (int)circleCenter;
                    break;
            }

            // The check runs before anything is written, so an out-of-range point leaves the
            // previous DAC state in place.
            if ((iDacValue < lowLimit) || (iDacValue > highLimit)
             || (qDacValue < lowLimit) || (qDacValue > highLimit))
            {
                throw new Exception("The Circle Point routine has calculated a dac value to use that is out of range.");
            }

            //break the static value into the magnitude and polarity if it is an I/Q path, these paths are decoupled
            switch (mode)
            {
                case CirclePointMode.IQMux:
                case CirclePointMode.IQMuxI:
                    if (iDacValue == 0)
                    {
                        iSignValue = 0; //0 means positive polarity
                        iDacValue = Math.Abs(qDacValue);
                    }
                    else if (iDacValue < 0)
                    {
                        iSignValue = 1; //1 means inverted polarity
                        iDacValue = -iDacValue;
                    }
                    else
                    {
                        iSignValue = 2; // 2 means normal polarity
                    }

                    if (qDacValue == 0)
                    {
                        qSignValue = 0;
                    }
                    else if (qDacValue < 0)
                    {
                        qSignValue = 1;
                    }
                    else
                    {
                        qSignValue = 2;
                    }
                    SetDACValue(iDac, iDacValue);
                    SetDACValue(iSignDac, iSignValue);
                    SetDACValue(qSignDac, qSignValue);
                    break;
                default:
                    SetDACValue(iDac, iDacValue);
                    SetDACValue(qDac, qDacValue);
                    break;
            }
            // Settling delay after the writes, so the next ABUS reading sees the new point.
            // Thread.Sleep throws for a negative span other than -1 ms.
            System.Threading.Thread.Sleep(waitTime);
        }

        /// <summary>
        /// Computes latch and fine codes for the target and returns their combined virtual values
        /// through the ref parameters. It then writes the gain latches before the fine DACs of the
        /// chosen path. Incoming ref values are ignored.
        /// </summary>
        public void SetIQGain(IQPath path, Double iqGainRatio, Double iqGainMagnitude, ref Int32 iVirtualDac, ref Int32 qVirtualDac, List<double> iAttenCal, List<double> qAttenCal)
        {
            int iqmIlatchVal;
            int iqmIdacVal;
            int iqmQlatchVal;
            int iqmQdacVal;

            IQMGain(iqGainRatio, iqGainMagnitude, out  iqmIlatchVal, out  iqmIdacVal, out  iqmQlatchVal, out  iqmQdacVal, iAttenCal, qAttenCal);

            // The virtual DAC folds latch and fine code into one number at 8192 counts per latch
            // step, offset so that latch 0 with fine 8192 reads 0. Example: latch 45 and fine 2030
            // give 8192*45 + 2030 - 8192 = 362478.
            iVirtualDac = 8192 * iqmIlatchVal + iqmIdacVal - 8192;
            qVirtualDac = 8192 * iqmQlatchVal + iqmQdacVal - 8192;

            // Any path other than Path1 or Path2 maps to EXT_OUT.
            string mPathName = GetPathName(path);

            SetDACValue("IQM: " + mPathName + "_I_GAIN", iqmIlatchVal);
            SetDACValue("IQM: " + mPathName + "_Q_GAIN", iqmQlatchVal);
            SetDACValue("IQM: " + mPathName + "_I_FINE_ADJ_DAC", iqmIdacVal);
            SetDACValue("IQM: " + mPathName + "_Q_FINE_ADJ_DAC", iqmQdacVal);

        }

        private string GetPathName(IQPath path)
        {
            if ( path == IQPath.Path1 ) 
            {
                return "PATH1";
            }
            else if ( path == IQPath.Path2 )
            {
                return  "PATH2";
            }
            else
            {
                return "EXT_OUT";
            }        
        }


        /// <summary>
        /// Calculates the modulator gain for a initialized mux path with a current latch and dac value.
        /// </summary>

        public void CalculateIQMGain(out Double iqGainRatio, out Double iqGainMagnitude,
                                         Int32 iLatchVal, Int32 iDacVal, Int32 qLatchVal, Int32 qDacVal,
                                         List<double> iAttenCal, List<double> qAttenCal, List<double> iqAttenCal)
        {
            // Inverse of IQMGain. It rebuilds gain counts from the latch bits (2^(n+13) each) and
            // the fine DAC code. It then reports the larger path as a fraction of 524287, plus the
            // I:Q ratio. The latch arguments are consumed bit by bit.
            int numGainLatchBits = 6;
            int gainLatchBitWeight = 13;
            int maxGainLatchVal = 524287;
            int maxDACVal = 8191;
            int extraLatchAttenMSBOffset = 2;
            int calOffsetIndex = 0;
            int calSlopeIndex = 1;

            iqGainRatio = 0;
            iqGainMagnitude = 0;

            int iattenAtot = 0;
            double iattenCalTotal = 0;

            int qattenAtot = 0;
            double qattenCalTotal = 0;

            double iqattenCalTotal = 1;

            //Get the relative cal factor for the specific iq attenuator setting.
            if (iqAttenCal != null)
            {
                // The IQ attenuator setting is read back from the instrument and used as the index
                // into iqAttenCal, so that list must cover every IQ_ATT_SEL value.
                int IQAtten =this.GetDACValue("IQM: IQ_ATT_SEL");
               iqattenCalTotal = iqAttenCal[IQAtten];
            }

            //find what bits of the latch are set and what their atten matters are
            for (int i = (numGainLatchBits - 1); i >= 0; i--)
            {

                // Latch values above 63 still set every bit once; the excess past 63 is ignored.
                int iterationVal = (int)Math.Pow(2, i);

                if (iLatchVal >= iterationVal)
                {
                    iattenAtot = iattenAtot + (int)Math.Pow(2, i + gainLatchBitWeight);
                    // Bit i uses cal entry i + 2, the layout IQMGain checks. This method does no
                    // size check, so a list too short for a set bit throws
                    // ArgumentOutOfRangeException.
                    iattenCalTotal = iattenCalTotal + iAttenCal[i + extraLatchAttenMSBOffset];
                    iLatchVal = iLatchVal - iterationVal;
                }

                if (qLatchVal >= iterationVal)
                {
                    qattenAtot = qattenAtot + (int)Math.Pow(2, i + gainLatchBitWeight);
                    qattenCalTotal = qattenCalTotal + qAttenCal[i + extraLatchAttenMSBOffset];
                    qLatchVal = qLatchVal - iterationVal;
                }
            }

            //now calc for DAC value and total the atten
            int idx = (int)((iDacVal - iattenCalTotal - iAttenCal[calOffsetIndex]) * ((double)maxDACVal / iAttenCal[calSlopeIndex]));
            // Converts the fine DAC code back to gain counts: (code - corrections - offset) * 8191
            // / slope, truncated toward zero. With offset 0, slope 8191 and no corrections, the
            // code maps 1:1.
            int qdx = (int)((qDacVal - qattenCalTotal - qAttenCal[calOffsetIndex]) * ((double)maxDACVal / qAttenCal[calSlopeIndex]));

            iattenAtot = iattenAtot + idx;

            qattenAtot = qattenAtot + qdx;

            // The magnitude uses the larger path. Example: both paths at 370670 counts with factor
            // 1 give 370670 / 524287 ≈ 0.707.
            iqGainMagnitude = (double)Math.Max(iattenAtot, qattenAtot) / maxGainLatchVal * iqattenCalTotal;

            iqGainRatio = (double)iattenAtot / qattenAtot;

        }

        public void CalculateIQMGain(out Double iqGainRatio, out Double iqGainMagnitude,
                                         Int32 iLatchVal, Int32 iDacVal, Int32 qLatchVal, Int32 qDacVal,
                                         List<double> iAttenCal, List<double> qAttenCal)
        {
            // A null list skips the attenuator readback and leaves the magnitude factor at 1.
            List<double> iqAttenCal = null;

            this.CalculateIQMGain(out iqGainRatio, out iqGainMagnitude, iLatchVal, iDacVal, qLatchVal, qDacVal, iAttenCal, qAttenCal, iqAttenCal);

        }

        /// <summary>
        /// Measures the difference between two adjustment circle points (q1 -q2 or i1 - i2) to determine gain and gain ratio.  
        /// </summary>
        /// <param name="mode">Instrument BBG or guantrue </param>
        /// <param name="averages">The number of samples taken for the average at each grid point</param>
        /// <param name="period">The period between the start of each sample</param>
        /// <param name="waitTime">The time to wait after the power level from the latch has been applied</param>
        /// <param name="scaleFactor">The input signal to the DAC is scaled by this factor; (-1 to 1 uses the same scale as gain)</param>
        /// <param name="abusRailed">True if any ABUS sample exceeded the voltage limit</param>
        /// <returns></returns>
        public Double MeasureGainDelta(CirclePointMode mode, Int32 averages, Int32 period, TimeSpan waitTime, Double scaleFactor, out bool abusRailed)
        {
            //+/- 12 V max from consultation with designers and check of ADC range
            double voltageLimit = 12;
            abusRailed = false;

            //collect abus samples for:
            //I circle point (1 , 5)
            SetCirclePoint(CirclePointPosition._1, mode, waitTime, scaleFactor);
            // The order is fixed: +I, -I, +Q, -Q. Each point is written and allowed to settle for
            // waitTime before averaging.
            double i1 = GetABUSAvg(averages, period);
            SetCirclePoint(CirclePointPosition._5, mode, waitTime, scaleFactor);
            double i2 = GetABUSAvg(averages, period);
            //Q circle point (3 , 7)
            SetCirclePoint(CirclePointPosition._3, mode, waitTime, scaleFactor);
            double q1 = GetABUSAvg(averages, period);
            SetCirclePoint(CirclePointPosition._7, mode, waitTime, scaleFactor);
            double q2 = GetABUSAvg(averages, period);

            //check for voltage limit railing 
            if(Math.Abs(i1) > voltageLimit || Math.Abs(q1) > voltageLimit ||
            Math.Abs(i2) > voltageLimit || Math.Abs(q2) > voltageLimit)
                abusRailed = true;

            //return the voltage amplitudes of the I and Q absuv's
            return ((q1 + q2) - (i1 + i2));
        }

        /// <summary>
        /// Calculates the iq modulator setting given the required gain ratio and magnitude.
        /// </summary>
        /// <param name="iqGainRatio">relative iq gain ratio</param>
        /// <param name="iqGainMagnitude">IQ gain magnitude is from 0 to 1.</param>
        /// <param name="iLatchVal">iqmod dut i path gain latch value </param>
        /// <param name="iDacVal">iqmod dut i path fine dac value </param>
        /// <param name="qLatchVal">iqmod dut q path gain latch value </param>
        /// <param name="qDacVal">iqmod dut q path fine dac value </param>
        /// <param name="iAttenCal">iqmod calibration factor for i path</param>
        /// <param name="qAttenCal">iqmod calibration factor for q path</param>
        /// <remarks>
        /// IQ gain ratio = (i gain) / (q gain)
        /// IQ gain magnitude = max(i gain, q gain), which will occur for 45 degree vector
        /// for example: an ideal return would have GR=1, GM=0.707, with iAttenCal=0, qAttenCal=0
        /// </remarks>
        public void IQMGain(Double iqGainRatio, Double iqGainMagnitude, out int iLatchVal, out int iDacVal,
                            out int qLatchVal, out int qDacVal, List<double> iAttenCal, List<double> qAttenCal)
        {
            // Splits a target gain, given as a fraction of full scale 524287, into a 6-bit coarse
            // latch and a fine DAC code for each path. The path with the larger gain gets the full
            // target, and the other is scaled by the ratio.
            int numGainLatchBits = 6;
            int gainLatchBitWeight = 13;
            int maxGainLatchVal = 524287;
            int maxDACVal = 8191;
            int divisor;
            int iattenAtot = 0;
            int qattenAtot = 0;

            iLatchVal = 0;
            iDacVal = 0;
            qLatchVal = 0;
            qDacVal = 0;


            // Each cal list needs at least 8 entries: index 0 is the offset, index 1 the fine DAC
            // slope, and indexes 2 to 7 the corrections for latch bits 0 to 5. Shorter lists throw
            // before any output is computed.
            if ((iAttenCal.Count < (numGainLatchBits + 2)) || (qAttenCal.Count < (numGainLatchBits + 2)))
                throw new ArgumentException("The passed iAttenCal or qAttenCal array to the CalculateIQMGain method was not the intended size of " + (numGainLatchBits + 2));

            //set the total gain to the g = iqGainMagnitude
            maxGainLatchVal = (int)(maxGainLatchVal * iqGainMagnitude);
            // Example: a magnitude of 0.707 scales 524287 to 370670 after truncation. Bits 5, 3, 2
            // and 0 take 262144 + 65536 + 32768 + 8192 = 368640, so the latch is 45 and 2030 is
            // left for the fine DAC. A magnitude of 1 gives latch 63 with 8191 left. Above 1, the
            // remainder exceeds 8191.
            double i, temp_i, temp_q;

            //for GainRatio > 1 we have more I path gain.  
            //	- Find the relative attens for I
            //	- division in reference to the q path
            //	- then divide this latch val by the gainratio we can know how many atten we need for q path
            if (iqGainRatio > 1.0)
            {
                i = maxGainLatchVal;
                temp_i = i;
                for (int n = numGainLatchBits - 1; n >= 0; n--)
                {
                    // Latch bit n stands for 2^(n+13) gain counts: 8192 for bit 0 up to 262144 for
                    // bit 5, and 516096 for all six. The pass from bit 5 down takes every bit that
                    // fits, and whatever is left goes to the fine DAC.
                    divisor = (int)Math.Pow(2, n + gainLatchBitWeight);
                    if (i >= divisor)
                    {
                        iLatchVal = (int)(iLatchVal + Math.Pow(2, n));
                        i = i - divisor;
                        // Each correction is cast to int before it is summed, so fractional parts
                        // of the cal entries are dropped toward zero here. CalculateIQMGain sums
                        // them as doubles.
                        iattenAtot = iattenAtot + (int)iAttenCal[n + 2];
                    }
                }
                //gain_dac = (gain_i_Linear - atten_caldac(1)) / (atten_caldac(2)/4096)
                //which is: (atten_caldac(1) - atten_caldac(2))/(atten_caldac(2)/4096) -

                iDacVal = (int)Math.Round(iAttenCal[0] + ((iAttenCal[1] / ((double)maxDACVal)) * i) + iattenAtot, 0);
                temp_q = (int)(temp_i / iqGainRatio); //this may need to be rounded, kept separate for error checking (round(maxGainLatchVal/gainRatio));
                i = temp_q;

                //find the gain latch bits for the q attenuator
                for (int n = numGainLatchBits - 1; n >= 0; n--)
                {
                    divisor = (int)Math.Pow(2, n + gainLatchBitWeight);
                    if (i >= divisor)
                    {
                        qLatchVal = (int)(qLatchVal + Math.Pow(2, n));
                        i = i - divisor;
                        qattenAtot = qattenAtot + (int)qAttenCal[n + 2];
                    }
                }
                // Fine DAC code = offset + remainder * slope / 8191 + latch-bit corrections,
                // rounded half to even. Example: offset 0, slope 8191, remainder 5111 and no
                // corrections give 5111.
                qDacVal = (int)Math.Round(qAttenCal[0] + ((qAttenCal[1] / ((double)maxDACVal)) * i) + qattenAtot, 0);
            }
            else
            {
                //the gain ratio is  < 1 ( if it is = 1 we don't care)
                //the Q path fine dac will max out as the I gain increases and the I fine dac will decrease: 
                // gain_dac = (gain_i_Linear - atten_caldac(1)) / (atten_caldac(2)/4096)
                //which is: (atten_caldac(1) - atten_caldac(2))/(atten_caldac(2)/4096) -

                i = maxGainLatchVal;
                temp_q = i;
                temp_i = i;
                for (int n = numGainLatchBits - 1; n >= 0; n--)
                {
                    divisor = (int)Math.Pow(2, n + gainLatchBitWeight);
                    if (i >= divisor)
                    {
                        qLatchVal = qLatchVal + (int)Math.Pow(2, n);
                        i = i - divisor;
                        qattenAtot = qattenAtot + (int)qAttenCal[n + 2];
                    }
                }
                qDacVal = (int)Math.Round(qAttenCal[0] + ((qAttenCal[1] / ((double)maxDACVal)) * i) + qattenAtot, 0);

                i = (int)(temp_i * (iqGainRatio));
                temp_i = i;
                for (int n = numGainLatchBits - 1; n >= 0; n--)
                {
                    divisor = (int)Math.Pow(2, n + gainLatchBitWeight);
                    if (i >= divisor)
                    {
                        iLatchVal = iLatchVal + (int)Math.Pow(2, n);
                        i = i - divisor;
                        iattenAtot = iattenAtot + (int)iAttenCal[n + 2];
                    }
                }
                iDacVal = (int)Math.Round(iAttenCal[0] + ((iAttenCal[1] / ((double)maxDACVal)) * i) + iattenAtot, 0);
            }
        }

        /// <summary>
        /// Calculates the delta between two circle points (i or q)
        /// </summary>
        /// <param name="Path">Indicates I or Q DAC pair for circle point calculation</param>
        /// <param name="CalSource">Instrument BBG or QuadMod </param>
        /// <param name="Averages">Number of measurements at an adjustment point to average together</param>
        /// <param name="Period">Time in uSec to wait between averages</param>
        /// <param name="WaitTime_ms">time to wait (ms) after the power level latch has been applied</param>
        /// <param name="Scale">Adjustment point vector magnitude</param>
        /// <returns></returns>
        public Double MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath Path, SGInstrumentHelpers.CirclePointMode CalSource, Int32 Averages, Double Period, Int32 WaitTime_ms, Double Scale, out bool AbusRailed)
        {
            AbusRailed = false;
            CirclePointPosition mCirclePosition1;
            CirclePointPosition mCirclePosition2;
            Double mAbusSample1;
            Double mAbusSample2;
            string logmsg;

            // Any path other than IDelta measures Q.
            switch (Path)
            {
                case MeasureDeltaPath.IDelta:
                    mCirclePosition1 = CirclePointPosition._1;  //6.283185 Circle Radians / 8 CirclePoints = 0.785398 circle radians = 45 degrees
                    mCirclePosition2 = CirclePointPosition._5;
                    break;
                default:  //Q
                    mCirclePosition1 = CirclePointPosition._3;  //90 degrees apart
                    mCirclePosition2 = CirclePointPosition._7;
                    break;
            }

            // The five-argument TimeSpan constructor takes milliseconds in its last slot.
            SetCirclePoint(mCirclePosition1, CalSource,
                 new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            mAbusSample1 = GetABUSAvg(Averages, Period);

            SetCirclePoint(mCirclePosition2, CalSource,
                 new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            mAbusSample2 = GetABUSAvg(Averages, Period);

            //Check to see if ABUS railed high and/or low
            if (Math.Abs(mAbusSample1) > HelperConstants.AbusMax || Math.Abs(mAbusSample2) > HelperConstants.AbusMax)
            {
                // Each railed sample is logged separately against HelperConstants.AbusMax.
                AbusRailed = true;

                if (Math.Abs(mAbusSample1) > HelperConstants.AbusMax)
                {
                    logmsg = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V", HelperConstants.AbusMax, mAbusSample1);
                    LoggingUtils.logErrorMessage("MeasureIQDelta", logmsg);
                }

                if (Math.Abs(mAbusSample2) > HelperConstants.AbusMax)
                {
                    logmsg = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V", HelperConstants.AbusMax, mAbusSample2);
                    LoggingUtils.logErrorMessage("MeasureIQDelta", logmsg);
                }
            }

            // Subtracting opposite points cancels a common offset and doubles the linear part. The
            // value is returned even when a sample railed, so callers must check AbusRailed.
            return mAbusSample1 - mAbusSample2;
        }
        /// <summary>
        /// Overloaded version provided to allow users to call function without "Out" parameter
        /// Calculates the delta between two circle points (i or q)
        /// </summary>
        /// <param name="Path">Indicates I or Q DAC pair for circle point calculation</param>
        /// <param name="CalSource">Instrument BBG or QuadMod </param>
        /// <param name="Averages">Number of measurements at an adjustment point to average together</param>
        /// <param name="Period">Time in uSec to wait between averages</param>
        /// <param name="WaitTime_ms">time to wait (ms) after the power level latch has been applied</param>
        /// <param name="Scale">Adjustment point vector magnitude</param>
        /// <returns></returns>
        public Double MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath Path, SGInstrumentHelpers.CirclePointMode CalSource, Int32 Averages, Double Period, Int32 WaitTime_ms, Double Scale)
        {
            // The railing flag is discarded, but railed samples are still logged.
            bool dummy = false;

            return MeasureIQDelta(Path, CalSource, Averages, Period, WaitTime_ms, Scale, out dummy);
        }

        /// <summary>
        /// overloaded Calculates the delta between two circle points (i or q). 
        /// </summary>
        /// <param name="Path">Indicates whether I or Q DAC pair for circle point calculation</param>
        /// <param name="CalSource">Instrument BBG or QuadMod </param>
        /// <param name="Averages">Number of measurements at an adjustment point to average together</param>
        /// <param name="Period">Time in uSec to wait between averages</param>
        /// <param name="WaitTime_ms">time to wait (ms) after the power level latch has been applied</param>
        /// <returns></returns>
        public Double MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath Path, SGInstrumentHelpers.CirclePointMode CalSource, Int32 Averages, Double Period, Int32 WaitTime_ms)
        {
            double mScale = 1;
            return MeasureIQDelta(Path, CalSource, Averages, Period, WaitTime_ms, mScale);
        }

        /// <summary>
        /// overloaded Calculates the delta between two circle points (i or q). 
        /// </summary>
        /// <param name="Path">Indicates whether I or Q DAC pair for circle point calculation</param>
        /// <param name="CalSource">Instrument BBG or QuadMod </param>
        /// <param name="Averages">Number of measurements at an adjustment point to average together</param>
        /// <param name="Period">Time in uSec to wait between averages</param>
        /// <returns></returns>
        public Double MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath Path, SGInstrumentHelpers.CirclePointMode CalSource, Int32 Averages, Double Period)
        {
            int mWaitTime_ms = 40;

            return MeasureIQDelta(Path, CalSource, Averages, Period, mWaitTime_ms);
        }

        /// <summary>
        /// overloaded Calculates the delta between two circle points (i or q). 
        /// </summary>
        /// <param name="Path">Indicates whether I or Q DAC pair for circle point calculation</param>
        /// <param name="CalSource">Instrument BBG or QuadMod </param>
        /// <param name="Averages">Number of measurements at an adjustment point to average together</param>
        /// <returns></returns>
        public Double MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath Path, SGInstrumentHelpers.CirclePointMode CalSource, Int32 Averages)
        {
            double mPeriod = 20;

            return MeasureIQDelta(Path, CalSource, Averages, mPeriod);
        }

        /// <summary>
        /// overloaded Calculates the delta between two circle points (i or q). 
        /// </summary>
        /// <param name="Path">Indicates whether I or Q DAC pair for circle point calculation</param>
        /// <param name="CalSource">Instrument BBG or QuadMod </param>
        /// <returns></returns>
        public Double MeasureIQDelta(SGInstrumentHelpers.MeasureDeltaPath Path, SGInstrumentHelpers.CirclePointMode CalSource)
        {
            // Defaults chain down through the overloads: 128 averages, then a 20 µs period, then a
            // 40 ms wait, then scale 1.
            int mAverages = 128;

            return MeasureIQDelta(Path, CalSource, mAverages);
        }

        /// <summary>
        /// Samples the diagonal points at 45, 135, 225 and 315 degrees in that order. Each sum
        /// below pairs opposite points.
        /// </summary>
        public Double MeasureQuadDelta(CirclePointMode CalSource, Int32 Averages, Double Period, Int32 WaitTime_ms, Double Scale, out bool abusRailed)
        {
            abusRailed = false;
            CirclePointPosition mCirclePosition1 = CirclePointPosition._2;  
            CirclePointPosition mCirclePosition2 = CirclePointPosition._4;
            CirclePointPosition mCirclePosition3 = CirclePointPosition._6;
            CirclePointPosition mCirclePosition4 = CirclePointPosition._8;

            SetCirclePoint(mCirclePosition1, CalSource,
                 new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            double mAbusSample1 = GetABUSAvg(Averages, Period);

            SetCirclePoint(mCirclePosition2, CalSource,
                 new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            double mAbusSample2 = GetABUSAvg(Averages, Period);

            SetCirclePoint(mCirclePosition3, CalSource,
                 new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            double mAbusSample3 = GetABUSAvg(Averages, Period);

            SetCirclePoint(mCirclePosition4, CalSource,
                 new TimeSpan(0, 0, 0, 0, WaitTime_ms), Scale);
            double mAbusSample4 = GetABUSAvg(Averages, Period);

            //Check to see if ABUS railed high and/or low
            if (Math.Abs(mAbusSample1) > HelperConstants.AbusMax || Math.Abs(mAbusSample2) > HelperConstants.AbusMax
                || Math.Abs(mAbusSample3) > HelperConstants.AbusMax|| Math.Abs(mAbusSample4) > HelperConstants.AbusMax)
            {
                abusRailed = true;
                string logMessage;
                if (Math.Abs(mAbusSample1) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V", HelperConstants.AbusMax, mAbusSample1);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }

                if (Math.Abs(mAbusSample2) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V", HelperConstants.AbusMax, mAbusSample2);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }

                if (Math.Abs(mAbusSample3) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V", HelperConstants.AbusMax, mAbusSample3);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }

                if (Math.Abs(mAbusSample4) > HelperConstants.AbusMax)
                {
                    logMessage = string.Format("ABUS RAILED in MeasureIQDelta. Limit = +/- {0}V, Value = {1}V", HelperConstants.AbusMax, mAbusSample4);
                    LoggingUtils.logErrorMessage("MeasureQuadDelta", logMessage);
                }
            }

            //return the voltage amplitudes of the I and Q absuv's
            double mY1 = (mAbusSample2 + mAbusSample4);
            // The result is (45° + 225°) - (135° + 315°).
            double mY2 = (mAbusSample1 + mAbusSample3);
            return (mY2 - mY1);
        }

        /// <summary>
        /// Returns a delta between quadrature diagonal circle points at a full vector: 
        /// Q = (45 - 225 degrees) - (135 - 315 degrees) = (2 - 6) - (4 - 8)
        /// Only a full scale is available because we seemed to only use in place of the IQCD check at max gain,  
        /// and we don't use the Scale for any relative calculations for the time being.
        /// </summary>
        /// <param name="CalSource">CQuadMod or BBG</param>
        /// <param name="Averages">ABUS measurements</param>
        /// <param name="Period">Time between ABUS measurements</param>
        /// <param name="WaitTime_ms">time to wait (ms) after the power level latch has been applied</param>
        /// <param name="Scale">Circle point Vector magnitude</param>
        /// <returns>ABUS measurement difference</returns>
        public Double MeasureQuadDelta(CirclePointMode CalSource, Int32 Averages, Double Period, Int32 WaitTime_ms, Double Scale)
        {
            bool dummy;
            return MeasureQuadDelta(CalSource, Averages, Period, WaitTime_ms, Scale, out dummy);
        }
        #endregion

        #region GetAbusAvg 

        /// <summary>
        /// Function to GetABUSAbg value in cal routine
        /// </summary>
        /// <param name="numSamples">Integer: number of samples for average</param>
        /// <param name="period_Usec">Double: in uSec</param>
        /// <returns>the abus mean</returns>
        public double GetABUSAvg(Int32 numSamples, Double period_Usec)
        {
            double abusMean;
            // One query returns the mean of numSamples ABUS readings spaced period_Usec apart,
            // e.g. ":DIAG:BLOC:ABUS:AVER? 128,20" with the MeasureIQDelta defaults.
            mDut.QueryDevice(string.Format(":DIAG:BLOC:ABUS:AVER? {0},{1}", numSamples, period_Usec), out abusMean);
            return abusMean;
        }


        #endregion // GetAbusAvg

        #region Public Types
        public enum IQPath
        {
            Path1,
            Path2,
            ExtOut
        }

        public enum InitIQMuxCondition
        { 
            Default,
            CalDacTo4GHzMod,
            ExtTo4GHzMod,
            BBG1ToCarMod,
            ExtOutOn
        }

        public enum InitIQMuxMux
         {A,B}
        

        public enum MeasureDeltaPath
        {
            IDelta,
            QDelta,
        }


        /// <summary>
        /// Enum to indicate which DAC positions to use in the feedthru/circle point
        /// calculation
        /// </summary>
        public enum CirclePointPosition
        {
            /// <summary>
            /// Angles as SetCirclePoint computes them: _1 is 0°, _2 45°, _3 90°, _4 135°, _5 180°,
            /// _6 225°, _7 270° and _8 315°. _9 is the center, and _10 is 0.33 of the radius on +I.
            /// </summary>
            _1,
            _2,
            _3,
            _4,
            _5,
            _6,
            _7,
            _8,
            _9,
            _10
        }

        /// <summary>
        /// Enum to indicate the DAC to use for the circle point calculation
        /// </summary>
        public enum CirclePointMode
        {
            /// <summary>
            /// SetCirclePoint builds DAC names from the BBG member names via ToString, so renaming
            /// them changes the commands sent.
            /// </summary>
            IQMux,
            IQMuxI,
            BBG1,
            BBG2,
            BBG3,
            BBG1F,
            BBG2F,
            BBG3F
        }

        /// <summary>
        /// Enum to index the IQ CAL CONSTS array: ABUS period, averages and wait time, then the
        /// tolerances. The spot cal keeps the first four (with the tolerance chosen for the band
        /// as Tol_iq_gain) in an array of four.
        /// </summary>
        public enum CalConstsOrder
        {
            Period,
            Avgs,
            Wait_time_ms,
            Tol_iq_gain,
            Tol_iq_lb,
            Tol_iq_mid
        }

        /// <summary>
        /// Enum to index the IQ attenuator cal arrays as CalculateIQMGain reads them: the fine DAC
        /// offset, the fine DAC codes per gain latch LSB, then the corrections of gain latch bits
        /// 0 to 5 (bit 4 is the reference, Kf = 0)
        /// </summary>
        public enum IqAttnCalOrder
        {
            K0,
            K6,
            K5,
            K4,
            K3,
            K2,
            Kf,
            K1
        }

        #endregion

    }

}
