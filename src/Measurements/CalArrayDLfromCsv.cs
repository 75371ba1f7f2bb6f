using System;
using System.Linq;
using Agilent.CalTest.Modules.PsgCalibration.Measurements;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Trace.BinaryTrace;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.Tests;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.ModuleCommon.EnumTypes;
using TmrCommon = Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Loads default LB cal tables from CSV files into the DUT.
    /// </summary>
    [CalTestAlgorithmAttribute(998, "CalArrayDLfromCsv", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Resumable)]
    [DesignerCategory("Code")]
    class CalArrayDLfromCsv : PsgAdjustmentBase
    {
        public CalArrayDLfromCsv(IContainer container) : base(container) { }
        public CalArrayDLfromCsv() : base() { }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        public override TmrCommon.PrimaryOutcome UserRun(object[] vars)
        {
            // Each table is read from calArrayDir plus its array name plus .csv.
            string calArrayDir = @"R:\Corazon2\67D_Defaults\LbArrays\";
            // Down Load Lb Only Cal Arrays.  We can't take the resolutiion issue from these arrays.  It is currently the integers:
            /*
            LOWBAND FREQ (ATTEN)
            OUTPUT GAIN ADJUST
            OUTPUT GAIN ADJUST 2
            OUTPUT GAIN ADJUST 3
	         ALC MOD GAIN
	         ALC MOD GAIN 2
	         ALC MOD GAIN 3
	         ALC MOD BIAS
	         ALC MOD BIAS 1
	         ALC MOD BIAS 2
	         ALC MOD BIAS 3
	         ALC MOD BIAS 4
	         ALC PRELEVEL LUT
            */
            try
            {
                // Only the names listed here are loaded; the others in the comment above are left
                // as they are on the unit.
                downloadCsvCalArrayToDut("OUTPUT GAIN ADJUST 2", calArrayDir);
                downloadCsvCalArrayToDut("OUTPUT GAIN ADJUST 3", calArrayDir); 
                downloadCsvCalArrayToDut("ALC MOD GAIN", calArrayDir); 
                downloadCsvCalArrayToDut("ALC MOD GAIN 3", calArrayDir); 
                downloadCsvCalArrayToDut("ALC MOD BIAS 1", calArrayDir);
                downloadCsvCalArrayToDut("ALC MOD BIAS 2", calArrayDir); 
                downloadCsvCalArrayToDut("ALC MOD BIAS 3", calArrayDir); 
                downloadCsvCalArrayToDut("ALC MOD BIAS 4", calArrayDir);


            }
            catch (Exception ex)
            {
                LoggingUtils.logErrorMessage("CalArrayDLfromCsv.cs", ex.Message);
                throw;
            }
            
            // Done makes the base cleanup keep the arrays now in the DUT instead of restoring the
            // originals.
            this.Status = TmrCommon.PrimaryOutcome.Done;
            
            return this.Status;
        }
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        private void downloadCsvCalArrayToDut(string calArrayName, string calArrayDir)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "Downloading " + calArrayName + " Array to DUT.");
            String calArraypath = calArrayDir + calArrayName + ".csv";
            // Only indices 0 through 79 are written, so each CSV must cover at least 80 entries
            // for the range.
            PsgUtilities.DownloadCsvArrayIndexRange(mDut, calArraypath, calArrayName, 0, 79);
            
        }
    }
}
