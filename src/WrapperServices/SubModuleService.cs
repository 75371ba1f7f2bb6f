/*
 * Resolves named instruments for measurement modules. The base service is asked first, and only
 * when it returns nothing does this override build a driver itself from the IDirectIO device
 * registered under the same name. The requested type picks the driver class, the first matching
 * branch wins, and a driver built here is added to mDriverDictionary under the module name. When
 * nothing is found and throwException is true, the call throws either a no-match exception naming
 * the module and type or the exception raised while building.
 */
using System;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using System.Reflection;
using Agilent.Etms.MeasurementDrivers.SS;
using AgEtms = Agilent.Etms.MeasurementDrivers;

namespace Agilent.CalTest.Modules.PsgCalibration.WrapperServices
{
    [DesignerCategory("Code")]
    class SubModuleService : Common.Services.SubModuleService
    {
        public SubModuleService(IEquipmentService eqService)
            : base(eqService)
        {
            //empty
        }

        /// <summary>
        /// The base lookup is called with throwException false so that a miss can fall through to
        /// the construction below; the caller's flag is applied only at the end.
        /// </summary>
        public override object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            object module = base.GetSubmodule(requestor, moduleName, false);
            IDirectIO directIO;

            // Created up front as the default failure. The catch replaces it with the actual
            // error, so the caller sees the build failure rather than the generic no-match
            // message.
            Exception exception = new Exception(string.Format("SubModuleService could not find a match for {0} of type {1}", moduleName, type.Name));

            if (module == null)
            {
                try
                {
                    // (1) Modules that implement generic interfaces, such as DMM, Switch Matrix will be picked up automatically by base.GetSubmodule(...) method.

                    // (2) Check Modules that do not implement generic interfaces.
                    // At present, any of such modules need an IDirectIO driver object to be initialized.

                    // PsgAdjustmentDriver
                    if (type.IsAssignableFrom(typeof(IPsgAdjustment)))
                    {
                        if (module == null)
                        {
                            // IsAssignableFrom is true when the requested type is the interface
                            // itself or one of its base types, so a request for a broad type such
                            // as object is served by this first branch.
                            directIO = mEquipmentService.GetDevice(moduleName, typeof(IDirectIO)) as IDirectIO;
                            if (directIO != null)
                            {
                                module = new PsgAdjustmentDriver(directIO);
                            }
                        }
                    }
                    else
                    {

                        // (3) Check Modular Equipment Driver.
                        directIO = mEquipmentService.GetDevice(moduleName, typeof(IDirectIO)) as IDirectIO;

                        if (directIO == null)
                        {
                            // No IDirectIO device under this name: module stays null.
                        }
                        else if (type.IsAssignableFrom(typeof(IPowerSensor)))
                        {
                            module = new PowerSensorWithEPM(directIO);

                            if (ConfigurationService != null)
                            {
                                // The channel comes from the configuration flag "<name> Channel",
                                // upper-cased: "B" or "2" selects channel B and any other value
                                // selects channel A. With no configuration service, the driver's
                                // own default channel is kept.
                                switch (ConfigurationService.GetFlag(moduleName + " Channel").ToUpper())
                                {
                                    case "B":
                                    case "2": ((PowerSensorWithEPM)module).Channel = Etms.Drivers.Interfaces.PwrMtrChannel.B_MinusOne; break;

                                    default: ((PowerSensorWithEPM)module).Channel = Etms.Drivers.Interfaces.PwrMtrChannel.A_Zero; break;
                                }
                            }
                        }
                        else if (type.IsAssignableFrom(typeof(IPowerMeter)))
                        {
                            module = new PowerMeterDriver(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(ISpectrumAnalyzer)))
                        {
                            module = new XsaSpectrumAnalyzer(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(IModInputStimulus)))
                        {
                            module = new FG33XXXModInputStimulus(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(IFunctionGenerator)))
                        {
                            module = new AgEtms.FG33XXXFunctionGenerator(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(ICwSource)))
                        {
                            module = new AgEtms.EsgCwSourceDriver(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(IDigitalMultiMeter)))
                        {
                            module = new Dmm3458A(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(IAnalogModulationAnalyzer)))
                        {
                            module = new XSeriesAnalogModulationAnalyzer(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(IDigitalModulationAnalyzer)))
                        {
                            module = new XSeriesDigitalModulationAnalyzer(directIO);
                        }
                        else if (type.IsAssignableFrom(typeof(XsaSpectrumAnalyzer)))
                        {
                            // Reached for a request of the concrete XsaSpectrumAnalyzer class,
                            // which fails the ISpectrumAnalyzer test above because that test asks
                            // whether the interface converts to the requested type.
                            module = new XsaSpectrumAnalyzer(directIO);
                        }
                    }

                    // Only drivers built here are recorded, under moduleName; a module found by
                    // the base lookup skips this whole block.
                    if (module != null) mDriverDictionary.Add(moduleName, module);
                }
                catch (Exception ex) { exception = ex; }
            }
            // When throwException is false, an unresolved module is returned as null instead.
            if (module == null && throwException)
                throw exception;

            return module;
        }
    }
}
