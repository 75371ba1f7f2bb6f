/*
 * Sweeps the DUT's low-band output from 275 to 3200 MHz in 25 MHz steps and, at each point, takes
 * two power-meter readings: one before and one after driving the LBOUT power-limit DAC to full
 * scale. The readings are appended to a text file named after the DUT serial number. Call order
 * matters: UserAssemble binds the LF_PAD power sensor, and UserSetup resets it and presets the DUT
 * through InitializeDut, which also loads the RF CHAIN INDEX array that sizes the result buffers.
 * Only then does UserRun perform the sweep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using System.Data;
using Agilent.CalTest.ModuleCommon.EnumTypes;
using TmrCommon = Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(3999, "Corretto Power Characterization", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Resumable)]
    [DesignerCategory("Code")]
    public class CorrettoLboutCharacterization : PsgAdjustmentBase
    {
        public CorrettoLboutCharacterization(IContainer container) : base(container) { }
        public CorrettoLboutCharacterization() : base() { }

        /// <summary>
        /// Assigned in UserAssemble from the LF_PAD submodule and null before that, so UserSetup
        /// must not run before UserAssemble.
        /// </summary>
        [Resource(ResourceKind.SubModule, "LF_PAD")]
        private IPowerSensor mPowerSensor;

        /// <summary>
        /// Delay, period and averaging count handed to the ABUS measurement object built in
        /// PowerDataColelctions.
        /// </summary>
        int measDelay_ms = 100;
        int measPeriod_ms = 30;
        int measNumAvg = 16;

        List<double> mFreqIndexArray;
        List<double> mLowBandAnaLogOutputClamp;

        /// <summary>
        /// Read only by UpdateStatus; it starts true, so a run reports Pass unless something sets
        /// it false.
        /// </summary>
        bool mPassStatus = true;
        
        // variable to savec cvs file or result 
        string mSavedDir = @"C:\PSG\Corretto\Measurements\";
        /// <summary>
        /// Set on each run to the DUT serial number plus a fixed suffix, so repeated runs on one
        /// unit append to the same file.
        /// </summary>
        string mFileName = "";
        


        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor));

        }
        protected override void UserSetup()
        {
            base.UserSetup();
            mPowerSensor.Reset();
            mPowerSensor.OperationComplete();
            mPowerSensor.TriggerMode = "WithDelay";

            InitializeDut("Analog");
        }

        public override TmrCommon.PrimaryOutcome UserRun(object[] vars)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERY_DETAILED, "Powe Data Collection");
            PowerDataColelctions();
            this.Status = UpdateStatus();

            return this.Status;
        }
        private void PowerDataColelctions()
        {
            double DACmin = 1.0;
            double DACmax = 4095.0;
            double DACstep = 1.0;

            // Buffers are sized from the capacity of the list loaded in InitializeDut, not from
            // the sweep, and the sweep fills 118 entries, so that capacity must be at least 118 or
            // the indexing throws IndexOutOfRangeException.
            double[] outputPowerClamp = new double[mFreqIndexArray.Capacity];
            double[] outputPower = new double[mFreqIndexArray.Capacity];

            mFileName = ((IInstrument)mDut).SerialNumber + "LboutDefaultPrelevelandClamp.csv";
            
            AbusMeas myAbusMeasurement = new AbusMeas(mDut, "ALC: DET_LVL_ABUS", 0.0 , measDelay_ms, measPeriod_ms, measNumAvg);
            PowerMeterMeas myPowerMeasurement = new PowerMeterMeas(mPowerSensor, "Output Power Meas", 0.0, false, 1);
            DacSetting myDacSetter = new DacSetting(mDut, "ALC: LVL_DAC", 20000.0, DACmin, DACmax, DACstep);

            /////////////////////////////////////////////////////////////////////
            // Corettco  Lbout Default Prelevel point Characterization         //
            /////////////////////////////////////////////////////////////////////
            //       Default Pre-Level values
            string toWrite;
            // Each value is a string, so the g11 and g12 specifiers have no effect; only the
            // right-aligned field widths of 20 and 15 characters apply.
            toWrite = String.Format("{0,20:g11} {1,15:g12} {2,15:g12}", "Freq_MHz ;", "OutputPowerClamp ;", "OutputPower\r\n");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, toWrite);
            localWriteToFile(mSavedDir, mFileName, toWrite);

            // The step is added before measuring, so the first point is 275 MHz; at 3175 the loop
            // test still passes, the value becomes 3200 and is measured, then the loop ends,
            // giving 118 points.
            double FreqMeas = 250.0;
            for (int iFreqCnt = 0; FreqMeas < 3200.0; iFreqCnt++)
            {
                // Update for the Power Sensor
                FreqMeas +=  25.0;
                mDut.Frequency_MHz = FreqMeas;
                mDut.WriteLatch("LBF: STEP_ATTEN", 20.0);
                
                mPowerSensor.Frequency_MHz = FreqMeas;

                // The first reading uses whatever limit DAC value the DUT holds when this point
                // starts, and the second is taken after the DAC is written to 4095 and the DUT
                // reports completion.
                outputPowerClamp[iFreqCnt] = myPowerMeasurement.MakeMeas();
                mDut.OperationComplete();
                
                mDut.WriteLatch("LBOUT: PWR_LIMIT_DAC", 4095);
                mDut.OperationComplete();
                
                mPowerSensor.Frequency_MHz = FreqMeas;
                outputPower[iFreqCnt] = myPowerMeasurement.MakeMeas();

                toWrite = String.Format("{0,20:g11} {1,15:g12} {2,15:g12}", FreqMeas + " ; ", outputPowerClamp[iFreqCnt] + ";", outputPower[iFreqCnt] + "\r\n");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, toWrite);
                localWriteToFile(mSavedDir, mFileName, toWrite);
            }
        }

        private TmrCommon.PrimaryOutcome UpdateStatus()
        {
            if (mPassStatus)
                return (TmrCommon.PrimaryOutcome.Pass);
            else
                return (TmrCommon.PrimaryOutcome.Fail);
        }
        /// <summary>
        /// Pauses if requested, then presets the DUT to 1000 MHz and -20 dBm with the ALC closed
        /// and RF on, and raises the amplitude to 20 dBm; the cal arrays are read afterward, and
        /// any error from the diode ALC SCPI command is cleared.
        /// </summary>
        private void InitializeDut(string mode)
        {
            base.PauseService.Check(this);
            mDut.PowerOnPreset();
            mDut.Frequency_MHz = 1000.0;
            mDut.Amplitude_dBm = -20;
            mDut.AlcOpen = false;
            mDut.RFState = true;
            mDut.ClearErrorQueue();

            mDut.Amplitude_dBm = 20;
            mDut.OperationComplete();

            mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
            mLowBandAnaLogOutputClamp = GetCalArrayForRead("LOWBAND ANALOG OUTPUT CLAMP");

            mDut.WriteDevice("pow:alc:source diode");
            mDut.ClearErrorQueue();

        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Opens in append mode on every call, creating the file if absent, although the directory
        /// must already exist; each row is closed out to disk before the next point is measured.
        /// </summary>
        private void localWriteToFile(string toDirectory, string toFileName, string savedContent)
        {
            String toFullPathFileName = toDirectory + toFileName;
            System.IO.FileStream fileWriting = new System.IO.FileStream(toFullPathFileName, System.IO.FileMode.Append, System.IO.FileAccess.Write);
            System.IO.StreamWriter writeFileStream = new System.IO.StreamWriter(fileWriting);
            writeFileStream.Write(savedContent);
            writeFileStream.Close();
            fileWriting.Close();
        }
    }
}
