/*
 * Runs the inherited LB ALC modulator calibration once for each argument set in a list. A
 * caller-supplied argument array is used as the only set. Without one, the sets are chosen from
 * the device: digital units get one vector run, and analog units get a CW run plus an SNR run when
 * option HY2 is present. Runs go in order and stop early on Cancel.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(205, "LB Alc Modulator Prep Cal", OperationTypeEnum.Adj,
                      OperationRecoverTypeEnum.All)]
    [DesignerCategory("Code")]
    public class LbAlcModPrepCal : LbAlcModulatorCal
    {
        public LbAlcModPrepCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public LbAlcModPrepCal()
        {
        }
#region LifeCycle Functions
        /// <summary>
        /// These empty overrides replace the inherited resource and ETE setup and cleanup with no
        /// action.
        /// </summary>
        protected override void GetRequiredResources()
        {
        }

        protected override void InitializeEte()
        {
        }

        protected override void CleanUpEte()
        {
        }
#endregion

        public override PrimaryOutcome UserRun(object[] vars)
        {
            List<object[]> varsList = new List<object[]>();

            // Explicit arguments bypass the device-based selection entirely.
            if(vars!=null)
            {
                varsList.Add(vars);
            }
            else
            {
                // The cast throws if mDut does not implement ISourceAdjustment.
                if(((ISourceAdjustment)mDut).IsDigital)
                {
                    varsList.Add(new object[] { "LB ALC MOD DRIVER CAL", "NB VECTOR" });
                }
                else
                {
                    varsList.Add(new object[] { "LB ALC MOD DRIVER CAL", "ANALOG CW" });
                    // An analog unit with HY2 gets a second pass. If the first pass returns
                    // Cancel, the second pass is skipped.
                    if(((ISourceAdjustment)mDut).OptionPresent("HY2"))
                    {
                        varsList.Add(new object[] { "LB ALC MOD DRIVER CAL", "ANALOG CW SNR" });
                    }
                }
            }

            foreach(object[] v in varsList)
            {
                // Status is overwritten on each pass, so only the last pass's outcome survives.
                Status = base.UserRun(v);
                if(Status==PrimaryOutcome.Cancel)
                {
                    break;
                }
            }

            // The list always holds at least one set, so Status has been assigned by the loop
            // before it is returned here.
            return Status;
        }
    }
}
