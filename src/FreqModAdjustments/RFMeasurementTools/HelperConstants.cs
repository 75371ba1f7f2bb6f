namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.RFMeasurementTools
{
    /// <summary>
    /// Constants used by some of the measurement classes which should
    /// be created at the module level since they are used in all instruments. 
    /// These values are stored here to be used in only in Relic code.
    /// </summary>
    public class HelperConstants
    {
        public HelperConstants()
        {
        }

        /// <summary>
        /// Formatted strings hold placeholders filled with string.Format by callers.
        /// </summary>
        public static string externalOverrideDACName = "REF: LEXTERNAL_OVERRIDE";
        public static string offsetCalOnLDACName = "IQM: OFFSET_CAL_ON_L";
        public static string amgExt50OhmsName = "AMG: EXT{0}_50_OHMS_H";
        public static string modulationPathOff = ":SOUR:{0}{1}:STAT OFF";

        /// <summary>
        /// Fields are static and writable, so any change is seen by every user of these values.
        /// </summary>
        public static int opCompleteTimeout = 15000;
        public static int opCompleteMaxTries = 10;
        public static double AbusMax = 12;
    }
}
