/*
 * Defines the PSG calibration test module, which puts every operation under one group name,
 * publishes a table of flag names with their expected values, and supplies a sub-module service
 * built from the host's equipment service. The flag table and the service are each created on
 * first access and cached in fields, so later reads return the same instances. Dispose releases
 * the base resources first and then the cached service, if one was created.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.Modules.PsgCalibration.Measurements;
using Agilent.CalTest.Modules.PsgCalibration.WrapperServices;

namespace Agilent.CalTest.Modules.PsgCalibration
{
    [System.ComponentModel.DesignerCategory("Code")]
    public class PsgCalibrationModule : TmrCalTestModule
    {
        /// <summary>
        /// Stays null until ExpectedFlagsAndValues is first read.
        /// </summary>
        private Dictionary<string, List<string>> mExpectedFlagsAndValues;
        /// <summary>
        /// Holds the wrapper service created on the first read of SubModuleService; it stays null
        /// if that property is never read.
        /// </summary>
        private Agilent.CalTest.Common.Services.SubModuleService mSubModuleService;

        public PsgCalibrationModule()
        { }

        public override Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get
            {
                // The first read builds six entries, for example "AdjustmentBand" mapping to four
                // values; any later read skips this block and returns the same dictionary.
                if (mExpectedFlagsAndValues == null)
                {
                    mExpectedFlagsAndValues = new Dictionary<string, List<string>>();
                    mExpectedFlagsAndValues.Add("LF_PAD Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("MM Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("V-Band Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("HF Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("AdjustmentBand", new List<string>(new string[] { "LowBand", "HighBand", "VBand", "HighPowerBand" }));
                    mExpectedFlagsAndValues.Add("ExternalAnalogModInput", new List<string>(new string[] { "Ext1Input", "Ext2Input" }));
                }
                return mExpectedFlagsAndValues;
            }
        }

        /// <summary>
        /// The operationID is ignored, so every operation reports the same group.
        /// </summary>
        public override string GetOperationGroupName(int operationID)
        {
            return "PSG Alignments";
        }

        protected override Agilent.CalTest.Common.Services.SubModuleService SubModuleService
        {
            get
            {
                // The equipment service comes from this component's GetService, and the explicit
                // cast throws InvalidCastException if a non-null service of another type is
                // returned.
                if (mSubModuleService == null)
                    mSubModuleService = new Agilent.CalTest.Modules.PsgCalibration.WrapperServices.SubModuleService((IEquipmentService)this.GetService(typeof(IEquipmentService)));
                return mSubModuleService;
            }
        }

        public override void Dispose() 
        {
            base.Dispose();
            // The null check skips disposal when SubModuleService was never read.
            if (mSubModuleService != null)
                mSubModuleService.Dispose();
        }
    }
}
