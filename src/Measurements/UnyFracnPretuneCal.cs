/*
 * Calibrates the FracN pretune DAC for a series of DUT frequencies by nulling an internal
 * integrator voltage read over the DUT's analog bus. UserSetup routes the bus output, sets 1000
 * MHz at -5 dBm with RF on, and loads the writable pretune array. UserRun sizes the progress bar
 * from that array and runs the cal. Entry i is tuned at 1000 + i * 1.5625 MHz. The stored code is
 * written and the bus is read, then the code is stepped one count at a time toward a near-zero
 * reading. The result is written back to the same entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommonUserControls;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(410, "FracN Pretune Cal (UNY || HNY)", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    public class UnyFracnPretuneCal : PsgAdjustmentBase
    {
        private const string mTestName = "FracN Pretune Cal";
        private const string mFracNPretuneCalArrayName = "FREQ FRACN PRETUNE DAC";
        private const double mFreq_mhz = 1000.0;

        private List<double> mFracNPretuneCalArray;

        public UnyFracnPretuneCal(IContainer container) : base(container) { }
        public UnyFracnPretuneCal() : base() { }

        protected override void UserAssemble()
        {
            base.UserAssemble();
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            mDut.PowerOnPreset();
            mDut.ZeroAbusNode();
            mDut.RFState = true;

            mDut.Amplitude_dBm = -5.0;
            mDut.Frequency_MHz = mFreq_mhz;
            mDut.WriteLatch("CPU: ABUS_OUT", 1.0);

            mDut.ClearErrorQueue();

            mFracNPretuneCalArray = this.GetCalArrayForReadWrite(mFracNPretuneCalArrayName);
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Only a null or empty argument list is accepted.
            if (vars != null && vars.Length != 0)
            {
                throw new Exception("Unexpected arguments passed to run method for FracN Pretune Cal");
            }

            // The counting loop leaves totalSteps equal to the array's element count, one progress
            // step per entry.
            int totalSteps = 0;
            for (int i=0; i < mFracNPretuneCalArray.Count; i++)
            { 
                totalSteps++;
            }
            SetProgressBarTotalSteps(totalSteps);

            bool passed = PerformFracNPretuneCal();
            UpdateStatus(passed);
            return Status;
        }

        protected override void UserCleanup()
        {            
            base.UserCleanup();
        }

        public bool PerformFracNPretuneCal()
        {
            double test, cvco, dac;
            int sleeptime = 150;
            double epsilon = 0.0035;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "Performing FracN pretune cal");

            for (int i = 0; i < mFracNPretuneCalArray.Count; i++)
            {
                IncrementProgress();
                PauseService.Check(this);

                // For example, entry 3 is tuned at 1000 + 3 * 1.5625 = 1004.6875 MHz.
                double dut_freq = mFreq_mhz + (i * 1.5625);
                mDut.Frequency_MHz = dut_freq;
                // The VCO frequency queried here is only logged.
                mDut.QueryDevice("DIAG:FRACN:FREQ?", out cvco);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "DUT Freq= " + dut_freq + " VCO Freq= " + cvco);

                dac = mFracNPretuneCalArray[i];
                mDut.WriteLatch("SYNTH: PRETUNE_DAC", dac);
                // The 150 ms wait lets the reading settle after the first write. The single-code
                // steps below read back without waiting.
                Thread.Sleep(sleeptime);
                test = mDut.ReadAbus("SYNTH: ABUS_INT_OUTPUT", 1024, 20, 1);

                // A first reading strictly between 0 and 0.0035 keeps the stored code. A reading
                // of exactly 0.0035 matches none of the branches and also keeps it.
                if (test > 0 && test < epsilon)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "DAC= " + dac + " Abus= " + test);
                }
                else
                {
                    // Readings at or below 0 lower the code and readings above 0.0035 raise it.
                    // Each walk stops once the reading lies strictly between -0.0035 and 0.0035.
                    if (test < epsilon) // decrement
                    {
                        do
                        {

                            PauseService.Check(this);
                            dac -= 1;
                            mDut.WriteLatch("SYNTH: PRETUNE_DAC", dac);
                            test = mDut.ReadAbus("SYNTH: ABUS_INT_OUTPUT", 1024, 20, 1);
                            // The limit is checked before the loop condition, so reaching code 0
                            // fails the whole cal even if that reading is in band. Entries not yet
                            // processed keep their stored values.
                            if (dac == 0)
                            {
                                LoggingUtils.logErrorMessage("PerformFracNPretuneCal()", "Unable to adjust FracN pretune DAC. Value too low.");
                                return false;
                            }
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "DAC= " + dac + " Abus= " + test);

                        } while ((test <= -epsilon || test >= epsilon));
                    }
                    else if (test > epsilon) // increment
                    {
                        do
                        {
                            PauseService.Check(this);
                            dac += 1;
                            mDut.WriteLatch("SYNTH: PRETUNE_DAC", dac);
                            test = mDut.ReadAbus("SYNTH: ABUS_INT_OUTPUT", 1024, 20, 1);

                            // As with the lower limit, reaching 4095 ends the cal with false
                            // before the in-band test is applied.
                            if (dac == 4095)
                            {
                                LoggingUtils.logErrorMessage("PerformFracNPretuneCal()", "Unable to adjust FracN pretune DAC. Value too high.");
                                return false;
                            }

                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, "DAC= " + dac + " Abus= " + test);

                        } while ((test <= -epsilon || test >= epsilon));
                    }
                }
                mFracNPretuneCalArray[i] = dac;
            }
            return true;
        }
    } // end class UnyFracnPretuneCal
} // end namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
