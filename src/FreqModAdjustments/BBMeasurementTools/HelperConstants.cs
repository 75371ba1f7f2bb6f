/*
 * Holds shared public static settings: name strings, format strings with placeholders, a timeout,
 * a retry count and a limit value, all assignable at run time because none is const or readonly.
 */
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools
{
    public class HelperConstants 
    {

        public HelperConstants() { }

        public static string externalOverrideDACName = "REF: LEXTERNAL_OVERRIDE";
        public static string offsetCalOnLDACName = "IQM: OFFSET_CAL_ON_L";
        public static string amgExt50OhmsName = "AMG: EXT{0}_50_OHMS_H";
        public static string modulationPathOff = ":SOUR:{0}{1}:STAT OFF";
        public static int opCompleteTimeout = 15000;
        public static int opCompleteMaxTries = 10;
        public static double AbusMax = 12.0;
    }
}
