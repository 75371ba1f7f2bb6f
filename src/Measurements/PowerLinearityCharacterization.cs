/*
 * Sweeps the instrument's output power against offsets on two ALC latches and appends every
 * reading to a CSV file, without judging the results. Assemble fetches the LF_PAD power sensor,
 * Setup puts the instrument at 1000 MHz and -20 dBm with ALC closed and RF on, then resets the
 * sensor, and Run calls the sweep. At each point the sweep writes the offset latch values, reads
 * them back, measures output power and two ABUS points, writes one row, and puts the original
 * latch values back.
 */
using System.IO;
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
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.TMDeveloper.ComponentModel.Common.FrameworkProvided;
using Agilent.TMDeveloper.ComponentModel.Errors;
using Agilent.TMDeveloper.ComponentModel.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Validation;
using Agilent.Etms.MeasurementDrivers.Interfaces.ExceptionManager;


namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(2999, "Power Linearity Characterization")]
    [DesignerCategory("Code")]
    public class PowerLinearityCharacterization : PsgAdjustmentBase
    {
        [Resource(ResourceKind.Submodule, "LF_PAD")]
        private IPowerSensor mPowerSensor;
        /// <summary>
        /// Frequencies in MHz. 2000 and 2000.001 sit 1 kHz apart, giving two adjacent readings at
        /// that point.
        /// </summary>
        private double[] mFreqIndexArray = {1000.0, 1500.0, 2000, 2000.001, 3200.0}; //Low Band, Transition band, HIgh Band

        /// <summary>
        /// These three values are passed unchanged to both AbusMeas objects built in the sweep.
        /// </summary>
        private int measDelay_ms = 100;
        private int measPeriod_ms = 30;
        private int measNumAvg = 16;

        private bool mPassStatus = true;
        /// <summary>
        /// Joined to mFileName by plain concatenation, so it must end with a directory separator.
        /// </summary>
        private string mSavedDir = @"C:\PSG\PowerLinearity\";
        /// <summary>
        /// Replaced with a serial-number-based name before the first write, so this initial value
        /// never names a file.
        /// </summary>
        private string mFileName = "PowerLinearity.csv";

        #region Component Members
        public PowerLinearityCharacterization(IContainer container)
			: base(container)
		{
		}
		/// <summary>
		/// Default constructor, for use by the Gondor UI or other subclasses.
		/// </summary>
		public PowerLinearityCharacterization()
		{
		}

        #endregion

        #region TMFramework Methods

        #region phases

        /// <summary>
        /// The TMFramework Assemble method.  Gets references to resources.
        /// </summary>
        protected override void UserAssemble()
        {
            // Base assemble runs first so SubmoduleService is ready for the sensor lookup below.
            base.UserAssemble();

            // get the submodule services we need for this method
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF_PAD", typeof(IPowerSensor));
        }

        /// <summary>
        /// The TMFramework Setup method.
        /// </summary>
        protected override void UserSetup()
        {
            // The base setup runs before the instrument is touched, since mDut is used right after
            // it.
            base.UserSetup();

            // Setup the instrument to a known condition.
            InitializeDut("Analog");

            // Reset the power meter
            mPowerSensor.Reset();
        }

        /// <summary>
        /// The TMFramework Run method.
        /// </summary>
        /// <param name="vars">Variables to pass in from the parent module.</param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3, "Power Linearity Data Collection");

            PowerLinearityDataColelctions();

            // Status is taken from mPassStatus, not from any measured value in the sweep.
            Status = UpdateStatus();
            return Status;
        }

        /// <summary>
        /// Holds the full nested sweep. Every output row is appended to the CSV and also logged,
        /// and the instrument's latch values are restored after each point.
        /// </summary>
        private void PowerLinearityDataColelctions()
        {
            // Set Delta LOG_BRKPT_DAC and HIPWRCAL_DAC range
            int startIndex = -20;  // dBm
            int endIndex = 25;  // dBm
            bool writeBrkptDac = false;
            // This initial set of offsets is replaced per frequency before it is read.
            double[] brkptDacOffsetArray = new[] { -30.0, -20.0, -10.0, 0.0, 10.0, 20.0, 30.0 };
            bool writeHipwrcalDac = true;
            double[] hipwrcalDacOffsetArray = new[] { -15.0, -10.0, -5.0, 0.0, 5.0, 10.0, 15.0 };

            AbusMeas detLvlAbusMeas = new AbusMeas(mDut, "ALC: DET_LVL_ABUS", 0, measDelay_ms, measPeriod_ms, measNumAvg);
            AbusMeas logX10AbusMeas = new AbusMeas(mDut, "ALC: LOBX10_ABUS", 0, measDelay_ms, measPeriod_ms, measNumAvg);
            PowerMeterMeas pWrMeas = new PowerMeterMeas(mPowerSensor, "Output Power Meas", 0, false, 1); // no offset

            // Serial number prefix keeps each instrument's data in its own file. Because writes
            // append, a rerun on the same unit adds a second header and more rows to the same
            // file.
            mFileName = mDut.SerialNumber + "_PowerLinearity.csv";
            string header =
                "LogBrkptDac, HiPwrCalDac, Frequency_MHz, LvlDac, OutputPwrSetting, MeasuredOutputPwr, DeltaMeasuredOutputPwr, Det_Lvl_Abus, LoBX10_Abus" + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3, header);
            localWriteToFile(mSavedDir, mFileName, header);

            // With st starting at 2 and stopping before 3, this loop body runs once.
            for (int st = 2; st < 3; st++)
            {
                if (st == 0)
                {
                    writeBrkptDac = false;
                    writeHipwrcalDac = true;
                }
                else if (st == 1)
                {
                    writeBrkptDac = true;
                    writeHipwrcalDac = false;
                }
                else if (st == 2)
                {
                    // Both latches are swept in this case: seven offsets each.
                    writeBrkptDac = true;
                    writeHipwrcalDac = true;
                }
                for (int m = 0; m < mFreqIndexArray.Length; m++)
                {
                    mDut.Frequency_MHz = mFreqIndexArray[m];
                    // The attenuator is fixed at 0 dB and held for the whole power sweep at this
                    // frequency.
                    mDut.AttenLevel_dB = 0;
                    mDut.AttenHoldState = true;

                    double log_brkpt_dac =  -999;
                    double hipwrcal_dac =  -999;
                    // These originals are the base for every offset and are written back after
                    // every point.
                    log_brkpt_dac = mDut.ReadLatch("ALC: LOG_BRKPT_DAC");
                    hipwrcal_dac = mDut.ReadLatch("ALC: HIPWRCAL_DAC");
                    // Example of the grid: 7 break-point offsets x 7 HIPWRCAL offsets x 46 levels
                    // (-20 to 25 dBm) x 5 frequencies gives 11270 rows.
                    if (writeBrkptDac)
                        brkptDacOffsetArray = new[] { -90.0, -80.0, -70.0, -60.0, -50.0, -40.0, -30.0 };
                    else
                        brkptDacOffsetArray = new[] { 0.0 };
                    if (writeHipwrcalDac)
                        hipwrcalDacOffsetArray = new[] { -15.0, -10.0, -5.0, 0.0, 5.0, 10.0, 15.0 };
                    else
                        hipwrcalDacOffsetArray = new[] { 0.0 };
                    for (int brkptDacIndex = 0; brkptDacIndex < brkptDacOffsetArray.Length; brkptDacIndex++)
                    {
                        double var_log_brkpt_dac = log_brkpt_dac + brkptDacOffsetArray[brkptDacIndex];
                        // Offsets go as low as -90, so a read value of 50 would give -40, which is
                        // clamped to 0.
                        if (var_log_brkpt_dac <= 0)
                            var_log_brkpt_dac = 0;  // Check for edge case
                        for (int hipwrcalDacIndex = 0; hipwrcalDacIndex < hipwrcalDacOffsetArray.Length; hipwrcalDacIndex++)
                        {
                            double var_hipwrcal_dac = hipwrcal_dac + hipwrcalDacOffsetArray[hipwrcalDacIndex];
                            if (var_hipwrcal_dac <= 0) // DAC can go negative, adjust it to zero
                                var_hipwrcal_dac = 0;

                            // Both ends are inclusive, so 46 levels are stepped in 1 dB steps.
                            for (int pwrlevelIndex = startIndex; pwrlevelIndex <= endIndex; pwrlevelIndex++)
                            {
                                // Initialize
                                double lvl_dac = -999;
                                double actual_Power = -999;
                                double delta_Power = -999;
                                double det_Lvl_Abus = -999;
                                double logx10_Abus = -999;

                                // The level is set first, and the latches are written after it, so
                                // the offset values are in place when the measurements below are
                                // made.
                                mDut.Amplitude_dBm = pwrlevelIndex;
                                if (writeHipwrcalDac)
                                    mDut.WriteLatch("ALC: HIPWRCAL_DAC", var_hipwrcal_dac);
                                if (writeBrkptDac)
                                    mDut.WriteLatch("ALC: LOG_BRKPT_DAC", var_log_brkpt_dac);
                                
                                // Update the values read from ESG; could be not exactly what is written
                                var_log_brkpt_dac = mDut.ReadLatch("ALC: LOG_BRKPT_DAC");
                                // The read-back values overwrite the working variables, so later
                                // levels for the same offset pair write these read-back values,
                                // and the row records what the instrument holds.
                                var_hipwrcal_dac = mDut.ReadLatch("ALC: HIPWRCAL_DAC");
                                lvl_dac = mDut.ReadLatch("ALC: LVL_DAC");

                                actual_Power = pWrMeas.MakeMeas();
                                // Error against the setting, e.g. a 10 dBm setting measured at 9.7
                                // dBm gives -0.3.
                                delta_Power = actual_Power - pwrlevelIndex;
                                det_Lvl_Abus = detLvlAbusMeas.MakeMeas();
                                logx10_Abus = logX10AbusMeas.MakeMeas();
                                // Column order must match the header built above: break-point
                                // latch, HIPWRCAL latch, frequency, LVL latch, setting, measured,
                                // delta, then the two ABUS readings.
                                string stOut =
                                    Convert.ToString(var_log_brkpt_dac) + "," +
                                    Convert.ToString(var_hipwrcal_dac) + "," +
                                    Convert.ToString(mFreqIndexArray[m]) + "," +
                                    Convert.ToString(lvl_dac) + "," +
                                    Convert.ToString(pwrlevelIndex) + "," +
                                    Convert.ToString(actual_Power) + "," +
                                    Convert.ToString(delta_Power) + "," +
                                    Convert.ToString(det_Lvl_Abus) + "," +
                                    Convert.ToString(logx10_Abus) + "\n";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L3, stOut);
                                localWriteToFile(mSavedDir, mFileName, stOut);

                                // Restore the DAC value
                                if (writeHipwrcalDac)
                                    mDut.WriteLatch("ALC: HIPWRCAL_DAC", hipwrcal_dac);
                                // The restore runs after every level, so each point starts from
                                // the instrument's original latch values rather than the previous
                                // offset.
                                if (writeBrkptDac)
                                    mDut.WriteLatch("ALC: LOG_BRKPT_DAC", log_brkpt_dac);
                            }
                        }

                    }
                }
                
            }
        }

        /// <summary>
        /// Update Status depending on the mPassStatus
        /// </summary>
        /// <returns>PrimaryOutcome</returns>
        private Agilent.TMFramework.ComponentModel.PrimaryOutcome UpdateStatus()
        {
            // Pass while mPassStatus keeps its initial true value, otherwise Fail.
            if (mPassStatus) return PrimaryOutcome.Pass;
            return PrimaryOutcome.Fail;
        }

        /// <summary>
        /// Initialize the DUT; Set configuration of the DUT.
        /// </summary>
        /// <param name="mode">
        /// A string for Analog or Digital Mode.
        /// </param>
        private void InitializeDut(string mode)
        {
            // Check for the Pause Request.  
            PauseService.Check(this);
            {
                // Starting state for the sweep: 1000 MHz and -20 dBm, which is the first frequency
                // and the lowest level swept, with ALC closed and RF on.
                mDut.Frequency_MHz = 1000;
                mDut.Amplitude_dBm = -20;
                mDut.AlcOpen = false;
                mDut.RFState = true;
                // Clears errors left by the configuration so later error checks start from an
                // empty queue.
                mDut.ClearErrorQueue();
            }
        }

        /// <summary>
        /// The Cleanup method for this module.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Download Cal Array to DUT.
        /// </summary>
        /// <param name="calArrayName">Calibration Array Name</param>
        /// <param name="calArrayDir">Directory where the Cal Array is stored</param>
        private void downloadCsvCalArrayToDut(string calArrayName, string calArrayDir)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L1, "Downloading " + calArrayName + " Array to DUT.");
            // The path is built by plain concatenation, so calArrayDir needs a trailing separator
            // and the file is expected to be named after the array with a .csv extension.
            string calArrayFile = calArrayDir + calArrayName + ".csv";
            PsgUtilities.DownloadDefaultArray(mDut, calArrayFile, calArrayName);
        }

        /// <summary>
        /// Write the Cal array values to .csv file in a specified directory.
        /// </summary>
        /// <param name="calArrayName">Cal Array Name</param>
        /// <param name="calArrayDir">Directory to write the Cal Array to.</param>
        private void writeCalArrayToCsv(string calArrayName, string calArrayDir)
        {
            List<double> calArray = new List<double>();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.L1, "Writing " + calArrayName + " Array to csv file.");
            string toFile = calArrayDir + calArrayName + ".csv";
            // Reads the array's current contents from the instrument before writing them to the
            // file.
            calArray = mDut.GetCalArray(calArrayName);
            PsgUtilities.WriteCalArrayToFile(mDut, toFile, calArray);
        }

        /// <summary>
        /// Helper method to export savedContent to toFileName in a toDirectory
        /// </summary>
        /// <param name="toDirectory">File directory</param>
        /// <param name="toFileName">File name</param>
        /// <param name="savedContent">content to save</param>
        private void localWriteToFile(string toDirectory, string toFileName, string savedContent)
        {
            string fileName = toDirectory + toFileName;
            // Append mode creates the file if it does not exist and otherwise adds to its end. The
            // folder itself is not created here, so it must already exist.
            FileStream fout = new FileStream(fileName, FileMode.Append, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fout);
            sw.Write(savedContent);
            // The writer is closed before the stream so its buffered text is flushed to the file.
            sw.Close();
            fout.Close();
        }

        #endregion

        #endregion
    }
}
