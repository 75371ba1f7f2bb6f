using System;
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(520, "FM PM Out-Of-Band Cal", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.AdjustPointsFailed)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class FMPMOutOfBandCal : PsgAdjustmentBase
    {
        #region Member Variables
        private const string mTestName = "FM/PM Out-Of-Band Cal";
        private const string mYOConstCalArrayName = "FREQ YO CONST";
        private const string mYOFMGainCalArrayName = "ANALOG YO FM GAIN TRIM";
        private const double mFuncGenDesired_vrms = 0.7071;
        /// <summary>
        /// -999 is the value the analyzer returns when it cannot find the peaks. Readings are
        /// compared against it exactly.
        /// </summary>
        private const double mBadPSAReadValue = -999;

        /// <summary>
        /// This is the levelling tolerance in Vrms, about 0.03% of 0.7071. Setup may widen it to
        /// 0.0004.
        /// </summary>
        private double mTolerance = 0.0002;  //Vrms

        #region Resources

        [Resource(ResourceKind.Interface, "FuncGen", true)]
        private IFunctionGenerator mFg;

        [Resource(ResourceKind.Interface, "ModulationAnalyzer", true)]
        private IAnalogModulationAnalyzer mAnalogModulationAnalyzer;
        
        [Resource(ResourceKind.Interface, "DMM", true)]
        private IDigitalMultiMeter mDmm;
        

        #endregion

        private DmmCorrectedFunctionGenerator mFunctionGenerator;
        private List<double> mYoConstArray;
        private List<double> mYoFmGainArray;

        #endregion

        public FMPMOutOfBandCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        // need this parameterless constructor to support VisAdj legacy code
        // because it was unable to instantiate with the container parameter
        public FMPMOutOfBandCal()
        {
        }

        protected override void  UserAssemble()
        {
            base.UserAssemble();

            // The three instruments are fetched as required submodules before setup uses them.
            mAnalogModulationAnalyzer = (IAnalogModulationAnalyzer)SubmoduleService.GetSubmodule(this, "ModulationAnalyzer", typeof(IAnalogModulationAnalyzer), true);
            mFg = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator), true);
            mDmm = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);

		}

        protected override void UserSetup()
        {
            base.UserSetup();

			// Wraps the function generator with the multimeter so that ResolveVoltage can level it
			// against the meter reading.
			mFunctionGenerator = new DmmCorrectedFunctionGenerator(mFg, mDmm);

            // Perform Power on Preset
            mDut.PowerOnPreset();
            mDut.WriteDevice("DIAG:FILE:UNLOCK MSUS_TRUE");
			bool isKeyfileEnabled = false;

			// isKeyfileEnabled is always false here, so this latch write never runs.
			if (!mDut.OptionPresent("UNJ") && isKeyfileEnabled)
			{
				mDut.WriteLatch("REF: LEXTERNAL_OVERRIDE", 1);
			}

            // Perform Instrument Reset
            mDut.Reset();

            if (mDut.OptionPresent("H43"))
      {
          mDut.WriteDevice("AM:SOUR INT1");
          mDut.WriteDevice("AM:MODE NORM");
          mDut.WriteDevice("FM:SOUR INT1");
          mDut.WriteDevice("PULM:SOUR INT");
          mDut.WriteDevice("POW:ALC:SEAR OFF");
          mDut.WriteDevice("TRIG:SLOP POS");
          mDut.WriteDevice("AM:POL NORM");
          mDut.WriteDevice("OUTP:SETT:POL NORM");
          mDut.WriteDevice("OUTP:SETT:RFOF NORM");
      }

            // handle the UNT and 67x and EXT 1 EXT 2 ADJ
            bool isUntOrSixtySeries = false;
            bool externalAdj = true;
            bool lowVdc = true;
            bool limitLp = true;

            bool isSixtySeries = false;
            // Model matching is a case-insensitive substring search. Any model string containing
            // 67 or 57C gets the extra external-input handling.
            string modelStr = mDut.ModelNumber.ToUpper();

            if (mDut.OptionPresent("UNT"))
            {
                isUntOrSixtySeries = true;
            }

            if (modelStr.IndexOf("67") != -1)
            {
                // 67xxx
                isUntOrSixtySeries = true;
                isSixtySeries = true;
            }

            if (modelStr.IndexOf("57C") != -1)
            {
                isUntOrSixtySeries = true;
            }

            mDut.Frequency_MHz = 100;
            mDut.AttenHoldState = false;

            // externalAdj is always true, so without option 1E1 the level is -20 dBm. In every
            // case it is overwritten with 0 dBm before the adjustment starts.
            if (externalAdj && !mDut.OptionPresent("1E1"))
            {
                mDut.Amplitude_dBm = -20;
            }
            else
            {
                if (lowVdc)
                {
                    mDut.Amplitude_dBm = -110;
                }
                else if (limitLp)
                {
                    mDut.Amplitude_dBm = -135;
                }
            }


            // 'if using the 67 series do this
            // 'during the adj we need to get the generate DC so we set the ext_2_50_ohms in the same
            // 'way as if "from std ext hi adj"
            if (externalAdj && isUntOrSixtySeries)
            {
                // The 50-ohm latches on both external inputs are set so the adjustment can
                // generate DC, as in the standard external high adjustment.
                mDut.WriteLatch("AMG: EXT1_50_OHMS_H", 1);
                mDut.WriteLatch("AMG: EXT2_50_OHMS_H", 1);
            }

            if (externalAdj == false || isUntOrSixtySeries)
            {
                mDut.WriteDevice(":AM1:STAT 0");
                mDut.WriteDevice(":AM2:STAT 0");
                mDut.WriteDevice(":FM1:STAT 0");
                mDut.WriteDevice(":FM2:STAT 0");
                mDut.WriteDevice(":PM1:STAT 0");
                mDut.WriteDevice(":PM2:STAT 0");
            }

            if (isSixtySeries)
            {
                mDut.WriteDevice("SOUR:AM:WID:STAT OFF");
                mDut.WriteLatch("IQM: OFFSET_CAL_ON_L", 1);
                mDut.WriteDevice(":SOUR:DM:STAT OFF");
            }

            if (externalAdj == false || isUntOrSixtySeries)
            {
                mDut.WriteDevice(":LFO:STAT 0");
                mDut.WriteDevice(":PULM:STAT 0");
            }

            mDut.AlcOpen = false;

            // "OUTP ON"
            mDut.RFState = true;

            // The output is set to 0 dBm at 1000 MHz, and the analyzer below is centred on the
            // same 1000 MHz.
            mDut.Amplitude_dBm = 0;

            // Start adjust
            mDut.Frequency_MHz = 1000;

            if (externalAdj)
            {
                mDut.WriteLatch("AMG: EXT1_50_OHMS_H", 1);
            }
            else
            {
                mDut.WriteLatch("REF: EXT1_50_OHMS_H", 1);
            }

            mAnalogModulationAnalyzer.InitializeReceiver("FM");
            //FM Demod Freq Setup
            mAnalogModulationAnalyzer.SetCenterFrequency(1000);
            // FM Continuous Amplitude Range
            mAnalogModulationAnalyzer.SetupAmplitudeRange(0);

            // The corrected generator is reset before use so levelling starts from a known state.
            mFunctionGenerator.Reset();
            //initialize function generator
            mFunctionGenerator.WaveformType = "Sine";


            // (1) Read Cal array for "FREQ YO CONST"
            mYoConstArray = GetCalArrayForReadWrite(mYOConstCalArrayName);
            // Element 4 of the oscillator constant table is seeded with 0.6. The out-of-band loop
            // then scales it multiplicatively, so this starting value sets the scale of every
            // later correction.
            mYoConstArray[4] =0.6;
            mDut.WriteCal(mYOConstCalArrayName, 4, mYoConstArray[4]);

            // (2) Read Cal Array for "ANALOG YO FM GAIN TRIM"
            mYoFmGainArray = GetCalArrayForReadWrite(mYOFMGainCalArrayName);

            // Every gain trim entry is reset to 1 before the loops run. Entries 0, 1 and 2 are
            // then scaled by measured ratios, so a leftover trim would compound with the new ones.
            for (int i = 0; i < mYoFmGainArray.Count; i++)
            {
                mYoFmGainArray[i] = 1;
                mDut.WriteCal(mYOFMGainCalArrayName, i, mYoFmGainArray[i]);
            }
            
            // The looser 0.0004 Vrms tolerance only applies to the wide and out-of-band levelling.
            // The normal PM cal always passes 0.0004 explicitly.
            if (mDut.ProductVintage == PsgProductVintageEnum.PSG1 && mDut.OptionPresent("H18"))
            {
                //For H18 options, the function generator is only flat to about .1%, and will need to be adjusted down
                mTolerance = .0004;
            }    

            // Errors raised by the preset, latch and cal writes above are cleared so they are not
            // charged to the run.
            mDut.ClearErrorQueue();
		}
        #region Cleanup
        protected override void UserCleanup()
        {
            // The instrument is reset so the modulation and latch states set during the run do not
            // stay active after the cal.
            mDut.Reset();
            mFunctionGenerator.Reset();

            mAnalogModulationAnalyzer.CleanupRecieverSettings();
            base.UserCleanup();

        }
        #endregion
    #region Run
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // This algorithm takes no run arguments, and any supplied ones are rejected.
            if (vars != null && vars.Length > 0)
                throw new Exception(String.Format("Unexpected arguments passed to run method for " + mTestName));

            bool success = PerformFMPMOutOfBandCal();
            UpdateStatus(success);

            return Status;
        }
        #endregion

        #region Util Functions

        /// <summary>
        /// Wide PM runs first, then normal PM, then out-of-band. Each stage only runs if the one
        /// before succeeded, so a failure leaves the cal values from the earlier stages already
        /// written.
        /// </summary>
        private bool PerformFMPMOutOfBandCal()
        {
            bool success = PerformAltPmWideCal();
            
            if (success)
            {
                success = PerformAltPmNormalCal();
            }

            if (success)
            {
                success = PerformAltOBCal();
            }
            
            return success;
        }

        private bool PerformAltOBCal()
        {
            double actualVrms = 0;
            double funcGenFreq = 100;
            string errmsg="";

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Performing Out of Band Calibration");

            mFunctionGenerator.WaveformFrequency_kHz = 30.0;

            // Levels the generator to 0.7071 Vrms at 30 kHz using the multimeter. If levelling
            // fails, the stage stops before any cal value is changed.
            if (mFunctionGenerator.ResolveVoltage(mFuncGenDesired_vrms, mTolerance, out actualVrms) == false)
                return false;

            //' use the value we measured to drive the unit
            double AltPmWideRefVrms = mFunctionGenerator.WaveformAmplitude_Vrms;
            

            //*** OFFSET THE BANDS ***

            // set up 100kHz dev with 30kHz reference
            mDut.WriteDevice(":PM1:STAT 0");
            mDut.WriteDevice(":SOUR:FM1:SOUR EXT1");
            mDut.WriteDevice(":SOUR:FM1:EXT1:COUP AC");
            mDut.WriteDevice(":SOUR:FM1:STAT ON");
            // funcGenFreq is used here as the FM deviation in kHz (100), not as a generator
            // frequency.
            mDut.WriteDevice(":SOUR:FM1:DEV " + funcGenFreq + " KHZ");
            mDut.WriteDevice(":SOUR:FM:STAT 1");
            MiscUtils.sleep(500);

            // set up SA to measure 100kHz dev with 30kHz reference
            mAnalogModulationAnalyzer.SetupFMDemod(30.0 , funcGenFreq);
                                

            // meaure dev this freq/dev
            double FreqVsPMDevOffset30kHzAt100kDev_Hz_fn = mAnalogModulationAnalyzer.MeasureFMDeviation_kHz();   //kHz

            // now change the distortion reference to be 200Hz
            mFunctionGenerator.WaveformFrequency_kHz = .2;


            // need to set FUNC GEN Output
            if (mFunctionGenerator.ResolveVoltage(mFuncGenDesired_vrms, mTolerance, out actualVrms) == false)
                return false;

           
            //' use the value we measured to drive the unit
            double IbRefVrms = mFunctionGenerator.WaveformAmplitude_Vrms;


            // now change the Mod source frequency to be 150kHz
            mFunctionGenerator.WaveformFrequency_kHz = 150;

            // at the new FREQ need to set FUNC GEN Output
            if (mFunctionGenerator.ResolveVoltage(mFuncGenDesired_vrms, mTolerance, out actualVrms) == false)
                return false;

            
            //'use the value we measured to drive the unit
            double Ref150kHzVrms = mFunctionGenerator.WaveformAmplitude_Vrms;

                   
            
            
            // -----------------------------------------------
            // Set Analog Signal Analyzer to read function generator at 150kHz
            //this will be compared against 30Khz soouce and (hopefully) match because they are frequency agile in this range
            

            MiscUtils.sleep(100);
            mAnalogModulationAnalyzer.SetupFMDemod(150.0 , funcGenFreq);
      
                
            // Read FM dev
            double FreqVsPMDevOffset150kHzAt100kDev_Hz_Ib = mAnalogModulationAnalyzer.MeasureFMDeviation_kHz();   //kHz

            // Up to 11 passes (i = 0..10). The last pass returns false if still outside the 0.3 kHz
            // window, so a successful break is the only way to reach the final return true.
            for (int i = 0; i <= 10; i++)
            {//count the number of attempts

                // Scales the stored oscillator constant by the 30 kHz over 150 kHz deviation
                // ratio. For example, 99 kHz read at 30 kHz and 110 kHz read at 150 kHz give 0.9,
                // so a stored 0.6 becomes 0.54. A zero reading at 150 kHz would divide by zero and
                // write Infinity or NaN to the instrument.
                double ProportionalValue = FreqVsPMDevOffset30kHzAt100kDev_Hz_fn/FreqVsPMDevOffset150kHzAt100kDev_Hz_Ib;
                double tempVar = mYoConstArray[4];
                tempVar *= ProportionalValue;
                mYoConstArray[4] = tempVar;
                mDut.WriteCal(mYOConstCalArrayName, 4, mYoConstArray[4]);
                
                // FM is switched off and back on so the instrument picks up the new constant
                // before the next reading.
                mDut.WriteDevice(":FM:STAT 0");
                mDut.WriteDevice(":FM:STAT 1");
                

                //IB MEAS
                //Return them
                mFunctionGenerator.WaveformFrequency_kHz = 30;
                // The amplitudes levelled before the loop are reused here instead of levelling
                // again with the multimeter, so each band is driven at the level measured for it.
                mFunctionGenerator.WaveformAmplitude_Vrms = AltPmWideRefVrms;
            
                //fn meas
                MiscUtils.sleep(100);
                mAnalogModulationAnalyzer.SetupFMDemod(30 , funcGenFreq); 
                FreqVsPMDevOffset30kHzAt100kDev_Hz_fn = mAnalogModulationAnalyzer.MeasureFMDeviation_kHz();   //kHz

                mFunctionGenerator.WaveformFrequency_kHz = 0.2;
                mFunctionGenerator.WaveformAmplitude_Vrms = IbRefVrms;

                MiscUtils.sleep(100);
                mAnalogModulationAnalyzer.SetupFMDemod(0.2 , funcGenFreq); 
                //' FN TEST
                double FreqVsPMDevOffsetIbRef_Hz_fn = mAnalogModulationAnalyzer.MeasureFMDeviation_kHz();   //kHz


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal," numTries=" + (i+1) + ", Meas_dev_fn=" + FreqVsPMDevOffset30kHzAt100kDev_Hz_fn + ", Meas_dev_ib=" + FreqVsPMDevOffsetIbRef_Hz_fn);
                //Calculate a Kgx
                
                ProportionalValue = FreqVsPMDevOffsetIbRef_Hz_fn / FreqVsPMDevOffset30kHzAt100kDev_Hz_fn;
                // Element 0 of the gain trim is scaled by the 200 Hz over 30 kHz deviation ratio.
                // The result is only stored by the WriteCal below.
                double yoFmGain0Tmp = mYoFmGainArray[0];
                yoFmGain0Tmp *= ProportionalValue;
                mYoFmGainArray[0] = yoFmGain0Tmp;
                
                
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal," Kgx=" + yoFmGain0Tmp);

                //Verify
                mDut.WriteCal(mYOFMGainCalArrayName , 0 , mYoFmGainArray[0]);
                 
                mFunctionGenerator.WaveformFrequency_kHz = 30;
                mFunctionGenerator.WaveformAmplitude_Vrms = AltPmWideRefVrms;
            
                //Now redo fm meas at 30 kHz and 150 kHz
                MiscUtils.sleep(100);
                mAnalogModulationAnalyzer.SetupFMDemod(30 , funcGenFreq);
                FreqVsPMDevOffset30kHzAt100kDev_Hz_fn  = mAnalogModulationAnalyzer.MeasureFMDeviation_kHz();   //kHz
                
                mFunctionGenerator.WaveformFrequency_kHz = 150;
                // This is the 150 kHz levelled amplitude.
                mFunctionGenerator.WaveformAmplitude_Vrms = Ref150kHzVrms;

                MiscUtils.sleep(100);
                mAnalogModulationAnalyzer.SetupFMDemod(150 , funcGenFreq); 
                FreqVsPMDevOffset150kHzAt100kDev_Hz_Ib = mAnalogModulationAnalyzer.MeasureFMDeviation_kHz();   //kHz
                
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal," numTries=" + (i+1) + ", Meas_dev_fn=" + FreqVsPMDevOffset30kHzAt100kDev_Hz_fn + ", Meas_dev_yo=" + FreqVsPMDevOffset150kHzAt100kDev_Hz_Ib);
                
                //check if it's done: not tolerance, really just inner percent
                if (Math.Abs(FreqVsPMDevOffset30kHzAt100kDev_Hz_fn - FreqVsPMDevOffset150kHzAt100kDev_Hz_Ib) < 0.3  &&  Math.Abs(FreqVsPMDevOffsetIbRef_Hz_fn - FreqVsPMDevOffset30kHzAt100kDev_Hz_fn) < 0.3)
                {
                    // if the SA was unable to find peaks or the value is -999 report error.
                    if (FreqVsPMDevOffsetIbRef_Hz_fn == mBadPSAReadValue || FreqVsPMDevOffset30kHzAt100kDev_Hz_fn == mBadPSAReadValue || FreqVsPMDevOffset150kHzAt100kDev_Hz_Ib == mBadPSAReadValue)
                    {
                        LoggingUtils.logErrorMessage("PerformAltPmWideCal()", "Unable to align the FM bands together due to bad SA readings.");
                        return false;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal," Cal succeeded");
                    break;//exit the for loop
                }
                else if (i >= 10)
                {
                    errmsg = "Unable to align the FM bands together. Max tries exceeded.";
                    LoggingUtils.logErrorMessage("PerformAltOBCal()", errmsg);
                    return false;
                }
            }
            return true;
        }


        private bool PerformAltPmNormalCal()
        {
            double actualVrms = 0;
            double funcGenFreq = 30;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,("Performing PM Normal Calibration"));

            // set up 30kHz with .3 ref

            mFunctionGenerator.WaveformFrequency_kHz = 30.0;

            //.0004/.7071==0.0005 to .0005/.7071===0.0007
            
               
            if (mFunctionGenerator.ResolveVoltage(mFuncGenDesired_vrms, .0004, out actualVrms) ==false)
                return false;

            //'use the value we measured to drive the unit
            double AltPmNormRefVrms = mFunctionGenerator.WaveformAmplitude_Vrms;

            mDut.WriteDevice(":FM1:STAT 0");
            mDut.WriteDevice(":SOUR:PM1:SOUR EXT1");
            mDut.WriteDevice(":SOUR:PM1:EXT1:COUP AC");
            mDut.WriteDevice(":SOUR:PM1:STAT ON");
            mDut.WriteDevice("SOUR:PM1:BWID NORM");
            // Normal band uses 10 rad deviation, matching the 10 rad expected by the demodulator
            // in the loop below.
            mDut.WriteDevice(":SOUR:PM1:DEV " + 10);
            mDut.WriteDevice(":SOUR:PM:STAT 1");

            MiscUtils.sleep(500);

            // now change the distortion reference to be .3kHz
            mFunctionGenerator.WaveformFrequency_kHz = .3;
               
 
            if (mFunctionGenerator.ResolveVoltage(mFuncGenDesired_vrms, .0004, out actualVrms) == false)
                return false;

            //'use the value we measured to drive the unit
            double IbRefVrms = mFunctionGenerator.WaveformAmplitude_Vrms;

            MiscUtils.sleep(100);

            
            // # RUN PM Normal Cal
            for (int i = 0; i <= 25; i++)
            {
                //Set SA to read 30kHz // set synth to 30kHz
                mFunctionGenerator.WaveformFrequency_kHz = 30;
                mFunctionGenerator.WaveformAmplitude_Vrms = AltPmNormRefVrms;

                // return them
                MiscUtils.sleep(150);

                //Update PM Demod freq here
                mAnalogModulationAnalyzer.SetupPMDemod(funcGenFreq, 10.0);

                MiscUtils.sleep(250);

                //Pm dev at this freq/dev
                double Meas_dev_fn = mAnalogModulationAnalyzer.MeasurePMDeviation_rad();

                //Set Scope to read function generator at .3kHz
                mFunctionGenerator.WaveformFrequency_kHz = .3;
                mFunctionGenerator.WaveformAmplitude_Vrms = IbRefVrms;

                MiscUtils.sleep(150);
                mAnalogModulationAnalyzer.SetupPMDemod(.3 , 10);

                MiscUtils.sleep(250);

                double Meas_dev_ib = mAnalogModulationAnalyzer.MeasurePMDeviation_rad();
                
                
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,("" 
                   + " numTries=" 
                   + (i + 1) 
                   + ", Meas_dev_fn=" 
                   + Meas_dev_fn 
                   + ", Meas_dev_ib=" 
                   + Meas_dev_ib));
                
                //Readings that were measured could be -999 which means the SA could not find the peaks.
                
                //functions ratio part
                double tmp1 = Meas_dev_ib / Meas_dev_fn;
                double yoFmGain1Tmp = mYoFmGainArray[1];
                yoFmGain1Tmp *= tmp1;
                mYoFmGainArray[1] = yoFmGain1Tmp;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,(" Kgx=" + yoFmGain1Tmp));

                //VERIFY
                mDut.WriteCal(mYOFMGainCalArrayName , 1 , mYoFmGainArray[1]);
                

                mDut.WriteDevice(":PM:STAT 0");
                mDut.WriteDevice(":PM:STAT 1");

                // Waits for the instrument to finish the PM restart before the next pass changes
                // the generator.
                mDut.OperationComplete();

                //% difference must be less than this ==0.5%
                if (Math.Abs(Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib < .005)
                {
                    // if the SA was unable to find peaks or the value is -999 report error.
                    if (Meas_dev_ib == mBadPSAReadValue|| Meas_dev_fn == mBadPSAReadValue)
                    {
                        LoggingUtils.logErrorMessage("PerformAltPmWideCal()", "Unable to align the PM bands together due to bad SA readings.");
                        return false;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,(" Cal succeeded"));
                    break;//exit the for loop
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"" 
                    + "(Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib = "
                    + ((Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib));

                //checking if we made more than 25 tries... and quitting
                if (i >= 25)
                {
                    LoggingUtils.logErrorMessage("PerformAltPmNormalCal()", "Unable to align the PM bands together. Max tries exceeded");
                    return false;
                }
            }
            return true;
        }


        private bool PerformAltPmWideCal()
        {
            double actualVrms = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"Performing PM Wide Band Calibration");

            mFunctionGenerator.WaveformFrequency_kHz = 30.0;
                                        
            if (mFunctionGenerator.ResolveVoltage(mFuncGenDesired_vrms, mTolerance, out actualVrms) == false)
                return false;
            
        
            double AltPmWideRefVrms = mFunctionGenerator.WaveformAmplitude_Vrms;

            mDut.WriteDevice(":FM1:STAT 0");
            mDut.WriteDevice(":SOUR:PM1:SOUR EXT1");
            mDut.WriteDevice(":SOUR:PM1:EXT1:COUP AC");
            mDut.WriteDevice(":SOUR:PM1:STAT ON");

            mDut.WriteDevice("SOUR:PM1:BWID HIGH");
            // Wide band uses 1 rad deviation, matching SetupPMDemod(…, 1.0) in the loop.
            mDut.WriteDevice(":SOUR:PM1:DEV " + 1.0);

            mDut.WriteDevice(":SOUR:PM:STAT 1");
            
            MiscUtils.sleep(500);

            // now change the distortion reference to be 300Hz
            mFunctionGenerator.WaveformFrequency_kHz = .3;

            // need to set FUNC GEN Output
            

            
            if (mFunctionGenerator.ResolveVoltage(mFuncGenDesired_vrms, mTolerance, out actualVrms) ==false)
                return false;

            //use the value we measured to drive the unit
            double IbRefVrms = mFunctionGenerator.WaveformAmplitude_Vrms;
                          
            MiscUtils.sleep(100);


            
            // Up to 19 passes (i = 0..18). The last pass returns false if the bands have not met.
            for (int i = 0; i <= 18; i++)
            {
                //This sets the SA to read the 30kHz signal generator frequency. at 0 peak deviation
                mFunctionGenerator.WaveformFrequency_kHz = 30.0;
                mFunctionGenerator.WaveformAmplitude_Vrms = AltPmWideRefVrms;
                
                MiscUtils.sleep(100);

                mAnalogModulationAnalyzer.SetupPMDemod(30.0 , 1.0);
                double Meas_dev_fn = mAnalogModulationAnalyzer.MeasurePMDeviation_rad();   //Rad

                //**********************************************************************************************
                mFunctionGenerator.WaveformFrequency_kHz = 0.3;
                mFunctionGenerator.WaveformAmplitude_Vrms = IbRefVrms;
                
                MiscUtils.sleep(100);

                //needed so can go below 2kHz
                mAnalogModulationAnalyzer.SetupPMDemod(0.3 , 1.0); 
                double Meas_dev_ib = mAnalogModulationAnalyzer.MeasurePMDeviation_rad(); //rad

                //*********************************************
                //
                //------external source freq set to modulation frequency----------------
                //
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal," numTries=" + (i+1) + ", Meas_dev_fn=" + Meas_dev_fn + ", Meas_dev_ib=" + Meas_dev_ib);

                //functions ratio
                double ratio = Meas_dev_ib / Meas_dev_fn;
                double yoFmGain2Tmp = mYoFmGainArray[2];
                yoFmGain2Tmp *= ratio;
                mYoFmGainArray[2] = yoFmGain2Tmp;
                
                //adjust cals
                mDut.WriteCalArray(mYOFMGainCalArrayName, mYoFmGainArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal," Kgx=" + yoFmGain2Tmp);

                mDut.WriteDevice(":PM:STAT 0");
                mDut.WriteDevice(":PM:STAT 1");

                //are dev differences < 0.5%
                if (Math.Abs((Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib) < 0.005)
                {
                    //if the SA was unable to find peaks or the value is -999 report error.
                    if (Meas_dev_ib == mBadPSAReadValue || Meas_dev_fn == mBadPSAReadValue)
                    {
                        LoggingUtils.logErrorMessage("PerformAltPmWideCal()", "Unable to align the PM bands together due to bad SA readings.");
                        return false;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"(Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib = " + ((Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal," Cal succeeded");
                    break;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"(Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib = " + ((Meas_dev_ib - Meas_dev_fn) / Meas_dev_ib));

                if (i >= 18)
                {
                    LoggingUtils.logErrorMessage("PerformAltPmWideCal()", "Unable to align the PM bands together. Max tries exceeded.");
                    return false;
                }
            }
            return true;
        }

        #endregion  

    }
}
