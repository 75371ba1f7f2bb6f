/*
 * Reads a block of 16-bit words from the instrument's IQ20 EEPROM file-system latch, splits it
 * into calibration fields at fixed word offsets, and turns those fields into mixer-bias, prelevel
 * and gain-adjust calibration arrays. UserSetup must run before UserRun: it presets the
 * instrument, reads the detector ABUS node once, and fetches the frequency index arrays and the
 * read-write arrays that UserRun indexes. UserRun picks one of two word layouts from the FPGA
 * revision, maps each frequency onto a 43-point grid from 3.2 GHz to 20 GHz in 400 MHz steps, and
 * linearly interpolates the EEPROM tables at that grid position. Gain adjust 1 comes from
 * band-specific CW words up to 20 GHz. Above 20 GHz it comes from a minimize-offset DAC search
 * against EEPROM detector-voltage targets, or it copies the previous entry. The EEPROM lists are
 * instance fields that UserRun fills and every later step reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// class: CoraxDownloadMeas
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(521,
        @"Corax Download",
        OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.NoRecovery)]
    internal class CoraxDownloadMeas : PsgAdjustmentBase
    {
        private string mTestName = "CORAX Download";

        // Array size for reading 2048 bytes of data
        private double EepromWords = 1024; // will read 1024 values, which is 2048 bytes, in 16 bit words


        double mCoraxData;
        /// <summary>
        /// Milliseconds that UserSetup sleeps after the ABUS read, before it clears the error
        /// queue.
        /// </summary>
        int mWaitTime = 500;

        List<int> mWordUnused = new List<int>(); // Unused word
        List<int> mEepromSerialNum = new List<int>(); // eeprom serial number
        List<int> mEepromDay = new List<int>(); // eeprom day
        List<int> mEepromMonth = new List<int>(); // eeprom month
        List<int> mEepromYear = new List<int>(); // eeprom year
        /// <summary>
        /// The lists below are appended to with AddRange in UserRun and are not cleared in this
        /// class. Values from an earlier UserRun on the same instance therefore stay at the front,
        /// where index 0 and the table offsets read them.
        /// </summary>
        List<int> mEmpty = new List<int>(); // array to catch empty spots in the eeprom file
        /// <summary>
        /// Detector mid, detector UPC, gain UPC and the RF mod lists are filled only in the layout
        /// without the upconverter, each with a single word (gain UPC with 43).
        /// </summary>
        List<int> mEepromDetMidArray = new List<int>();
        List<int> mEepromDetUpcArray = new List<int>();
        List<int> mEepromEmptyArray = new List<int>();
        /// <summary>
        /// Gain 3 and gain 5 are filled only in the upconverter layout. UserRun reads gain 3 only
        /// when that layout is active, and the logging loops use Count, so the lists may safely be
        /// empty.
        /// </summary>
        List<int> mEepromGain2Array = new List<int>();
        List<int> mEepromGain3Array = new List<int>();
        List<int> mEepromGain5Array = new List<int>();
        List<int> mEepromGainUpcArray = new List<int>();
        List<int> mEepromCwGain1Array = new List<int>();
        List<int> mEepromCwGain2Array = new List<int>();
        List<int> mEepromCwGain3Array = new List<int>();
        List<int> mEepromCwGain4Array = new List<int>();
        List<int> mEepromDetVoltageArray1 = new List<int>();
        List<int> mEepromDetVoltageArray2 = new List<int>();
        List<int> mEepromDetVoltageArray3 = new List<int>();
        List<int> mEepromDetVoltageArray4 = new List<int>();
        List<int> mEepromDetVoltageArray5 = new List<int>();
        List<int> mEepromDetVoltageArray6 = new List<int>();
        List<int> mEepromPrelevelArray = new List<int>(); // eeprom prelevel
        List<int> mEepromRfMod1Array = new List<int>();
        List<int> mEepromRfMod2Array = new List<int>();
        List<int> mEepromVBLOArray = new List<int>(); // eeprom VBLO values
        List<int> mEepromDetOffsArray = new List<int>();


        /// <summary>
        /// RF chain frequencies in Hz. The code compares them with 3.2e9 and divides them by 1e6 to
        /// set the instrument frequency. They drive the gain-adjust loop, and each gain-adjust
        /// array is written at the same index.
        /// </summary>
        List<double> mFreqIndexArray;
        /// <summary>
        /// IQ20 frequencies in Hz. They drive the mixer-bias and prelevel loop, so the four IQ20
        /// write arrays need at least this many entries.
        /// </summary>
        List<double> mIq20IndexArray;
        /// <summary>
        /// These arrays are filled in UserSetup by GetCalArrayForReadWrite and written element by
        /// element in UserRun.
        /// </summary>
        List<double> mIQ20MixerBias1;
        List<double> mIQ20Prelevel1;
        List<double> mIQ20Prelevel2;
        List<double> mIQ20Prelevel3;      
        List<double> mGainAdjust1;
        List<double> mGainAdjust2;
        List<double> mGainAdjust3;
        List<double> mGainAdjust4;
 
        /// <summary>
        /// Of these names, only the two index names and the four output gain adjust names are
        /// passed to the cal-array lookups. The mixer-bias and prelevel arrays are looked up with
        /// string literals in UserSetup.
        /// </summary>
        string mFreqIndexArrayName = "RF CHAIN INDEX";
        string mIq20IndexArrayName = "IQ20 INDEX";
        string mWordUnusedArrayName = "Junk data";
        string mEepromSerialNumName = "EEPROM Serial Number";
        string mEepromDayName = "EEPROM day";
        string mEepromMonthName = "EEPROM Month";
        string mEepromYearName = "EEPROM Year";
        string mEepromCwGain1ArrayName = "EEPROM GAIN AJUST DAC 3.9GHz CW";
        string mEepromCwGain2ArrayName = "EEPROM GAIN AJUST DAC 6.5GHz CW";
        string mEepromCwGain3ArrayName = "EEPROM GAIN AJUST DAC 10.4GHz CW";
        string mEepromCwGain4ArrayName = "EEPROM GAIN AJUST DAC 16.4GHz CW";
        string mEepromDetVoltageArray1Name = "EEPROM RF DETECTOR VOLT 22GHz CW";
        string mEepromDetVoltageArray2Name = "EEPROM RF DETECTOR VOLT 26GHz CW";
        string mEepromDetVoltageArray3Name = "EEPROM RF DETECTOR VOLT 30GHz CW";
        string mEepromDetVoltageArray4Name = "EEPROM RF DETECTOR VOLT 34GHz CW";
        string mEepromDetVoltageArray5Name = "EEPROM RF DETECTOR VOLT 38GHz CW";
        string mEepromDetVoltageArray6Name = "EEPROM RF DETECTOR VOLT 42GHz CW";
        string mEepromDetMidArrayName = "EEPROM DETECTOR MID";
        string mEepromDetOffsArrayName = "EEPROM DETECTOR OFFSET";
        string mEepromVBLOArrayName = "EEPROM VBLO";
        string mEepromDetUpcArrayName = "EEPROM DETECTOR UPC";
        string mEepromEmptyArrayName = "EEPROM EMPTY";
        string mEepromGain2ArrayName = "EEPROM GAIN 2";
        string mEepromGain3ArrayName = "EEPROM GAIN 3";
        string mEepromGain5ArrayName = "EEPROM GAIN 5";
        string mEepromGainUpcArrayName = "EEPROM GAN UPC";
        string mEepromPrelevelArrayName = "EEPROM PRELEVEL";
        string mEepromRfMod1ArrayName = "EEPROM RF MOD 1";
        string mEepromRfMod2ArrayName = "EEPROM RF MOD 2";
        string mLatchNameArrayName = "LB PMAX";
        string mVBLOName = "IQ20 MIXER BIAS 1";
        string mGainAdjust1Name = "OUTPUT GAIN ADJUST 1";
        string mGainAdjust2Name = "OUTPUT GAIN ADJUST 2";
        string mGainAdjust3Name = "OUTPUT GAIN ADJUST 3";
        string mGainAdjust4Name = "OUTPUT GAIN ADJUST 4";
        string mEmpytName = "EMPTY List";

        /// <summary>
        /// Number of 16-bit words UserRun reads from the block reply. It is 279 (558 bytes) with
        /// the upconverter and 292 (584 bytes) without. Every GetRange offset in the chosen layout
        /// must stay below this count.
        /// </summary>
        int mWordUsed;


        /// <summary>
        /// Designer constructor; it hands the component container to the base class.
        /// </summary>
        public CoraxDownloadMeas(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CoraxDownloadMeas()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
        }

        /// <summary>
        /// Puts the instrument into a known state and binds the calibration arrays. UserRun depends
        /// on every array assigned here.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            // The preset comes first so that the ABUS zero and the RF-on that follow apply to a
            // preset state.
            mDut.PowerOnPreset();
            mDut.ZeroAbusNode();
            mDut.RFState = true;
            
            // Reads the RF detector ABUS node once before the settle delay. This method keeps
            // nothing from the call.
            mDut.ReadAbus("MID: IQ20_TC672RF_ABUS", 1024, 20, 10);

            System.Threading.Thread.Sleep(mWaitTime);
            // Runs after the sleep so that errors raised by the preset, RF-on and ABUS steps do
            // not stay queued.
            mDut.ClearErrorQueue();

            // Read arrays
            mFreqIndexArray = GetCalArrayForRead(mFreqIndexArrayName);
            // Read-only arrays supply frequencies. The read-write arrays below receive the values
            // UserRun computes.
            mIq20IndexArray = GetCalArrayForRead(mIq20IndexArrayName);


            // Write arrays
            mIQ20MixerBias1 = GetCalArrayForReadWrite("IQ 20 MIXER BIAS 1");
            mIQ20Prelevel1 = GetCalArrayForReadWrite("OUTPUT IQ 20 PRELEVEL 1");
            mIQ20Prelevel2 = GetCalArrayForReadWrite("OUTPUT IQ 20 PRELEVEL 2");
            mIQ20Prelevel3 = GetCalArrayForReadWrite("OUTPUT IQ 20 PRELEVEL 3");
            mGainAdjust1 = GetCalArrayForReadWrite(mGainAdjust1Name);
            mGainAdjust2 = GetCalArrayForReadWrite(mGainAdjust2Name);
            mGainAdjust3 = GetCalArrayForReadWrite(mGainAdjust3Name);
            mGainAdjust4 = GetCalArrayForReadWrite(mGainAdjust4Name);
        }

        /// <summary>
        /// Reads and decodes the EEPROM words, writes the interpolated IQ20 arrays, then fills the
        /// four gain-adjust arrays per RF chain frequency. It always returns Status after
        /// UpdateStatus(true).
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            
            // Instruments reaching above 20000 MHz get a measured gain adjust 1 above 20 GHz.
            // Others copy the previous entry.
            bool rfChainIIEn = mDut.MaxFrequency_MHz > 20000;
            bool upconverterEn = false;
            double revision;

            // read the I.F. sub-board revision
            revision = mDut.ReadLatch("MID: IQ20_FPGA_REV");
            // Revision 5 or higher selects the upconverter word layout. For example, revision 4
            // selects the 292-word layout.
            if (revision >= 5)
            {
                upconverterEn = true;
            }

            if (upconverterEn)
            {
                mWordUsed = 279; //Byte used =  2*mWordUsed
            }
            else
            {
                mWordUsed = 292; //Byte used =  2*mWordUsed
            }

            // Selects the EEPROM latch and then queries it as a block starting at 0 with length
            // 2048. The reply is consumed below as raw bytes.
            mDut.WriteDevice(String.Format("diag:latch:sel \"MID: IQ20_EEPROM_FILESYS\""));
            mDut.WriteDevice("diag:latch:val:block? 0,2048");
            List<int> eepromArray = new List<int>();

            int i;
            // Each word arrives high byte first. Bytes 0x01, 0x2C give (1 << 8) + 44 = 300. The
            // Int16 cast makes words signed: 0xFF, 0xFF gives -256 + 255 = -1.
            for (i = 0; i < mWordUsed; i++)
            {
                byte[] sensValue = mDut.ReadBytes(2);
                Int16 megaValue = (Int16)(Convert.ToInt16(sensValue[0]) << 8);
                megaValue += Convert.ToInt16(sensValue[1]);
                eepromArray.Add(megaValue);
            }


            // Reads whatever remains of the block reply after the word bytes so that it is not
            // taken as the answer to a later read. The returned text is not used.
            string endBlock = mDut.ReadDevice(); // dummy, we need to read end block

            // Words 0 to 2 go to the unused-word list in both layouts.
            mWordUnused.AddRange(eepromArray.GetRange(0, 3));

            // Upconverter layout. Five 43-word tables start at 54, 97, 140, 183 and 226, each 43
            // words after the last. The four CW gain words are at 269 to 272 and the six
            // detector-voltage words at 273 to 278. The last index, 278, is mWordUsed - 1.
            if (upconverterEn)
            {
                mEepromDay.AddRange(eepromArray.GetRange(3, 1));
                mEepromMonth.AddRange(eepromArray.GetRange(4, 1));
                mEepromYear.AddRange(eepromArray.GetRange(5, 1));
                mEepromSerialNum.AddRange(eepromArray.GetRange(6, 1));
                // Words 7 to 52 (46 words) go to the empty-spot list.
                mEmpty.AddRange(eepromArray.GetRange(7, 46));
                mEepromDetOffsArray.AddRange(eepromArray.GetRange(53, 1));
                mEepromVBLOArray.AddRange(eepromArray.GetRange(54, 43));
                mEepromPrelevelArray.AddRange(eepromArray.GetRange(97, 43));
                mEepromGain2Array.AddRange(eepromArray.GetRange(140, 43));
                mEepromGain3Array.AddRange(eepromArray.GetRange(183, 43));
                mEepromGain5Array.AddRange(eepromArray.GetRange(226, 43));
                mEepromCwGain1Array.AddRange(eepromArray.GetRange(269, 1));
                mEepromCwGain2Array.AddRange(eepromArray.GetRange(270, 1));
                mEepromCwGain3Array.AddRange(eepromArray.GetRange(271, 1));
                mEepromCwGain4Array.AddRange(eepromArray.GetRange(272, 1));
                mEepromDetVoltageArray1.AddRange(eepromArray.GetRange(273, 1));
                mEepromDetVoltageArray2.AddRange(eepromArray.GetRange(274, 1));
                mEepromDetVoltageArray3.AddRange(eepromArray.GetRange(275, 1));
                mEepromDetVoltageArray4.AddRange(eepromArray.GetRange(276, 1));
                mEepromDetVoltageArray5.AddRange(eepromArray.GetRange(277, 1));
                mEepromDetVoltageArray6.AddRange(eepromArray.GetRange(278, 1));
            }
            else
            {
                mEepromDay.AddRange(eepromArray.GetRange(1, 1));
                mEepromMonth.AddRange(eepromArray.GetRange(1, 1));
                mEepromYear.AddRange(eepromArray.GetRange(1, 1));
                mEepromSerialNum.AddRange(eepromArray.GetRange(3, 1));
                mEepromVBLOArray.AddRange(eepromArray.GetRange(54, 43));
                mEepromPrelevelArray.AddRange(eepromArray.GetRange(98, 43));
                mEepromDetMidArray.AddRange(eepromArray.GetRange(1, 1));
                mEepromDetUpcArray.AddRange(eepromArray.GetRange(1, 1));
                mEepromGain2Array.AddRange(eepromArray.GetRange(142, 43));
                mEepromGainUpcArray.AddRange(eepromArray.GetRange(186, 43));
                mEepromCwGain1Array.AddRange(eepromArray.GetRange(274, 1));
                mEepromCwGain2Array.AddRange(eepromArray.GetRange(275, 1));
                mEepromCwGain3Array.AddRange(eepromArray.GetRange(276, 1));
                mEepromCwGain4Array.AddRange(eepromArray.GetRange(277, 1));
                mEepromDetVoltageArray1.AddRange(eepromArray.GetRange(278, 1));
                mEepromDetVoltageArray2.AddRange(eepromArray.GetRange(279, 1));
                mEepromDetVoltageArray3.AddRange(eepromArray.GetRange(280, 1));
                mEepromDetVoltageArray4.AddRange(eepromArray.GetRange(281, 1));
                mEepromDetVoltageArray5.AddRange(eepromArray.GetRange(282, 1));
                mEepromDetVoltageArray6.AddRange(eepromArray.GetRange(283, 1));
                mEepromRfMod1Array.AddRange(eepromArray.GetRange(1, 1));
                mEepromRfMod2Array.AddRange(eepromArray.GetRange(1, 1));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "####################EEPROM Data####################");
            LogVerbosityEnum verb = LogVerbosityEnum.Development;

            // Prints day/month/year from index 0 of each list. Each list must therefore have at
            // least one entry, which both layouts provide.
            LoggingUtils.WriteTextBasedOnVerbosity(verb, "Eeprom Date = " + mEepromDay[0] + "/" + mEepromMonth[0] + "/" + mEepromYear[0]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Eeprom Serial Number = " + mEepromSerialNum[0]);

            // These loops run over the list's Count, so an empty list, such as the detector offset
            // in the 292-word layout, prints only its header line.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Eeprom Detector Offset= ");
            for (i = 0; i < mEepromDetOffsArray.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, String.Format(mEepromDetOffsArray[i] + ""));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Eeprom VBLO= ");
            for (i = 0; i < mEepromVBLOArray.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, String.Format(mEepromVBLOArray[i] + ""));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Eeprom Prelevel= ");
            for (i = 0; i < mEepromVBLOArray.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, String.Format(mEepromPrelevelArray[i] + ""));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Eeprom Gain Adjust 2= ");
            for (i = 0; i < mEepromVBLOArray.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, String.Format(mEepromGain2Array[i] + ""));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Eeprom Gain Adjust 3= ");
            for (i = 0; i < mEepromGain3Array.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, String.Format(mEepromGain3Array[i] + ""));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Eeprom Gain Adjust 5= ");
            for (i = 0; i < mEepromGain5Array.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, String.Format(mEepromGain5Array[i] + ""));
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Gain Adjust 1 (3.2-5 GHz) = " + mEepromCwGain1Array[0]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Gain Adjust 1 (5-8 GHz) = " + mEepromCwGain2Array[0]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Gain Adjust 1 (8-12.8 GHz) = " + mEepromCwGain3Array[0]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Gain Adjust 1 (12.8-20 GHz) = " + mEepromCwGain4Array[0]);
            // Each detector word is divided by 10000.0, so a word of 2500 prints as 0.25. The same
            // scaling gives the search target further down.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "RF Detector Volt. 22GHz CW = " + mEepromDetVoltageArray1[0] / 10000.0 + "mV");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "RF Detector Volt. 26GHz CW = " + mEepromDetVoltageArray2[0] / 10000.0 + "mV");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "RF Detector Volt. 30GHz CW = " + mEepromDetVoltageArray3[0] / 10000.0 + "mV");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "RF Detector Volt. 34GHz CW = " + mEepromDetVoltageArray4[0] / 10000.0 + "mV");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "RF Detector Volt. 38GHz CW = " + mEepromDetVoltageArray5[0] / 10000.0 + "mV");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "RF Detector Volt. 42GHz CW = " + mEepromDetVoltageArray6[0] / 10000.0 + "mV");

            // Interpolate vblo and prelevel
            double vbloFirstFreq = 3200000000.0;
            double fftInterval = 400000000.0; //fixed, calc by eepromCwIncreInterval * (block 8)

            // create vblo prelevel eeprom frequency array
            List<double> eepromFreqArray = new List<double>();
            // The loop adds 3.2e9 + i * 4e8 for i = 0 to 42. The last point, i = 42, gives exactly
            // 20e9, which passes the <= test because all these values are exact in double.
            for (i = 0; vbloFirstFreq + i * fftInterval <= 20000000000; i++)
            {
                eepromFreqArray.Add(vbloFirstFreq + i * fftInterval);
            }

            List<double> indexArray2048 = new List<double>();
            List<double> vbloArray = new List<double>();
            List<double> prelevelArray = new List<double>();
            List<double> prelevel3Arr20k = new List<double>();
            List<double> prelevel2Arr20k = new List<double>();

            // For each IQ20 frequency, this finds its fractional position on the grid and
            // interpolates VBLO and prelevel there.
            for (i = 0; i < mIq20IndexArray.Count; i++)
            {
                double freq = mIq20IndexArray[i];

                int multip;
                // Frequencies from 20 GHz to 28.5 GHz are divided by 3 and frequencies above 28.5
                // GHz by 5, which brings them back into the 3.2–20 GHz grid. For example, 27 GHz
                // maps to 9 GHz and 40 GHz maps to 8 GHz.
                if ((freq > 20000000000) && (freq <= 28500000000))
                {
                    multip = 3;
                }
                else if (freq > 28500000000)
                {
                    multip = 5;
                }
                else
                {
                    multip = 1;
                }

                // The scaled frequency is interpolated between (grid frequency, element number)
                // pairs, which turns it into a fractional grid position. If the lower bound is
                // element 14 (8.8 GHz), then 9 GHz gives 14.5. Both element e and e + 1 must exist
                // in the grid and in the EEPROM tables.
                int eepromArrayElement = MiscUtils.findIndexLowerBound(eepromFreqArray, freq / multip);
                double freqStepToEeprom = MiscUtils.linearInterpolate(freq / multip, eepromFreqArray[eepromArrayElement], eepromArrayElement, eepromFreqArray[eepromArrayElement + 1], eepromArrayElement + 1);
                indexArray2048.Add(freqStepToEeprom);

                // The fractional position is used as x between the two neighbouring VBLO words. At
                // position 14.5, with words 100 and 110, this gives 105, which is then passed to
                // pround with zero places.
                double tempVblo = MiscUtils.linearInterpolate(freqStepToEeprom, eepromArrayElement, mEepromVBLOArray[eepromArrayElement], eepromArrayElement + 1, mEepromVBLOArray[eepromArrayElement + 1]);
                double vblo = MiscUtils.pround(tempVblo, 0);
                vbloArray.Add(vblo);

                double tempPrelevel = MiscUtils.linearInterpolate(freqStepToEeprom, eepromArrayElement, mEepromPrelevelArray[eepromArrayElement], eepromArrayElement + 1, mEepromPrelevelArray[eepromArrayElement + 1]);
                prelevel3Arr20k.Add(MiscUtils.pround(tempPrelevel, 0));

                // Prelevel 2 is 0 and prelevel 1 is 255 for every point. Only prelevel 3 comes
                // from the EEPROM.
                prelevel2Arr20k.Add(0); // backward compatibility
                prelevelArray.Add(255);

                // Written at index i, the same index as the IQ20 frequency, so each write array
                // lines up with mIq20IndexArray.
                mIQ20MixerBias1[i] = vblo;
                mIQ20Prelevel1[i] = prelevelArray[i];
                // Prelevel 2 takes the zero column and Prelevel 3 takes the interpolated EEPROM
                // prelevel.
                mIQ20Prelevel2[i] = prelevel2Arr20k[i];
                mIQ20Prelevel3[i] = prelevel3Arr20k[i];
            }


            // testOk is not changed below, so the status update always receives true.
            bool testOk = true;

            // Calibration code segment for gain adjusts 1 and 2
            double target = 0;
            // Both names refer to the same gain-adjust DAC latch. One labels the iteration and the
            // other selects the DAC.
            string minOffDacName = "MID: IQ20_GAIN_ADJUST_DAC";
            string daqIndex = "MID: IQ20_GAIN_ADJUST_DAC";
            int gainAdjustsPtsPerRf = 100;
            int numberOfGainPts = 1;
            int agc = 25;

            // Search range and accuracy for gain adjust 1
            double gain1Low = 500;
            double gain1High = 0;
            double gain1Max = 3000;

            // Iteration stuff
            int iterationLimit = 20;
            double measAccuracy = .01;
            double settingAccuracy = 500;
            double offset = 0;
            double measMax = 1;

            List<double> freqTargetList = new List<double>(); // target frequencies list
            int freqTargetListCount = eepromFreqArray.Count();

            // One detector measurement and one DAC setting are built here and shared by the single
            // iteration object for every frequency. That is why the target and the last reading
            // are reset inside the loop.
            AbusMeas rfDetectorVolts_V = new AbusMeas(mDut, "MID: IQ20_TC672RF_ABUS", 0d, gainAdjustsPtsPerRf, numberOfGainPts, agc);

            DacSetting setting = new DacSetting(mDut, daqIndex, gain1Low, gain1High, gain1Max, measMax);
            MinimizeOffsetIteration rfDetFinder = new MinimizeOffsetIteration("Minimize Offset Iteration - " + minOffDacName,
                setting, rfDetectorVolts_V, gain1Low, 0, offset, measAccuracy, settingAccuracy, iterationLimit);

            // This loop is for all modules, gain adjusts 1 and 2 calibration are the same in all.
            for (i = 0; i < mFreqIndexArray.Count; i++)
            {
                double freq = mFreqIndexArray[i];
                mDut.Frequency_MHz = freq / 1e6;

                if (freq >= 3200000000)
                {
                    // Here we get the idex  
                    int multip;
                    // Same divide-by-1, 3 or 5 mapping as in the IQ20 loop, so both loops place a
                    // frequency at the same grid position.
                    if ((freq > 20000000000) && (freq <= 28500000000))
                    {
                        multip = 3;
                    }
                    else if (freq > 28500000000)
                    {
                        multip = 5;
                    }
                    else
                    {
                        multip = 1;
                    }

                    int eepromArrayElement = MiscUtils.findIndexLowerBound(eepromFreqArray, freq / multip);
                    double freqStepToEeprom = MiscUtils.linearInterpolate(freq / multip, eepromFreqArray[eepromArrayElement], eepromArrayElement, eepromFreqArray[eepromArrayElement + 1], eepromArrayElement + 1);
                    // The position is collected in freqTargetList and then used to interpolate the
                    // gain 2 table in the same way as VBLO.
                    freqTargetList.Add(freqStepToEeprom);
                    double temp = MiscUtils.linearInterpolate(freqStepToEeprom, eepromArrayElement, mEepromGain2Array[eepromArrayElement], eepromArrayElement + 1, mEepromGain2Array[eepromArrayElement + 1]);

                    mGainAdjust2[i] = MiscUtils.pround(temp, 0);

                    // With the upconverter, gain 3 is interpolated from its own table. Without it,
                    // gain 3 takes the same value as gain 2.
                    if (upconverterEn)
                    {
                        double temp2 = MiscUtils.linearInterpolate(freqStepToEeprom, eepromArrayElement,
                            mEepromGain3Array[eepromArrayElement],
                            eepromArrayElement + 1,
                            mEepromGain3Array[eepromArrayElement + 1]);

                        mGainAdjust3[i] = MiscUtils.pround(temp2, 0);
                    }
                    else
                    {
                        mGainAdjust3[i] = MiscUtils.pround(temp, 0);
                    }
                    // Gain Adjust 1 Calibration 
                    if (multip == 1)  // gain adjust 1 calibration on Single band outputs
                    {
                        if ((freq >= 3200000000) && (freq <= 5000000000))
                        {
                            mGainAdjust1[i] = mEepromCwGain1Array[0];
                        }
                        else if (freq <= 8000000000)
                        {
                            mGainAdjust1[i] = mEepromCwGain2Array[0];
                        }
                        else if (freq <= 12800000000)
                        {
                            mGainAdjust1[i] = mEepromCwGain3Array[0];
                        }
                        else if (freq <= 20000000000)
                        {
                            mGainAdjust1[i] = mEepromCwGain4Array[0];
                        }
                    }
                    else
                    {
                        if (rfChainIIEn)
                        {
                            if (freq / 1e6 <= mDut.MaxFrequency_MHz)
                            {
                                // The detector-voltage word is chosen by 4 GHz band above 20 GHz.
                                // For example, 30 GHz falls in the band up to 32 GHz and uses the
                                // third word; a word of 2500 makes the target 0.25.
                                if ((freq > 20000000000) && (freq <= 24000000000))
                                {
                                    target = (mEepromDetVoltageArray1[0] / 10000.0);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Frequency (MHz):" + freq / 1e6 + " Target RF Detector Volt. 22GHz CW = " + target + "V");
                                }
                                else if (freq <= 28500000000)
                                {
                                    target = (mEepromDetVoltageArray2[0] / 10000.0);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Frequency (MHz):" + freq / 1e6 + " Target RF Detector Volt. 26GHz CW = " + target + "V");
                                }
                                else if (freq <= 32000000000)
                                {
                                    target = (mEepromDetVoltageArray3[0] / 10000.0);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Frequency (MHz):" + freq / 1e6 + " Target RF Detector Volt. 30GHz CW = " + target + "V");
                                }
                                else if (freq <= 36000000000)
                                {
                                    target = (mEepromDetVoltageArray4[0] / 10000.0);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Frequency (MHz):" + freq / 1e6 + " Target RF Detector Volt. 34GHz CW = " + target + "V");
                                }
                                else if (freq <= 40000000000)
                                {
                                    target = (mEepromDetVoltageArray5[0] / 10000.0);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Frequency (MHz):" + freq / 1e6 + " Target RF Detector Volt. 38GHz CW = " + target + "V");
                                }
                                else if (freq <= 44000000000)
                                {
                                    target = (mEepromDetVoltageArray6[0] / 10000.0);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Frequency (MHz):" + freq / 1e6 + "Target RF Detector Volt. 42GHz CW = " + target + "V");
                                }

                                // perform RF detector control (calcg drive value)
                                rfDetFinder.DesiredMeas = target;
                                // The DAC search starts from the previous entry's gain adjust 1.
                                // This branch therefore needs i to be 1 or more, with the
                                // lower-index entry already filled.
                                setting.ApplySetting(mGainAdjust1[i - 1]);
                                // Clears the reading left by the previous frequency's search
                                // before the new search starts.
                                rfDetFinder.MeasValue = 0;

                                int iFinal, iMeasures;
                                // Runs the search that moves the DAC until the detector reading
                                // approaches the target. The iteration counts it returns are not
                                // used.
                                IterationRoutines.minimizeOffset(rfDetFinder, out iFinal, out iMeasures);

                                // The final DAC setting found by the search becomes gain adjust 1
                                // for this frequency.
                                mGainAdjust1[i] = rfDetFinder.ReadSetting();

                                // Gives the pause service a check point after each search. On long
                                // frequency lists, this is where a run can stop between points.
                                this.PauseService.Check(this);
                            }
                        }
                        else
                        {
                            // On instruments limited to 20 GHz or below, entries above 20 GHz
                            // carry the previous gain adjust 1 forward.
                            mGainAdjust1[i] = mGainAdjust1[i - 1];
                        }
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Development, "Frequency (MHz):" + freq / 1e6 + " GAIN Adjust 1 DAC = " + mGainAdjust1[i]);
                    // Gain adjust 4 mirrors gain adjust 1 for every entry at 3.2 GHz or above.
                    mGainAdjust4[i] = mGainAdjust1[i];
                }
                mGainAdjust1[i] = mGainAdjust1[i];
                mGainAdjust2[i] = mGainAdjust2[i];
                mGainAdjust3[i] = mGainAdjust3[i];
                mGainAdjust4[i] = mGainAdjust4[i];
            }

            UpdateStatus(testOk);
            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

    
    
    }






}
