using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMFramework;
using Agilent.TMFramework.DataAccess.DAOs;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.MeasurementLinks;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// This module implements the PSG FracN RF Out DAC Cal procedure:
    /// </summary>
    /// 
    [DesignerCategory("Code")]
    [CalTestAlgorithm(90, "FracN RfOut Synchronzation" , OperationTypeEnum.Calibration)]

    public class FracNRfOut : PsgAdjustmentBase
    {
        ///<remarks>ArrayInitSetup definitions</remarks>
        private List<double> mFreqFracnRfOutSyncFreqArray;
        /// <summary>
        /// These arrays are indexed in parallel with the frequency array, so element i of each
        /// refers to the same frequency.
        /// </summary>
        private List<double> mFreqFracnRfOutSyncAbusArray;
        private List<double> mFreqFracnRfOutSyncAbusRFOFFArray;
        private List<double> mFreqFracnRfOutSyncConstArray;
        /// <summary>
        /// These values set the settle delay, the sampling period and the number of averages for
        /// each ABUS reading. The timings are in milliseconds.
        /// </summary>
        int measDelay_ms = 250;
        int measPeriod_ms = 100;
        int measNumAvg = 128;
        bool mPassStatus = true;
        bool mBootUpinOptSNmode = true;
        bool mfillFreqArray = false;

        #region Constructors
        public FracNRfOut(System.ComponentModel.IContainer container) : base(container)
        {
        }
        public FracNRfOut()
        {
        }
        #endregion

        #region User Overrrides
        protected override void UserAssemble()
        {
            base.UserAssemble();
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            InitializeDut("Analog");
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FracN Rf Out Sync Data");

            string passMode = "";
            string arrayName = "";

            IXYGraphProperties graph = GraphingService.GetGraphProperties();
            graph.XAxisLabel = "Frequency (MHz)";
            graph.YAxisLabel = "Abus_RF_Out(V)";

            IXYCurveProperties curve;
            List<object[]> variable = new List<object[]>();

            // When no arguments are passed, both passes run, RF on first and then RF off. Each
            // pass fills and commits its own ABUS array.
            if (vars != null)
            {
                variable.Add(vars);
            }
            else
            {
                variable.Add(new object[] { "RF_ON_One_Path" });
                variable.Add(new object[] { "RF_OFF_One_Path" });
            }

            foreach (object[] j in variable)
            {
                // If the mode is neither of the two known strings, arrayName keeps its previous
                // value, so the last pass is repeated or an empty name is used.
                passMode = Convert.ToString(j[0]);
                graph.Title = "FracN RF Out Detector Cal at " + passMode;
                curve = GraphingService.GetCurveProperties();
                curve.Label = passMode;
                curve.SymbolType = SymbolType.TriUp;
                
                if (passMode == "RF_ON_One_Path")
                {
                    arrayName = "FREQ FRACN RF OUT SYNC ABUS";
                    mDut.RFState = true;
                    mDut.OperationComplete();
                    // The pause lets the detector settle after RF is switched and before the sweep
                    // starts.
                    Thread.Sleep(100);
                }
                else if (passMode == "RF_OFF_One_Path")
                {
                    arrayName = "FREQ FRACN RF OUT SYNC ABUS RF OFF";
                    mDut.RFState = false;
                    mDut.OperationComplete();
                    Thread.Sleep(100);
                }

                GraphingService.PlotCurveOnGraph(graph, curve);
                FracNRfOutSyncDataCollections(arrayName, graph, curve);

            }

            UpdateStatus(mPassStatus);
            return Status;
        }

        private void FracNRfOutSyncDataCollections(string arrayName, IXYGraphProperties graph, IXYCurveProperties curve)
        {
            double lowerlimitRFON = 0.4;
            double upperlimitRFON = 1.0;
            double lowerlimitRFOFF = 0.3;
            double upperlimitRFOFF = 1.0;

            AbusMeas abusMeas = new AbusMeas(mDut, "SYNTH: ABUS_RF_OUT", 0, measDelay_ms, measPeriod_ms, measNumAvg);
            string string_FreqFracnRfOutSyncLine = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}", "RFMode ;", "Frequency_MHZ ; ", "AbusReading;\r\n");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, string_FreqFracnRfOutSyncLine);

            // The sweep covers every entry of the frequency array, so the two ABUS arrays must be
            // at least that long.
            for (int i = 0; i <= mFreqFracnRfOutSyncFreqArray.Count - 1; i++)
            {
                // The array holds frequencies in Hz, while the instrument property expects MHz.
                mDut.Frequency_MHz = mFreqFracnRfOutSyncFreqArray[i]/1.0E6 ;
                mDut.OperationComplete();

                if (arrayName == "FREQ FRACN RF OUT SYNC ABUS")
                {
                    mFreqFracnRfOutSyncAbusArray[i] = abusMeas.MakeMeas();

                    GraphingService.AddPointToCurve(graph, curve, mFreqFracnRfOutSyncFreqArray[i] / 1.0E6, mFreqFracnRfOutSyncAbusArray[i]);
                    string_FreqFracnRfOutSyncLine = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}", arrayName + " ; ", (mFreqFracnRfOutSyncFreqArray[i] / 1.0E6) + " ; ", mFreqFracnRfOutSyncAbusArray[i] + "\r\n");
                    // Each limit check calls MakeMeas again, so it tests fresh readings rather
                    // than the value that was stored.
                    if (abusMeas.MakeMeas() < lowerlimitRFON || abusMeas.MakeMeas() > upperlimitRFON)
                    {
                        mPassStatus = false;
                    }
                }
                else if (arrayName == "FREQ FRACN RF OUT SYNC ABUS RF OFF")
                {
                    mFreqFracnRfOutSyncAbusRFOFFArray[i] = abusMeas.MakeMeas();

                    GraphingService.AddPointToCurve(graph, curve, mFreqFracnRfOutSyncFreqArray[i] / 1.0E6, mFreqFracnRfOutSyncAbusRFOFFArray[i]);
                    string_FreqFracnRfOutSyncLine = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}", arrayName + " ; ", (mFreqFracnRfOutSyncFreqArray[i] / 1.0E6) + " ; ", mFreqFracnRfOutSyncAbusRFOFFArray[i] + "\r\n");

                    if (abusMeas.MakeMeas() < lowerlimitRFOFF || abusMeas.MakeMeas() > upperlimitRFOFF)
                    {
                        mPassStatus = false;
                    }
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, string_FreqFracnRfOutSyncLine);
            }
        
             // The array is committed once per pass, after the whole sweep, and uses the pass
             // status collected so far.
             CommitModifiedArrayToDut(mPassStatus, arrayName);
        }

        private PrimaryOutcome UpdateStatus()
        {
            if (mPassStatus == true)
            {
                return PrimaryOutcome.Top_Pass;
            }
            else
            {
                return PrimaryOutcome.Fail;
            }
        }

        private void InitializeDut(string mode)
        {
            //Check to see if user has clicked on the "Pause After Module Finishes Checkbox".If so then PauseService.Check function will insert a pause at the end of this module execute and measurement execute.
            PauseService.Check(this);

            #region DUT setup

            mDut.PowerOnPreset();   
            mDut.WriteDevice("POW:NOIS:STAT ON");          

            //Set the nominal test frequency to 1.1 GHz because it is within the frequency range for sweep
            mDut.Frequency_MHz = 1100;
            mDut.OperationComplete();
            //Amplitude to -20 because offset is not yet calibrated in this module
            mDut.Amplitude_dBm = -20;
            mDut.AlcOpen = false;
            mDut.RFState = true;           

             //clear out errors that may have occurred in device initialization. 
             //we need to clean up any errors that may have occurred while initializing the 
             //device, before moving on with any other tests. 
            mDut.ClearErrorQueue();
            mDut.OperationComplete();

            //Read in the frequency cal index based on the string and check to see if the table was populated correctly at the factory.  If there are missing values, fill the cal array in the module.
            mFreqFracnRfOutSyncFreqArray = GetCalArrayForRead("FREQ FRACN RF OUT SYNC FREQ");
            
            // Three anchor entries show whether the table matches the expected layout. Index 0
            // should be just above 1 GHz, index 41 just above 2 GHz, and index 89 should be 3.2
            // GHz. The table needs at least 90 entries.
            if ((mFreqFracnRfOutSyncFreqArray[0] != 1000.000000001E6) || (mFreqFracnRfOutSyncFreqArray[41] != 2000.000000001E6) || (mFreqFracnRfOutSyncFreqArray[89] != 3200.0E6))
            {
                // our arrays didn't populate properly with the DOE data. incorrect step size 
                // NOT_ON_FACTORY_RTV_NOSTEPS || NOT_ON_FACTORY_RTV_WITHSTEPS
                mfillFreqArray = true;
            }            

            //Now go ahead and fill the array and commit the changes, if any
            //change to  the array happened based on the cal array data available from the DUT and mfillArray status 
            if (mfillFreqArray)
            {
                // Write access is taken before rebuilding so that the regenerated table can be
                // committed back to the instrument.
                mFreqFracnRfOutSyncFreqArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC FREQ"); 
                fillResizedArray("FREQ FRACN RF OUT SYNC FREQ");
            }
            
            else
                mFreqFracnRfOutSyncFreqArray = GetCalArrayForRead("FREQ FRACN RF OUT SYNC FREQ");            
                       
            //Get all the arrays for SA detector measurement
            mFreqFracnRfOutSyncAbusArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC ABUS");
            mFreqFracnRfOutSyncAbusRFOFFArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC ABUS RF OFF");            
            mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
                       
            // Mode 2 is selected for the duration of this cal. Cleanup sets it back to 1.
            mFreqFracnRfOutSyncConstArray[0] = 2.0;
            CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
            mDut.OperationComplete();

            // Index 50 of the frequency table is used as the starting frequency, which needs at
            // least 51 entries.
            mDut.Frequency_MHz = mFreqFracnRfOutSyncFreqArray[50] / 1.0E6; //sets the frequency to Abus RF Out in mode 2           
            mDut.ClearErrorQueue();           

            #endregion
        }

        #region cleanup

        protected override void UserCleanup()
        {
            mFreqFracnRfOutSyncConstArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC CONST");
           

            // Mode 1 is restored on every cleanup, even after a failed run.
            mFreqFracnRfOutSyncConstArray[0] = 1.0;
            CommitModifiedArrayToDut(mPassStatus, "FREQ FRACN RF OUT SYNC CONST");
            mDut.OperationComplete();
          
            if (mBootUpinOptSNmode == true)
                 mDut.WriteDevice("DIAG:MFG \"TEST_MODE,0\"");     // Do this to eat up the queue so that the remaining commands do not go in error ie., to clear out the queue
            else        
                 mDut.WriteDevice("DIAG:MFG \"TEST_MODE,1\"");    // Do this to eat up the queue so that the remaining commands do not go in error ie., to clear out the queue
            

            //Other than this point below in the cleanup everything should come above this line.
            base.UserCleanup();
        }

        #endregion
        #endregion

        #region Private Methods
        private void fillResizedArray(string arrayName)
        {                      
            int index = 0;

            // Ninety entries are written on a 25 MHz grid starting at 1000 MHz. Indices 0 and 41
            // are replaced with 1000.000000001 MHz and 2000.000000001 MHz.
            for (int n = 0; n <= 89; n++)                       
            {
                if (n == 0)
                {
                    mFreqFracnRfOutSyncFreqArray[n] = 1000.000000001E6;
                }
                else  if (n == 41)
                {
                    mFreqFracnRfOutSyncFreqArray[n] = 2000.000000001E6;
                }
                else 
                {
                    if (n > 41)
                    {
                        // From index 42 on, the grid index is shifted down by one because index 41
                        // holds the extra entry just above 2 GHz. This makes index 42 equal 2025
                        // MHz and index 89 equal 3200 MHz.
                        index = n - 1; // To Skip the Known Choke Frequency
                        mFreqFracnRfOutSyncFreqArray[(n)] = (1000 + (index) * 25) * 1.0E6;  //1.00002 GHz to 3.2 GHz             
                    }
                    else
                    {
                        // Below index 41 the plain grid is used, so index 40 is 2000 MHz and index
                        // 1 is 1025 MHz.
                        mFreqFracnRfOutSyncFreqArray[(n)] = (1000 + (n) * 25) * 1.0E6;  //1.00002 GHz to 3.2 GHz             
                    }
                }                                        
            }

            CommitModifiedArrayToDut(mPassStatus, arrayName);
        }         
       #endregion
    }    
}
