/*
 * Copies a fixed series of attenuator calibration arrays from the device under test into CSV
 * files. UserRun builds each array name and passes it to writeCalArrayToCsv, which reads the array
 * from mDut and hands it to PsgUtilities for writing. The first exception ends the loop and is
 * only logged, and the step reports Pass either way.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(999, "CalArrayExtraction", OperationTypeEnum.Other)]
    class CalArrayExtraction : PsgAdjustmentBase
    {
        public CalArrayExtraction(IContainer container)
            : base(container)
        {
        }

        public CalArrayExtraction()
        {
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            string CalArrayFolder;

            {
                CalArrayFolder = "R:\\Corazon2\\57D_CalArrays\\SN20_original\\Atten Arrays\\";

                try
                {
                    // The loop yields d = 25, 35, …, 115 (a + i*b stays at or below c), so ten
                    // arrays are exported, from "ATTEN 25DB" to "ATTEN 115DB".
                    for (int a = 25, b = 10, c = 115, i = 0; a + i * b <= c; i++)
                    {
                        int d = a + i * b;
                        writeCalArrayToCsv("ATTEN " + d + "DB", CalArrayFolder);
                    }
                }
                catch (Exception e)
                {
                    // Arrays after the one that failed are not exported, and the error is only
                    // written to the log.
                    LoggingUtils.logErrorMessage("CalArrayExtraction.cs", e.Message);
                }
            }
            Status = PrimaryOutcome.Pass;
            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        private void writeCalArrayToCsv(string calArrayName, string calArrayDir)
        {
            List<double> calArray = new List<double>(); //< holds calArray data temporarily
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, "Writing " + calArrayName + " Array to csv file.");
            // The folder is joined by plain concatenation, so it must end with a separator, e.g.
            // "ATTEN 25DB" becomes "<folder>ATTEN 25DB.csv".
            string fileName = calArrayDir + calArrayName + ".csv";
            calArray = mDut.GetCalArray(calArrayName);
            PsgUtilities.WriteCalArrayToFile(mDut, fileName, calArray);
        }
    }
}
