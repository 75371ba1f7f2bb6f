/*
 * Base for PSG adjustment measurements that binds the DUT submodule and maps the framework's
 * cal-array hooks onto it. Array reads and writes go straight to the DUT, size setting and
 * persisting do nothing, and applying refreshes the DUT's calibrations. At cleanup, the status
 * left by the subclass's UserRun decides whether modified or original arrays are committed. A -313
 * error seen after committing turns a passing run into Fail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using TmrCommon = Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.ModuleCommon.EnumTypes;
namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    public abstract class PsgAdjustmentBase : Agilent.CalTest.Common.BaseTypes.TmrMeasurementModule
    {
        public PsgAdjustmentBase(IContainer container) : base(container) { }
        public PsgAdjustmentBase() : base() { }

        [Resource(ResourceKind.SubModule, "DUT", false)]
        protected IPsgAdjustment mDut;

        /// <summary>
        /// Defaults to Ext1Input; the public setter lets it be changed before a run.
        /// </summary>
        private ExternalAnalogModInputEnum mExternalAnalogModInput = ExternalAnalogModInputEnum.Ext1Input;
        public ExternalAnalogModInputEnum ExternalAnalogModInput
        {
            get { return mExternalAnalogModInput; }
            set { mExternalAnalogModInput = value; }
        }
        /// <summary>
        /// Defaults to LowBand; the public setter lets it be changed before a run.
        /// </summary>
        private AdjustmentBandEnum mAdjustmentBand = AdjustmentBandEnum.LowBand;
        public AdjustmentBandEnum AdjustmentBand
        {
            get { return mAdjustmentBand; }
            set { mAdjustmentBand = value; }
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mDut = (IPsgAdjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(IPsgAdjustment));
            
        }

        /// <summary>
        /// Runs after the subclass's UserRun, so Status already holds that run's outcome; the DUT
        /// is reset before any arrays are committed.
        /// </summary>
        protected override void UserCleanup()
        {
            mDut.Reset();

            switch (this.Status)
            {
                case TmrCommon.PrimaryOutcome.Done:
                case TmrCommon.PrimaryOutcome.Pass:
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "Measurement passed...writing modified arrays");
                    
                    CommitModifiedArraysToDut();
                    // Drains the error queue until it reports 0, counting each -313 entry; for
                    // example, -313, -221, -313, 0 gives a count of two and a Fail status, while
                    // other codes are consumed without effect.
                    int nWriteAttempt = 0;
                    int errOp = 0;
                    do
                    {
                        errOp = mDut.GetErrorNumber(); 
                        if (errOp == -313) 
                        {
                            this.Status = PrimaryOutcome.Fail;  // erreur DUT prioritaire sur TPF
                            nWriteAttempt++;
                        }
                    } while (errOp != 0);
                    if (nWriteAttempt != 0)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "But it failed to write the arrays into the instruments, Memory Corruption happened, failed to write " + nWriteAttempt + " times");
                    }
                    break;
                // Any outcome other than Done or Pass writes back the original arrays instead of
                // the modified ones.
                default:
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MINIMAL, "Measurement failed...writing ORIGINAL arrays");
                    CommitOriginalArraysToDut();
                    break;
            }
            // Cleared so that the next run of this module starts without the abort flag set.
            mHasAborted = false;
        }


        protected override void WriteCalArray(string calArrayName, List<double> array)
        {
            mDut.WriteCalArray(calArrayName, array);
        }

        protected override List<double> GetCalArray(string calArrayName)
        {
            return mDut.GetCalArray(calArrayName);
        }

        protected override void SetCalArraySize(string calArrayName, int size)
        {
            // No call to set cal array size
            return;
        }

        protected override int GetCalArraySize(string calArrayName)
        {
            return mDut.GetCalArraySize(calArrayName);
        }

        protected override void PersistCalArrays()
        {
            // No call to persist cal arrays.
            return;
        }

        /// <summary>
        /// Applying means asking the DUT to reload its calibrations; no array data is sent here.
        /// </summary>
        protected override void ApplyCalArrays()
        {
            mDut.RefreshCals();
        }

    }
}
