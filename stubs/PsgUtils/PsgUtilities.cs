// Stand-in for the PSG utility library (Agilent.Apa.MfgTools.PsgUtils): DUT helpers, cal array
// CSV files, and the rules of the ALC modulator's delta measurements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.PsgUtils
{
    public static class PsgUtilities
    {
        /// <summary>Turns on option 1EU (the ALC's peaking error messages) with a service command.</summary>
        public static void EnableOption1EU(IPsgAdjustment dut)
        {
            dut.WriteDevice("DIAG:OPT:ENAB \"1EU\"");
        }

        /// <summary>True when the firmware I/Q cal left an error in the DUT's queue; the queue is emptied.</summary>
        public static bool IqFwCalFailed(IPsgAdjustment dut)
        {
            bool failed = false;
            while (dut.GetErrorNumber() != 0)
                failed = true;
            return failed;
        }

        /// <summary>Writes the array to a CSV file: a line with the DUT's serial number, then one value per line.</summary>
        public static void WriteCalArrayToFile(IPsgAdjustment dut, string fileName, List<double> calArray)
        {
            List<string> lines = new List<string> { "Serial Number," + dut.SerialNumber };
            foreach (double value in calArray)
                lines.Add(value.ToString("R", CultureInfo.InvariantCulture));
            File.WriteAllLines(fileName, lines);
        }

        /// <summary>Loads the array a CSV file holds into the DUT in full.</summary>
        public static void DownloadDefaultArray(IPsgAdjustment dut, string fileName, string calArrayName)
        {
            dut.WriteCalArray(calArrayName, ReadCsvValues(fileName));
        }

        /// <summary>Loads entries first to last, both included, from a CSV file into the DUT's array; the others stay.</summary>
        public static void DownloadCsvArrayIndexRange(IPsgAdjustment dut, string fileName, string calArrayName, int first, int last)
        {
            List<double> values = ReadCsvValues(fileName);
            List<double> array = dut.GetCalArray(calArrayName);
            for (int i = first; i <= last; i++)
                array[i] = values[i];
            dut.WriteCalArray(calArrayName, array);
        }

        /// <summary>
        /// The ALC modulator gain rule: the measurement at the setting's present value (read
        /// back) less the measurement with the setting lowered by the delta. The setting is put back.
        /// </summary>
        public static double SettingDeltaMeas(Meas meas, Setting setting, double settingDelta)
        {
            double present = setting.ReadSetting();
            double high = meas.MakeMeas();
            setting.ApplySetting(present - settingDelta);
            double low = meas.MakeMeas();
            setting.ApplySetting(present);
            return high - low;
        }

        /// <summary>
        /// The ALC modulator linearity rule: the measurement at the mid setting less the value the
        /// straight line through the low and high settings' measurements gives there. The setting
        /// is put back.
        /// </summary>
        public static double AlcModLinDeltaMeas(Meas meas, Setting setting, double settingLo, double settingMid, double settingHi)
        {
            double present = setting.SettingValue;
            setting.ApplySetting(settingLo);
            double low = meas.MakeMeas();
            setting.ApplySetting(settingMid);
            double mid = meas.MakeMeas();
            setting.ApplySetting(settingHi);
            double high = meas.MakeMeas();
            setting.ApplySetting(present);
            return mid - (low + (high - low) * (settingMid - settingLo) / (settingHi - settingLo));
        }

        /// <summary>The numbers of the file's lines that hold only numbers (comma separated), in order; other lines (a header) are skipped.</summary>
        private static List<double> ReadCsvValues(string fileName)
        {
            List<double> values = new List<double>();
            foreach (string line in File.ReadAllLines(fileName))
            {
                List<double> fields = new List<double>();
                foreach (string field in line.Split(','))
                    if (double.TryParse(field.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        fields.Add(value);
                if (fields.Count == line.Split(',').Length)
                    values.AddRange(fields);
            }
            return values;
        }
    }
}
