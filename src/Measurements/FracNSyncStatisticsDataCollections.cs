/*
 * Sweeps the synthesizer's ABUS RF-out reading over a stored table of 89 frequencies in up to four
 * RF-on/off and one-path/two-path modes. Each sweep is plotted as a curve, and the results are
 * appended as one table to a text file. UserSetup presets the device through InitializeDut, fills
 * the frequency table if it has not been filled, and writes 2 into the first element of the
 * sync-constant array. UserRun sets the RF state for each mode, plus the constant for the two-path
 * modes, and fills the matching result array. UserCleanup writes 1 back into the constant.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using System.Threading;
using System.IO;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{

    // Provide a unique identifier, its description and to show how the operation and the recover action work in the end user interface.
    [CalTestAlgorithmAttribute(91, "FracN RfOut Four Curves Comparison RfOn Rfoff OnePath Two Pathes  ",
    OperationTypeEnum.OperationNotRequired, OperationRecoverTypeEnum.OperationNotRequired)]
    [DesignerCategory("Code")]
    public class FracNSyncStatisticsDataCollections : PsgAdjustmentBase
    {
        #region private members

        /// <summary>
        /// Sweep frequencies in Hz, read from the "FREQ FRACN RF OUT SYNC FREQ" cal array. Indices
        /// 0 to 88 must exist, because every loop here reads them.
        /// </summary>
        private List<double> mFreqFracnRfOutSyncFreqArray;
        /// <summary>
        /// Sync-constant cal array. Only element 0 is changed: 2 in InitializeDut, and 1 for the
        /// two-path modes and in UserCleanup.
        /// </summary>
        private List<double> mFreqFracnRfOutSyncConstArray;

        /// <summary>
        /// One slot per sweep point (0..88), so each result array matches the 89 frequencies. Modes
        /// not run keep their earlier contents, which are zeros on the first run.
        /// </summary>
        private double[] mRfOnOnePathArray = new double[89];
        private double[] mRfOffOnePathArray = new double[89];
        private double[] mRfOnTwoPathesArray = new double[89];
        private double[] mRfOffTwoPathesArray = new double[89];

        /// <summary>
        /// Passed to the AbusMeas built for each sweep.
        /// </summary>
        private int measDelay_ms = 250;
        private int measPeriod_ms = 100;
        private int measNumAvg = 128;
        private bool mPassStatus = true;
        /// <summary>
        /// Picks which test-mode command UserCleanup sends.
        /// </summary>
        private bool mBootUpinOptSNmode = true;
        /// <summary>
        /// Combined with mFileName by plain concatenation, so the directory must end with a
        /// separator.
        /// </summary>
        string mSavedDir = "C:\\PSG\\Corretto\\Measurements\\";
        string mFileName = "FRACN_RFOut.txt";

        private Boolean mfillFreqArray = false;
        #endregion
        #region constructors

        public FracNSyncStatisticsDataCollections(IContainer container)
            : base(container)
        {
        }
        /// <summary>Initializes a new instance of the <see cref="FracNSyncStatisticsDataCollections" /> class with default settings.</summary>
        public FracNSyncStatisticsDataCollections()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
        }
        #endregion
        #region control flags and basic operations

        protected override void UserSetup()
        {
            base.UserSetup();
            // Must run before UserRun, because it loads the frequency table that every sweep and
            // the output table index into.
            InitializeDut("Analog");
        }
        #endregion

        public override PrimaryOutcome UserRun(object[] vars)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FracN Rf Out Sync Data");
            string calValue = "";
            string mModeValue = "";
            IXYGraphProperties referenceGraph = GraphingService.GetGraphProperties();
            referenceGraph.XAxisLabel = "Frequency (MHz)";
            referenceGraph.YAxisLabel = "Abus_RF_Out(V)";

            IXYCurveProperties referenceCurve;
            // Each entry is one argument set, and element 0 is the mode name compared in the
            // branches below.
            List<object[]> calSource_RepetitionArray = new List<object[]>();

            // Either use the vars parameter to determine which calSource to run, or iterate through them all
            if (vars != null)
            {
                calSource_RepetitionArray.Add(vars);
            }
            else
            {
                // One-path modes come first. They run with the constant at 2 from InitializeDut,
                // and a two-path mode leaves it at 1 for any mode that follows.
                calSource_RepetitionArray.Add(new object[] { "RF_ON_One_Path"});
                calSource_RepetitionArray.Add(new object[] { "RF_OFF_One_Path"});
                calSource_RepetitionArray.Add(new object[] { "RF_ON_Two_Pathes" });
                calSource_RepetitionArray.Add(new object[] { "RF_OFF_Two_Pathes" });

            }
           
            // Iterate the calSource list. 
            foreach (object[] calSourceVars in calSource_RepetitionArray)
            {
                // A name that matches no branch leaves mModeValue unchanged, so the sweep reuses
                // the previous mode, or stores nothing on the first pass.
                calValue = Convert.ToString(calSourceVars[0]);
                referenceGraph.Title = "FracN RF Out Detector Cal at " + calValue;
                referenceCurve = GraphingService.GetCurveProperties();
                referenceCurve.Label = calValue;
                referenceCurve.SymbolType = SymbolType.Plus;
                if (calValue == "RF_ON_One_Path")
                {
                    mModeValue = calValue;
                    mDut.RFState = true;
                    mDut.OperationComplete();
                    // The 100 ms wait follows the RF state change and comes before the first sweep
                    // point is taken.
                    System.Threading.Thread.Sleep(100);
                }
                else if(calValue == "RF_OFF_One_Path")
                {
                    mModeValue = calValue;
                    mDut.RFState = false;
                    mDut.OperationComplete();
                    System.Threading.Thread.Sleep(100);
                }
                else if (calValue == "RF_ON_Two_Pathes")
                {
                    mModeValue = calValue;
                    mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
                    // A two-path mode switches the constant from 2 to 1 and commits it before the
                    // sweep starts.
                    mFreqFracnRfOutSyncConstArray[0] = 1;
                    CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
                    mDut.OperationComplete();

                    // This frequency is overwritten by the first sweep point.
                    mDut.Frequency_MHz = 1500;
                    mDut.RFState = true;
                    mDut.OperationComplete();
                    System.Threading.Thread.Sleep(100);
                }
                else if (calValue == "RF_OFF_Two_Pathes")
                {
                    mModeValue = calValue;
                    mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
                    mFreqFracnRfOutSyncConstArray[0] = 1;
                    CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
                    mDut.OperationComplete();

                    mDut.Frequency_MHz = 1500;
                    mDut.RFState = false;
                    mDut.OperationComplete();
                    System.Threading.Thread.Sleep(100);
                }

                // The curve is placed on the graph before its points exist, and points are added
                // during the sweep.
                GraphingService.PlotCurveOnGraph(referenceGraph, referenceCurve);
                
                // Fills the mode's array and adds a point to the curve at each frequency.
                FracNRfOutSyncDataCollections(mModeValue, referenceGraph, referenceCurve);
            }

            // The header and every row are appended to the same file, so repeated runs keep adding
            // tables to it.
            string write2File = string.Format("{0,20:g11} {1,15:g12} {2,15:g12} {3,15:g12} {4,15:g12}",
                "Frequency_MHZ ; ", "RfOnOnePath ;", "RfOffOnePath ;","RfOnTwoPathes ;","RfOffTwoPathes\r\n");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, write2File);
            localWriteToFile(mSavedDir, mFileName, write2File);

            // Writes every row, even when vars limited the run to one mode.
            for (int j = 0; j <= 88; j++)
            {
                // Each row gives the frequency in MHz and the four mode readings. For example,
                // index 1 holds 1025 MHz when the table was filled by fillResizedArray.
                write2File = string.Format("{0,20:g11} {1,15:g12} {2,15:g12} {3,15:g12} {4,15:g12}",
                    (mFreqFracnRfOutSyncFreqArray[j] / 1E6) + "; ", mRfOnOnePathArray[j] + " ;", mRfOffOnePathArray[j] + " ;",
                        mRfOnTwoPathesArray[j] + " ; ", mRfOffTwoPathesArray[j] + "\r\n");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, write2File);
                localWriteToFile(mSavedDir, mFileName, write2File);
            }
            // Always reports the value of mPassStatus, because no measurement result changes it.
            UpdateStatus(mPassStatus);

            return Status;
        }

        /// <summary>
        /// arrayName selects which result array receives the readings. Any other value still steps
        /// the frequency but records nothing.
        /// </summary>
        private void FracNRfOutSyncDataCollections( string arrayName, IXYGraphProperties graph, IXYCurveProperties curve)
        {
            // One ABUS measurement object is built per sweep and reused for all 89 points.
            AbusMeas absMeas = new AbusMeas(mDut, "SYNTH: ABUS_RF_OUT", 0.0, measDelay_ms, measPeriod_ms, measNumAvg);

            String write2File = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}", 
                "RFMode ;","Frequency_MHZ ; ","AbusReading;\r\n");
            // The header is only logged and not written to the file.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, write2File);

            //from 1GHz to 3200MHz 
            for (int j = 0; j <= 88; j++)
            {
                // The table holds Hz, and the device takes MHz.
                mDut.Frequency_MHz = mFreqFracnRfOutSyncFreqArray[j]/1E6;
                mDut.OperationComplete();

                if (arrayName == "RF_ON_One_Path")
                {
                    mRfOnOnePathArray[j] = absMeas.MakeMeas();
                    GraphingService.AddPointToCurve(graph, curve, mFreqFracnRfOutSyncFreqArray[j] / 1E6, mRfOnOnePathArray[j]);

                    write2File = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}", 
                        arrayName + " ; ", (mFreqFracnRfOutSyncFreqArray[j] / 1E6)+ " ; ", mRfOnOnePathArray[j] + "\r\n");
                }
                else if (arrayName == "RF_OFF_One_Path")
                {
                    mRfOffOnePathArray[j] = absMeas.MakeMeas();
                    GraphingService.AddPointToCurve(graph, curve, mFreqFracnRfOutSyncFreqArray[j] / 1E6, mRfOffOnePathArray[j]);
                    
                    write2File = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}",
                        arrayName + " ; ", (mFreqFracnRfOutSyncFreqArray[j] / 1E6) + " ; ", mRfOffOnePathArray[j] + "\r\n");
                }
                else if (arrayName == "RF_ON_Two_Pathes")
                {
                    mRfOnTwoPathesArray[j] = absMeas.MakeMeas();
                    GraphingService.AddPointToCurve(graph, curve, mFreqFracnRfOutSyncFreqArray[j] / 1E6, mRfOnTwoPathesArray[j]);

                    write2File = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}",
                        arrayName + " ; ", (mFreqFracnRfOutSyncFreqArray[j] / 1E6) + " ; ", mRfOnTwoPathesArray[j] + "\r\n");
                }
                else if (arrayName == "RF_OFF_Two_Pathes")
                {
                    mRfOffTwoPathesArray[j] = absMeas.MakeMeas();
                    GraphingService.AddPointToCurve(graph, curve, mFreqFracnRfOutSyncFreqArray[j] / 1E6, mRfOffTwoPathesArray[j]);

                    write2File = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}",
                        arrayName + " ; ", (mFreqFracnRfOutSyncFreqArray[j] / 1E6) + " ; ", mRfOffTwoPathesArray[j] + "\r\n");
                }
                // An unmatched arrayName leaves the header text in write2File, so the header is
                // logged again.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, write2File);
            }
        }

        /// <summary>
        /// The mode argument is not used in the shown code.
        /// </summary>
        private void InitializeDut(string mode)
        {            
            PauseService.Check(this);
            mDut.PowerOnPreset();
            mDut.WriteDevice("POW:NOIS:STAT ON");
            mDut.Frequency_MHz = 1100;
            mDut.OperationComplete();
            // The amplitude and ALC state set here stay in place for every sweep, and the modes
            // change only RF state and frequency.
            mDut.Amplitude_dBm = -20;
            mDut.AlcOpen = false;
            mDut.RFState = true;
            mDut.ClearErrorQueue();
            mDut.OperationComplete();

            mFreqFracnRfOutSyncFreqArray = GetCalArrayForRead("FREQ FRACN RF OUT SYNC FREQ");
            // Element 0 equal to the value that fillResizedArray writes there means the table was
            // already filled. Any other value triggers a refill.
            if (!(mFreqFracnRfOutSyncFreqArray[0] == 1000000000.001))
            {
                mfillFreqArray = true;
            }
            if (mfillFreqArray)
            {
                //resize the frequency array first before doing anything else 
                mFreqFracnRfOutSyncFreqArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC FREQ");
                // The read-write copy is reloaded first, so the fill writes into the array that
                // gets committed.
                fillResizedArray("FREQ FRACN RF OUT SYNC FREQ");
            }
            else
            {
                mFreqFracnRfOutSyncFreqArray = GetCalArrayForRead("FREQ FRACN RF OUT SYNC FREQ");
            }

            // The constant becomes 2 for the sweeps that follow. UserCleanup later writes 1 back.
            mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
            mFreqFracnRfOutSyncConstArray[0] = 2;
            CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
            mDut.OperationComplete();
            // Index 50 is 2250 MHz in a table filled by fillResizedArray (1000 + 50 * 25).
            mDut.Frequency_MHz = mFreqFracnRfOutSyncFreqArray[50] / 1E6;
            mDut.ClearErrorQueue();
        }
        /// <summary>
        /// Writes 1 into the constant again, whether or not a two-path mode already did.
        /// </summary>
        protected override void UserCleanup()
        {
            //Restore the sync constant and write to dut
            mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
            mFreqFracnRfOutSyncConstArray[0] = 1;
            CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
            mDut.OperationComplete();
            
            // mBootUpinOptSNmode picks the value sent in the test-mode command.
            if (mBootUpinOptSNmode)
            {
                mDut.WriteDevice("DIAG:MFG \"TEST_MODE,0\"");
            }
            else
            {
                mDut.WriteDevice("DIAG:MFG \"TEST_MODE,1\"");
            }
        }

        /// <summary>
        /// Builds the 89-point table. Index 0 gets the marker value checked in InitializeDut, and
        /// indices 1 to 88 get 1025 to 3200 MHz in 25 MHz steps, stored in Hz.
        /// </summary>
        private void fillResizedArray(string arrayName)
        {
            for (int i = 0; i <= 88; i++)
            {
                if (i == 0)
                {
                    mFreqFracnRfOutSyncFreqArray[i] = 1000000000.001;
                }
                else
                {
                    // Example: i = 88 gives (1000 + 2200) * 1E6 = 3.2E9 Hz.
                    mFreqFracnRfOutSyncFreqArray[i] = (1000 + i * 25) * 1E6;
                }
            }
            // Commits the whole table, so later runs see the marker at index 0 and skip this fill.
            CommitModifiedArrayToDut(mPassStatus, arrayName);
        }
        /// <summary>
        /// Opens the file, appends one string and closes it again on every call. It is called 90
        /// times per run.
        /// </summary>
        void localWriteToFile(string toDirectory, string toFileName, string savedContent)
        {
            // Plain concatenation, so toDirectory must end with a separator for the file to land
            // inside that directory.
            string filePath = @toDirectory + toFileName;

            //Use FileMode.Append, so that it will write to a new file if file does not exist
            FileStream saveFile_stream = new FileStream(filePath, FileMode.Append, FileAccess.Write);

            StreamWriter saveFile_OpenFile = new StreamWriter(saveFile_stream);

            //Write into file
            saveFile_OpenFile.Write(savedContent);

            //Close StreamWriter
            saveFile_OpenFile.Close();
            saveFile_stream.Close();
        }
    }
}
