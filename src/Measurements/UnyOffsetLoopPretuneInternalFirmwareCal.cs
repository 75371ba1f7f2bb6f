/*
 * Runs the instrument's built-in offset-loop pretune adjustment for UNY or HNY units. UserAssemble
 * refuses firmware that sorts before C.06.17, and UserRun accepts no arguments.
 * PerformOffsetLoopPretuneFirmwareCal sends the service command, waits for completion, and fails
 * if the DUT then reports an error.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Algorithms_10x;
using Agilent.CalTest.ModuleCommon.Framework.FirmwareCalSupport;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.Modules;
using Agilent.Apa.MfgTools.Modules.MiscEquip;
using Agilent.Apa.MfgTools.ModuleServices;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers;

using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(416, "Offset Loop Pretune Internal Firmware Cal(UNY || HNY)", OperationTypeEnum.Driver, OperationRecoverTypeEnum.NextMeasurement)]
    [DesignerCategory("Code")]
    public class UnyOffsetLoopPretuneInternalFirmwareCal : PsgAdjustmentBase
    {
        private const string mTestName = "Offset Loop Pretune Internal Firmware Cal (UNY || HNY)";

        public UnyOffsetLoopPretuneInternalFirmwareCal(IContainer container) : base(container) { }
        public UnyOffsetLoopPretuneInternalFirmwareCal() : base() { }

        #region implemented abstract methods
        protected override void UserAssemble()
        {
            base.UserAssemble();

            //Firmware C.06.17 or greater is required for UNY || HNY
            if (((IInstrument)mDut).FWRev.CompareTo("C.06.17") < 0)
            {
                // Logs and then throws, so the measurement stops before setup whenever CompareTo
                // places the revision string before "C.06.17".
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PassFail, "The firmware version needs to be equal or greater than C.06.17 to run firmware OffsetLoopPretuneCalibration");
                throw new Exception("Firmware version needs to be greater or equal to C.06.17 at Offset Loop Pretune Internal Firmware Cal (UNY || HNY)");
            }
        }
        protected override void UserSetup()
        {
            base.UserSetup();
            mDut.ClearErrorQueue();
        }
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // A null or empty argument array runs the calibration; any argument throws.
            if (vars != null)
            {
                if (vars.Length != 0)
                {
                    throw new Exception("Unexpected arguments passed to run method for Offset Loop Pretune Internal Firmware Cal (UNY || HNY)");
                }
            }

            bool status = PerformOffsetLoopPretuneFirmwareCal();
 
            UpdateStatus(status);
            return Status;
        }
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        #endregion

        public bool PerformOffsetLoopPretuneFirmwareCal()
        {
            bool passed = true;

            // The queue is cleared right before the command, so the error number checked below
            // comes from what is queued from this point on.
            mDut.ClearErrorQueue();
            mDut.WriteDevice(":SERV:ADJ:OFFS");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PassFail, "Firmware OffsetLoopPretuneCalibration will take about 10 minutes");
            // Waits for the DUT to report operation complete, with 600000 passed as the limit.
            mDut.OperationComplete(600000); // 600 seconds
            // Any nonzero error number fails the calibration; success is judged only from the
            // error queue.
            if (mDut.GetErrorNumber() != 0)
            {
                passed = false;
            }

            return passed;
        }
    }
}
