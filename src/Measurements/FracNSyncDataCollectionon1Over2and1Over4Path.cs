/*
 * Drives the instrument through six fixed RF output frequencies, three tagged "1Over4" and three
 * tagged "1Over2", and at each one records paired ABUS RF-out readings taken under two
 * DIVIDER_DUAL_CTL settings. Setup presets the instrument and rewrites the stored "FREQ FRACN RF
 * OUT SYNC FREQ" table when its first entry is not the expected value. UserRun builds the list of
 * modes, sets the frequency for each mode, then hands the mode name to the collection routine.
 * Each row of readings is appended to a text file and to the verbose log. The two reading buffers
 * and mDut are shared across all modes.
 */
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using System.IO;






namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
/// <summary>
/// FracN Frequency Sync rfOut data collection on 1/4 and 1/2 path
/// </summary>

/// ---------------------------------------

[DesignerCategory("Code")]
[CalTestAlgorithmAttribute(95,"FracNDataCollectionsOn1Over2and1Over4Path")]
public class FracNSyncDataCollectionon1Over2and1Over4Path : PsgAdjustmentBase
{

/// <summary>Module constructor</summary>

	//----------------------------------------------------------------------------------

    public FracNSyncDataCollectionon1Over2and1Over4Path(System.ComponentModel.IContainer container) : base(container)
    {}

/// <summary>Class constructor</summary>

	//----------------------------------------------------------------------------------

    public FracNSyncDataCollectionon1Over2and1Over4Path() : base()
    {}

/// <summary>Assemble user code, does nothing</summary>

	//----------------------------------------------------------------------------------

	protected override void UserAssemble()
	{
		base.UserAssemble();
	}

/// <summary> perform setup operations </summary>
    //-----------------------------------------------------------------------------

    protected override void UserSetup()
	{
        base.UserSetup();
        // InitializeDut has to run here, before UserRun, because it presets the instrument and
        // loads mFreqFracnRfOutSyncFreqArray.
        InitializeDut("Analog");
	}



//----------------------------------------------------------------------

    List<double> mFreqFracnRfOutSyncFreqArray;
    /// <summary>
    /// This value and the next two are passed to every AbusMeas as its delay, period and averaging
    /// count.
    /// </summary>
    int measDelay_ms = 250;
    int measPeriod_ms = 100;
    int measNumAvg = 128;
    /// <summary>
    /// The field is static because the array field initializers below use it, and instance field
    /// initializers cannot read instance fields. It sets both buffer lengths and the number of rows
    /// collected per mode.
    /// </summary>
    private static int mNumberofPoints = 100;


    /// <summary>
    /// This flag is read by UpdateStatus and passed to CommitModifiedArrayToDut.
    /// </summary>
    private bool mPassStatus = true;

     /// <summary>
     /// localWriteToFile joins this directory and the file name with plain concatenation, so the
     /// directory must end with a separator. Because the file is only appended to, output from
     /// earlier runs stays in it.
     /// </summary>
     String mSavedDir = "C:\\PSG\\Corretto\\Measurements\\";
      string mFileName = "FRACN_RFONSatisticsBothPathesversusOnePath.txt";
    bool mfillFreqArray = false;


/// <summary> performs operations </summary>



   private double[] mFreq1Over4Path_MHz = new double[3] { 1000.000000001, 1500, 2000 };
   /// <summary>
   /// Indexes 0 to 2 map to the three "1Over2" case labels in UserRun.
   /// </summary>
   private double[] mFreq1Over2Path_MHz = new double[3] { 2000.000000001, 2500, 3000 };
   /// <summary>
   /// Both buffers are overwritten for each mode, so after a run they hold only the last mode's
   /// readings.
   /// </summary>
   private double[] mBothOn100Data = new double[mNumberofPoints];
   private double[] mOneOff100Data = new double[mNumberofPoints];




    //-----------------------------------------------------------------------------


    public override PrimaryOutcome UserRun(object[] vars)
    {

       
       LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, "FracN Rf Out Sync 1Over4 and 1Over2 pathes");

        string calmode = "";
        // When vars is given, only vars[0] is used, as a single mode. Otherwise all six modes run
        // in the order listed.
        List<object[]> items = new List<object[]>();
        items.Clear();
        if (vars != null)
        {
            items.Add(vars);
        }
        else
        {
            items.Add(new object[] { "RF_ON_1Over4_1GHZ1milHz" });
            items.Add(new object[] { "RF_ON_1Over4_1p5GHZ" });
            items.Add(new object[] { "RF_ON_1Over4_2GHZ" });
            items.Add(new object[] { "RF_ON_1Over2_2GHz1milhz" });
            items.Add(new object[] { "RF_ON_1Over2_2p5GHz" });
            items.Add(new object[] { "RF_ON_1Over2_3GHz" });

        }

        foreach (var item in items)
        {
            calmode = Convert.ToString(item[0]);
            switch (calmode)
            {
                case "RF_ON_1Over4_1GHZ1milHz":
                    mDut.Frequency_MHz = mFreq1Over4Path_MHz[0];
                    mDut.OperationComplete();
                    break;
                case "RF_ON_1Over4_1p5GHZ":
                    mDut.Frequency_MHz = mFreq1Over4Path_MHz[1];
                    mDut.OperationComplete();
                    break;
                case "RF_ON_1Over4_2GHZ":
                    mDut.Frequency_MHz = mFreq1Over4Path_MHz[2];
                    mDut.OperationComplete();
                    break;
                case "RF_ON_1Over2_2GHz1milhz":
                    mDut.Frequency_MHz = mFreq1Over2Path_MHz[0];
                    mDut.OperationComplete();
                    break;
                case "RF_ON_1Over2_2p5GHz":
                    mDut.Frequency_MHz = mFreq1Over2Path_MHz[1];
                    mDut.OperationComplete();
                    break;
                case "RF_ON_1Over2_3GHz":
                    mDut.Frequency_MHz = mFreq1Over2Path_MHz[2];
                    mDut.OperationComplete();
                    break;
                default:
                    // An unknown mode aborts the remaining modes before any collection or file
                    // output for that mode, because the switch runs first.
                    throw new Exception("no such a case");
            }
            // Only the six names accepted by the switch reach this call, so every call contains
            // either "1Over4" or "1Over2".
            FracNRfOutSyncDataCollections(calmode);

        }
        
   	UpdateStatus(mPassStatus);
  			return  base.Status;
    }



    private void FracNRfOutSyncDataCollections(string calMode)
    {

        AbusMeas abusRfoutMeas;
        // A new meter is built for each mode, with an offset of 0.0.
        abusRfoutMeas = new AbusMeas(mDut, "SYNTH: ABUS_RF_OUT", 0.0, measDelay_ms, measPeriod_ms, measNumAvg);
        string message;
        // The mode name is written to the file as a section header, followed by the column header
        // line.
        message = string.Format("{0,20:g11}", calMode+"\r\n");
        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message+"");
        localWriteToFile(mSavedDir, mFileName, message);
        message = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}", "Count;","Both_On ; ", "One_Off;\r\n");
        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message+"");
        localWriteToFile(mSavedDir, mFileName, message);

        // DIVIDER_PLUTO_CTL is set once per mode, to 64 for "1Over4" modes and to 0 for "1Over2"
        // modes. The OperationComplete call and the 100 ms sleep let the setting take effect
        // before measuring.
        if (calMode.Contains("1Over4"))
        {
            mDut.WriteLatch("SYNTH: DIVIDER_PLUTO_CTL", Convert.ToDouble(64));
            mDut.OperationComplete();
            System.Threading.Thread.Sleep(100);
        }
        else if (calMode.Contains("1Over2"))
        {
            mDut.WriteLatch("SYNTH: DIVIDER_PLUTO_CTL", Convert.ToDouble(0));
            mDut.OperationComplete();
            System.Threading.Thread.Sleep(100);
        }




        // Each pass takes two readings. For "1Over4", it writes 60, measures into
        // mBothOn100Data[ii], then writes 48 and measures into mOneOff100Data[ii]. For "1Over2",
        // the values are 3 and then 2. The two readings in a row are separated by at least the 100
        // ms sleep plus the measurement time.
        for (int ii = 0; ii <= mNumberofPoints - 1; ii++)
        {
            if (calMode.Contains("1Over4"))
            {
                mDut.WriteLatch("SYNTH: DIVIDER_DUAL_CTL", Convert.ToDouble(60));
                mDut.OperationComplete();
                System.Threading.Thread.Sleep(100);
            }
            else if (calMode.Contains("1Over2"))
            {
                mDut.WriteLatch("SYNTH: DIVIDER_DUAL_CTL", Convert.ToDouble(3));
                mDut.OperationComplete();
                System.Threading.Thread.Sleep(100);
            }
            mBothOn100Data[ii] = abusRfoutMeas.MakeMeas();

            if (calMode.Contains("1Over4"))
            {

                mDut.WriteLatch("SYNTH: DIVIDER_DUAL_CTL", Convert.ToDouble(48));
                mDut.OperationComplete();
                System.Threading.Thread.Sleep(100);
            }
            else if (calMode.Contains("1Over2"))
            {

                mDut.WriteLatch("SYNTH: DIVIDER_DUAL_CTL", Convert.ToDouble(2));
                mDut.OperationComplete();
                System.Threading.Thread.Sleep(100);
            }

           
            mOneOff100Data[ii] = abusRfoutMeas.MakeMeas();
            // Each row is formatted as "index ; bothOn ; oneOff". The values are joined into
            // strings before formatting, so the g12 specifier has no effect on them.
            message = string.Format("{0,20:g11} {1,15:g12} {2,15:g12}", ii + " ; ", mBothOn100Data[ii] + " ; ", mOneOff100Data[ii] + "\r\n");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message+"");
             localWriteToFile(mSavedDir, mFileName, message);

        }

        
  
    }
        
 

/// <summary>
/// This returns Pass whenever mPassStatus is true.
/// </summary>
private PrimaryOutcome UpdateStatus()
    {
     if (mPassStatus)
     {
       return PrimaryOutcome.Pass;
     }
     return PrimaryOutcome.Fail;         
   }

    void InitializeDut(string mode)
    {
        PauseService.Check(this);
        mDut.PowerOnPreset();
        mDut.WriteDevice("POW:NOIS:STAT ON");
        mDut.Frequency_MHz = 1100.0;
        mDut.OperationComplete();
        mDut.Amplitude_dBm = -20;
        mDut.AlcOpen = false;
        mDut.RFState = true;
        mDut.ClearErrorQueue();
        mDut.OperationComplete();

        // The table is first opened read-only. A first entry other than 1000000000.001 Hz triggers
        // a rewrite. That value equals mFreq1Over4Path_MHz[0], 1000.000000001 MHz, expressed in
        // Hz.
        mFreqFracnRfOutSyncFreqArray = GetCalArrayForRead("FREQ FRACN RF OUT SYNC FREQ");
        if (mFreqFracnRfOutSyncFreqArray[0] != 1000000000.001)
        {
            mfillFreqArray = true;
        }


        if (mfillFreqArray)
        {
            // The table is reopened read-write so that fillResizedArray can modify it and commit
            // it.
            mFreqFracnRfOutSyncFreqArray = GetCalArrayForReadWrite("FREQ FRACN RF OUT SYNC FREQ");

            fillResizedArray("FREQ FRACN RF OUT SYNC FREQ");


        }
        else
        {
            mFreqFracnRfOutSyncFreqArray = GetCalArrayForRead("FREQ FRACN RF OUT SYNC FREQ");

        }



        mDut.ClearErrorQueue();
      





    }


    //-----------------------------------------------------------------------------

    protected override void UserCleanup()
    {
        base.UserCleanup();
    }


    //--------------------------------------------------------------------------------------------------------
 


    //--------------------------------------------------------------------------------------------------------
    //
    private void fillResizedArray(string arrayName)
    {
            // This fills entries 0 through 88. Entry 0 gets 1000000000.001 Hz. Each other entry
            // gets (1000 + ii*25) MHz, so ii=1 gives 1025e6 and ii=88 gives 3200e6.
            for (int ii = 0; ii <= 88; ii++)
            {
                if (ii == 0)
                {
                    mFreqFracnRfOutSyncFreqArray[ii] = 1000000000.001;
                }
                else
                {
                    mFreqFracnRfOutSyncFreqArray[ii] = (1000 + ii * 25) * 1E6;
                }
            }
        
        // This writes the modified table back, passing the current pass flag along.
        CommitModifiedArrayToDut(mPassStatus, arrayName);//write index , write current array to pds
    }
    //
    //--------------------------------------------------------------------------------------------------------
    private void localWriteToFile(string toDirectory, string toFileName, string savedContent)
    {
        string theFileName = toDirectory + toFileName;
       // FileMode.Append creates the file if it does not exist and positions writes at its end.
       // The directory itself must already exist.
       System.IO.FileStream fileStream = new System.IO.FileStream(theFileName, System.IO.FileMode.Append, System.IO.FileAccess.Write);
    
       System.IO.StreamWriter streamWriter= new System.IO.StreamWriter(fileStream);
      
       streamWriter.Write(savedContent);
       // Closing the writer flushes its buffered text before the stream is released.
       streamWriter.Close();
       fileStream.Close();    



    }
}



}
