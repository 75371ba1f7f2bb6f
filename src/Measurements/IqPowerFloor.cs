using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.PsgCalibration;
using System.ComponentModel;

using System;
using System.Collections.Generic;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using System.ComponentModel.Design;
using Agilent.TMDeveloper.ComponentModel.Common.FrameworkProvided;
using Agilent.TMDeveloper.ComponentModel.Errors;
using Agilent.TMDeveloper.ComponentModel.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Validation;
using Agilent.Etms.MeasurementDrivers.Interfaces.ExceptionManager;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(180, "IQ Power Floor Cal")]
    [DesignerCategory("Code")]
    public class IqPowerFloor : PsgAdjustmentBase
    {
        [Resource(ResourceKind.Submodule, "LF_PAD", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.LowBand")]
        private IPowerSensor mLFSensor;
        
        [Resource(ResourceKind.Submodule, "MM", true, "Requestor.AdjustmentBand == Agilent.CalTest.Modules.PsgCalibration.Measurements.AdjustmentBandEnum.HighBand")]
        private IPowerSensor mHBSensor;

        private IPowerSensor mPowerSensor;

        [Resource(ResourceKind.Submodule, "FuncGen", false)]
        private IFunctionGenerator mModSource;
        
        private List<double> mIQPowerFloorFreqIndexArray; // List
        private List<double> mIQPowerFloorArray;
        private string mTestName = "IQ POWER FLOOR CALIBRATION";
        private bool mPassStatus = true;

        #region Component Members

        /// <summary>
        /// Default constructor, for use by the TmFramework.
        /// </summary>
        public IqPowerFloor(IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Default constructor, for use by the Gondor UI or other subclasses.
        /// </summary>
        public IqPowerFloor()
        {
        }

		/// <summary>
		/// Resolves the sensor lazily, so it is valid even if accessed before UserAssemble has run.
		/// </summary>
		protected IPowerSensor PowerSensor
		{
			get 
            {
				// We can safely call this more than once
				// since it will only do the real work the first time
				GetPowerSensor();

				return mPowerSensor;
			}
		}

        private void GetPowerSensor()
        {
            // Selects the sensor only once. Later calls return the cached one even if
            // AdjustmentBand has changed.
            if (mPowerSensor == null)
            {
                switch (AdjustmentBand)
                {
                    case AdjustmentBandEnum.HighBand:
                        mHBSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "MM", typeof(IPowerSensor));
                        mPowerSensor = mHBSensor;
                        break;
                    // Any band other than HighBand uses the LF_PAD sensor.
                    default:
                        mLFSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor));
                        mPowerSensor = mLFSensor;
                        break;
                }

            }
        }

        /// <summary>
        /// TMFramework Assemble method.  Gets references to resources.
        /// </summary>
        protected override void UserAssemble()
        {
			// Do any standard Assemble() runtime setup that the base class needs
            base.UserAssemble();

			// GetPowerSensor may be called more than once
			GetPowerSensor();

            mModSource = (IFunctionGenerator) SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator));

        }

        /// <summary>
        /// TMFramework Setup method.
        /// <para>Resource items are reset, the cal arrays are read and the DUT is initialized.</para>
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            PowerSensor.Reset();
            PowerSensor.OperationComplete();

            // Read here, before the run, because GetStartFreqIndex and CalibrateIQPowerFloor index
            // these lists directly.
            mIQPowerFloorFreqIndexArray = GetCalArrayForRead("IQ PWR TGT INDEX"); // List
            mIQPowerFloorArray = GetCalArrayForReadWrite("IQ PWR FLOOR"); // List
            
            // setting the triggermode to use delay
            PowerSensor.TriggerMode = "WithDelay";

            // Must come after the sensor reset and before IqFwCalNarrowBand, since the preset
            // clears the DUT state that the firmware cal then relies on.
            InitializeDut();

            // for 3rd and later gen IQ modulator need to adjust the IQ_T_ADJ
            if (AdjustmentBand == AdjustmentBandEnum.HighBand)
            {
                // The narrowband firmware cal runs only for HighBand, option 544, digital units of
                // the P3203 or P9210 vintage. UserCleanup restores I/Q defaults under exactly the
                // same condition.
                if (mDut.OptionPresent("544") && mDut.IsDigital)
                {
                    if (mDut.ProductVintage == PsgProductVintageEnum.P3203 || mDut.ProductVintage == PsgProductVintageEnum.P9210)
                    {
                        IqFwCalNarrowBand();
                    }
                }
            }

            mModSource.Reset();
            mModSource.OperationComplete();
        }

        private void IqPowerFloorUserRun(object[] vars)
        {
            string myMarker;
            string iqPeForFloorName;
            int startFreqIndex;
            double maxFreq;
            double setFreq_MHz;
            int digLevelIndodBm = 16; // fixed at 16dBm

            List<Object[]> iqPowerFloorList = new List<object[]>();
            // A caller-supplied vars array is used as the single band marker, and its first
            // element must contain "LB" or "HB". With null vars, the marker comes from
            // AdjustmentBand.
            if (vars != null)
            {
                iqPowerFloorList.Add(vars);
            }
            else
            {
                if (AdjustmentBand == AdjustmentBandEnum.LowBand)
                {
                    iqPowerFloorList.Add(new object[] { "LB IQ POWER FLOOR" });
                }
                else if (AdjustmentBand == AdjustmentBandEnum.HighBand)
                {
                    iqPowerFloorList.Add(new object[] { "HB IQ POWER FLOOR" });
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3, "This band" + AdjustmentBand + "is not supportable");
                    throw new Exception("Invalid band for " + mTestName);
                }
            }

            foreach (Object[] varlist in iqPowerFloorList)
            {
                myMarker = Convert.ToString(varlist[0]);
                iqPeForFloorName = "IQ PWR FLOOR";
                if (myMarker.Contains("LB"))
                {
                    startFreqIndex = GetStartFreqIndex("LB");
                    // maxFreq is in Hz. For example, a 6000 MHz instrument gives min(3.2e9, 6.0e9)
                    // = 3.2e9 Hz for LB.
                    maxFreq = Math.Min(3200000000.0, mDut.MaxFrequency_MHz * 1000000.0); // in Hz
                    setFreq_MHz = 200; // 200MHz
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3, "Calibrating LB IQ Power Floor");
                }
                else if (myMarker.Contains("HB"))
                {
                    startFreqIndex = GetStartFreqIndex("HB");
                    // HB is capped at 20 GHz. For example, a 13000 MHz instrument gives 1.3e10 Hz.
                    maxFreq = Math.Min(20000000000.0, mDut.MaxFrequency_MHz * 1000000.0); // in Hz
                    setFreq_MHz = 1000; // 1000MHz
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3, "Calibrating HB IQ Power Floor");
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3, "This band" + AdjustmentBand + "is not supportable");
                    throw new Exception("Invalid band for " + mTestName);
                }
                // force v to 75%
                mDut.Frequency_MHz = setFreq_MHz;
                // Sets the vernier before the level so that the 16 dBm setting is made with the
                // vernier at V_HIGH.
                mDut.SetVernier((VernierLevelEnum)1); // set V_HIGH
                mDut.Amplitude_dBm = digLevelIndodBm;
                CalibrateIQPowerFloor(iqPeForFloorName, startFreqIndex, maxFreq);
            }
        }
        /// <summary>
        /// Tmframework Run method.
        /// </summary>
        /// <param name="vars">Normally null.  </param>
        /// <returns>PrimaryOutcome </returns>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // A failed narrowband I/Q cal in UserSetup has already cleared mPassStatus. In that
            // case the measurement is skipped and the outcome is Fail.
            if (mPassStatus)
            {
                IqPowerFloorUserRun(vars);
            }

            UpdateStatus(mPassStatus);
            if (mPassStatus)
                Status = PrimaryOutcome.Pass;
            else
                Status = PrimaryOutcome.Fail;

            return Status;
        }

        /// <summary>
        /// Narrowband cal to Set I/Q adjust T_ADJUST values.
        /// This needs to be 3rd and later ESG
        /// </summary>
        private void IqFwCalNarrowBand()
        {            
            double estTime = 12;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L1, "FW IQ CAL Narrow Band, it might take up to " + estTime + " Minutes");            
            mDut.WriteDevice(":CAL:IQ:STAR 100 kHz");
            mDut.WriteDevice(":CAL:IQ:STOP 20 GHz");            
            
            // @IQ:CAL and save to default
            try
            {
                mDut.WriteDevice(":CAL:IQ");
            }
            catch (Exception ex)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L1, ex.Message);
                mPassStatus = false;
            }

            // Waits up to 1,200,000 ms (20 minutes) for the firmware I/Q cal. The pass status is
            // re-evaluated from the instrument's cal result only when completion is reported
            // within that time. Otherwise it keeps whatever the try/catch above left.
            if (mDut.OperationComplete(1200000))  // takes less than 10 minutes in Dev
            {
                mPassStatus = !PsgUtilities.IqFwCalFailed(mDut);
            }
            // The save-to-default step only runs when the firmware cal passed, so a failed cal is
            // not stored as the instrument default.
            if (mPassStatus)
            {
                double estTime1 = 30;

                mDut.WriteDevice("DIAG:BLOCK:IQ:CAL 21,1");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L1, "FW IQ CAL Narrow Band Save to Default, It might take up to " + estTime1 + " Seconds");
                mDut.OperationComplete(30000);
            }
        }
        /// <summary>
        /// Cleanup method.
        /// </summary>

        protected override void UserCleanup()
        {
            // Below if for third and later gen
            // Set the I/Q T_ADJUST to 50
            // Otherwise the I/Q floor adjustment unprecedently overwritten those value written by IqFwCalNarrowBand();

            if (AdjustmentBand == AdjustmentBandEnum.HighBand)
            {
                if (mDut.OptionPresent("544") && mDut.IsDigital)
                {
                    if (mDut.ProductVintage == PsgProductVintageEnum.P3203 || mDut.ProductVintage == PsgProductVintageEnum.P9210)
                    {
                        mDut.WriteDevice(":CAL:IQ:DEF");
                        mDut.OperationComplete();
                    }
                }
            }

            // Resets the DUT after the I/Q defaults are restored, so the external DM source and IQ
            // attenuation set in InitializeDut are not left active.
            mDut.Reset();
            mModSource.Reset();
            mModSource.OperationComplete();
            base.UserCleanup();
        }

        /// <summary>
        /// Private method to calibrate the IQPowerFloor
        /// </summary>
        /// <param name="iQPowerFloorArrayName">
        /// Name of Cal array being read or written.
        /// </param>
        private void CalibrateIQPowerFloor(string iQPowerFloorArrayName, int startFreqIndex, double maxFreq)
        {
            // Measure the IQ Modulation power floor.
            int ACOut = 7;            		    // ESG output power after AC out port in dBm
            int WaveFrequencykHz = 100;
            // 7 dBm gives 10^0.7 ≈ 5.012 (mW). Then sqrt(5.012 / 20) ≈ 0.5006 Vrms is programmed
            // as the sine amplitude.
            double ACOut_watt_lin = Math.Pow(10, ACOut / 10.0);
            double ACOut_Vrms = Math.Sqrt(ACOut_watt_lin / 20);
            int IQioPowerSetting = 6;          // ESG default digital output power
            // Must match the DM:IQAT 25.5 written in InitializeDut, because the floor is computed
            // from this value rather than read back.
            double DigitalAttenuation = 25.5;  // Digital attenuation setting during the IQ power floor measurement
            double IQPowerFloor = 0;            // difference between ACOUT_dBm and actualPower + IQioPowerSetting.
            double Vernier_dB;                  // Vernier dB
            // Read once before the sweep. The vernier was forced to V_HIGH before this call, so
            // the same offset is added at every frequency.
            Vernier_dB = mDut.GetVernier((VernierLevelEnum)2);  // get VERNIER dB value

            PowerMeterMeas pwrMeas;            // IQ Power Floor Power Meas
            pwrMeas = new PowerMeterMeas(this.PowerSensor, "IQ Power Floor Power Meas", 0, false, 50);
            // Set a high measurement settling tolerance 
            pwrMeas.SettlingTolerance_dB = 0.02;  // tolerance 0.02dB

            // Configure the function generator.
            mModSource.WaveformType = "Sine";
            mModSource.WaveformAmplitude_Vrms = ACOut_Vrms;
            mModSource.WaveformFrequency_kHz = WaveFrequencykHz;

            // for each measured frequency
            for (int i = startFreqIndex; mIQPowerFloorFreqIndexArray[i] <= maxFreq; i++)
            {
                mDut.Frequency_MHz = mIQPowerFloorFreqIndexArray[i] / 1000000;	// set frequency to measured frequency
                IQPowerFloor = ACOut - DigitalAttenuation;
                double actualPower = pwrMeas.MakeMeas(mIQPowerFloorFreqIndexArray[i] / 1000000); // readings at freq set by sensor, Freq(MHz) = (mIQPowerFloorFreqIndexArray[i] / 1000000) 
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3,
                "Freq(MHz) = " + (mIQPowerFloorFreqIndexArray[i] / 1000000) + "Pmeas = " + actualPower + " dB");

                // Stored floor = (ACOut - DigitalAttenuation) + IQioPowerSetting - measured +
                // vernier. With 7 - 25.5 = -18.5, +6, a reading of -12.0 dBm and vernier 0, the
                // stored value is -0.5 dB.
                mIQPowerFloorArray[i] = IQPowerFloor + IQioPowerSetting - actualPower + Vernier_dB; // readings that need to be written into the cal array
                UpdateFrequencyIndexedResult(iQPowerFloorArrayName, mIQPowerFloorFreqIndexArray[i] / 1000000, mIQPowerFloorArray[i], "");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3,
                "IQ Power Floor for Freq(MHz) = " + (mIQPowerFloorFreqIndexArray[i] / 1000000) + " = " + mIQPowerFloorArray[i] + " dB"); // new value of cal array              
            }
           
            // Writes the modified array back to the DUT, passing the current pass status.
            CommitModifiedArrayToDut(mPassStatus, iQPowerFloorArrayName);
        }

        /// <summary>
        /// Initialize the DUT; Set configuration of the DUT.
        /// </summary>
        private void InitializeDut()
        {
            {
                // The preset comes first so that the DM settings written below start from a known
                // state.
                mDut.PowerOnPreset();
                mDut.Frequency_MHz = 100;  // set frequency to 100MHz
                mDut.AlcOpen = false;
                    mDut.RFState = true;
                    mDut.DigModState = true;
                    mDut.WriteDevice(":SOUR:DM:SOUR EXT");
                    mDut.WriteDevice("DM:BBFILTER THROUGH");
                    mDut.WriteDevice("DM:IQAT:AUTO OFF");
                    // Fixes the I/Q attenuation at 25.5 dB with auto off. CalibrateIQPowerFloor
                    // assumes this value.
                    mDut.WriteDevice("DM:IQAT 25.5");
                
                mDut.ClearErrorQueue();
            }

        }

        /// <summary>
        /// Get the start frequency index for the given band
        /// </summary>
        /// <param name="freqBand">LB or HB</param>
        /// <returns></returns>
        private int GetStartFreqIndex(string freqBand)
        {
            int indexofFreqBand = 0;
            int startFreqIndex = 0;

            if (freqBand == "HB")
            {
                indexofFreqBand = 36;
                // Walks from index 36 up to the first entry above 20 GHz. The HB start is the
                // index just after the entry equal to exactly 3.2 GHz. If no entry equals 3.2 GHz,
                // the start stays 0. The array must hold an entry above 20 GHz, or the scan runs
                // past the end.
                while (mIQPowerFloorFreqIndexArray[indexofFreqBand] <= 20000000000.0)
                {
                    if (mIQPowerFloorFreqIndexArray[indexofFreqBand] == 3200000000.0)
                    {
                        startFreqIndex = indexofFreqBand + 1;
                        // After the 3.2 GHz entry is found, the index jumps to 212 and the
                        // increment below makes it 213. The scan then resumes from there and stops
                        // at the first entry above 20 GHz.
                        indexofFreqBand = 212;
                    }
                    indexofFreqBand = indexofFreqBand + 1;

                }
            }
            else
            {
                startFreqIndex = 0;
            }
            return startFreqIndex;
        }
        #endregion
    }
}
