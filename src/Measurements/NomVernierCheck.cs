/*
 * Defines an adjustment algorithm, registered with the framework under ID 101 as "Nom Vernier
 * Check" with no recovery type, that builds on the PSG adjustment base class. Its run step stores
 * MeasurementFailed in Status and returns that same value, and its cleanup step defers entirely to
 * the base class.
 */
using System;           // All Code
using System.ComponentModel;    // Required for Design-Time Supprt Types
using Agilent.TMFramework.DriverInterfaces;   // Driver References for slot access
using Agilent.TMFramework.ComponentModel; // Required for Measurement layers to integrate with Framework
using Agilent.TMFramework.MeasurementDrivers; // Required for TM.Framework Driver Interface references
using Agilent.CalTest.Common.ComponentModel;
using Agilent.TMFramework.Instrument.DriverInterface.ES;
using Agilent.TMFramework.InstrumentInterfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.SerialComm;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.Common.Serialization;
using Agilent.CalTest.Common.Common;
using Agilent.CalTest.Modules.PsgCalibration.WrapperServices;
using Agilent.CalTest.Common.BaseTypes.UserPrompt;
using Agilent.CalTest.Common.BaseTypes.UserPrompt.StaticControls;
using Agilent.CalTest.Common.BaseTypes.UserPrompt.DynamicControls;
using Agilent.Apa.MfgUtils.PsgUtils;
using Agilent.CalTest.Common.Equipment;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(101, "Nom Vernier Check", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    internal class NomVernierCheck : PsgAdjustmentBase
    {
        /// <summary>
        /// The container overload lets a designer host the component; both constructors only
        /// forward to the base class.
        /// </summary>
        public NomVernierCheck(IContainer container) : base(container)
        {}

        public NomVernierCheck() : base()
        { }

        /// <summary>
        /// The vars argument is not read, so every call yields MeasurementFailed whatever is passed
        /// in.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Status is assigned before the return, so the stored outcome and the returned outcome
            // are always the same value.
            Status = PrimaryOutcome.MeasurementFailed;
            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
}
