// Shells of the calibration library's measurement and setting classes, to be written in full.
namespace Agilent.CalTest.Common.CommonTypes
{
    public class DacSetting { }
    public class Setting { }
    public class AbusMeas { }
    public class SpecAnalyzerMeas { }
    public class MinimizeOffsetIteration { }
}
