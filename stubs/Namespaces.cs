// Stand-in: namespaces of the outside libraries that the module only names in a using line and that hold
// nothing it calls. Compiled into the module itself: a namespace without types is not visible
// through a referenced assembly.
namespace Agilent.TMFramework { }
namespace Agilent.TMFramework.TestExec { }
namespace Agilent.TMDeveloper.ComponentModel { }
namespace Agilent.TMDeveloper.ComponentModel.Common { }
namespace Agilent.CalTest.ModuleCommon.EnumTypes { }
namespace Agilent.Etms.MeasurementDrivers.SS { }
namespace Agilent.Etms.MeasurementDrivers.SS.Interfaces { }
namespace Agilent.Etms.MeasurementDrivers.SS.Standalone { }
namespace Agilent.Etms.MeasurementDrivers.Standalone { }
namespace Agilent.Etms.Drivers.Standalone { }
namespace Agilent.Apa.MfgTools.PsgUtils { }
