// Stand-in for the test executive framework's enums and attributes (Agilent.TMFramework,
// Agilent.CalTest.ModuleCommon): only the members that the module names.
using System;

namespace Agilent.TMFramework.ComponentModel
{
    /// <summary>The outcome of an algorithm. Pass/Passed and Fail/Failed are one outcome each.</summary>
    public enum PrimaryOutcome
    {
        Fail,
        Failed = Fail,
        Pass,
        Passed = Pass,
        Top_Pass = Pass,
        Done,
        Cancel,
        MeasurementFailed,
    }
}

namespace Agilent.CalTest.ModuleCommon
{
    public enum OperationTypeEnum { Adj, AdjustAndPost, Adjustment, AdjustmentFirmware, Admin, Administrator, Both, Cal, CalOnly, Calibration, CalibrationOrAdjust, Driver, None, Normal, OperationNotRequired, Other, Signal, Singular, Tester }

    public enum OperationRecoverTypeEnum { AdjustPointsFailed, All, AutoReconnect, CalState, CalibrateOnPostAdjustFail, Clean, NextMeasurement, NoRecovery, None, Normal, Off, OffReset, OperationNotRequired, Reattempt, RepeatAllOperations, ResetAfterCurrentRevision, Restart, Resumable, Retry, Stop, UseLastPassedValue }


    /// <summary>Names an algorithm to the host: its id and its display name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int id, string name) { Id = id; Name = name; }

        public CalTestAlgorithmAttribute(int id, string name, OperationTypeEnum operationType, OperationRecoverTypeEnum operationRecoverType = OperationRecoverTypeEnum.None)
            : this(id, name) { OperationType = operationType; RecoverType = operationRecoverType; }

        public int Id { get; }
        public string Name { get; }
        public OperationTypeEnum OperationType { get; }
        public OperationRecoverTypeEnum RecoverType { get; }
    }

}

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum ResourceKind { FUNCTION_GENERATOR_PSG, Assembly, CalTestSubmodule, Conditional, Device, DeviceDriver, Driver, FUNCTION, FuncGen, Host, Instrument, InstrumentDriver, Interface, MEASURING, Measurement, PowerSensor, RFSource, Signal, SubModule, Submodule }

    /// <summary>Declares an instrument or sub-module that an algorithm uses; the condition is host text.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class ResourceAttribute : Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name) { }
        public ResourceAttribute(ResourceKind kind, string name, bool optional) { }
        public ResourceAttribute(ResourceKind kind, string name, bool optional, string condition) { }
    }
}
