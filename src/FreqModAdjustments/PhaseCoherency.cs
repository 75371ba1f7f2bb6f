/*
 * Checks the phase coherency output ports of the signal generator under test, with one check for
 * each of the HCC, H1G and H1S options the DUT reports. Setup counts those options for the
 * progress bar, resets the DUT and presets the spectrum analyzer obtained in UserAssemble. UserRun
 * then runs the check for each installed option in turn. Each check asks the operator to move the
 * RF cable, sets the DUT to -120 dBm, takes one sweep and reads the marker peak on the analyzer,
 * and compares it with a -10 dBm floor; the H1S check also reads a DUT status bit. A failed check
 * can be retried through a Yes/No popup, and the combined result of all checks sets the status.
 */
using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.PsgCalibration.Measurements;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments
{
    /// <summary>
    /// Verifies the phase coherency output ports of the DUT.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(599, "Phase Coherency")]
    public class PhaseCoherency : PsgAdjustmentBase
    {
        /// <summary>
        /// The resource name "SpecAn" matches the name passed to SubmoduleService in UserAssemble,
        /// which fills this field before setup or run use it.
        /// </summary>
        [TMDeveloper.ComponentModel.Resource(TMDeveloper.ComponentModel.ResourceKind.Measurement, "SpecAn", true)]
        Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer mSpectrumAnalyzer;

        /// <summary>
        /// Number of the options HCC, H1G and H1S that the DUT reports, counted in UserSetup and
        /// used as the progress bar total; for example, a DUT with HCC and H1S gives 2.
        /// </summary>
        private int mTotalSteps = 0;

        public PhaseCoherency(IContainer container)
            : base(container)
        {
        }

        public PhaseCoherency()
            : base()
        {
        }

        #region Service Framework Lifecycle
        /// <summary>
        /// Calls the Assemble method to get modules and instrument requested from Measurement Toolkit
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // UserSetup and every port check call the analyzer, so this lookup must succeed before
            // either of them runs.
            mSpectrumAnalyzer = (Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SpecAn", typeof(Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// A method for setting up session variables and conditions
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            // One progress step per installed option, matching the IncrementProgress calls in
            // UserRun.
            if (mDut.OptionPresent("HCC")) mTotalSteps++;
            if (mDut.OptionPresent("H1G")) mTotalSteps++;
            if (mDut.OptionPresent("H1S")) mTotalSteps++;
            // Starts every run from a reset DUT and a preset analyzer; each check still sets all
            // the values it needs.
            mDut.Reset();
            mSpectrumAnalyzer.Preset();
        } // end of UserSetup

        /// <summary>
        /// A method for releasing any resources
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        #endregion
        /// <summary>
        /// This measurement will run through a series of simple measurements to verify the phase coherence hardware
        /// </summary>
        /// <param name="vars">
        /// No arguments for this measurement
        /// </param>
        /// <returns>
        /// Measurement Status
        /// </returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool passed = true;

            // The total must be set before the first IncrementProgress call below.
            SetProgressBarTotalSteps(mTotalSteps);

            if (mDut.OptionPresent("HCC"))
            {
                // The check is called before `&& passed` so that it still runs after an earlier
                // port has failed; with the operands swapped, a single failure would skip every
                // later port.
                passed = VerifyHcc() && passed;
                IncrementProgress();
            }
            if (mDut.OptionPresent("H1G"))
            {
                passed = VerifyH1g() && passed;
                IncrementProgress();
            }
            if (mDut.OptionPresent("H1S"))
            {
                passed = VerifyH1s() && passed;
                IncrementProgress();
            }

            // Update the status.
            UpdateStatus(passed);
            // Status is the base class value that UpdateStatus has just set from the combined
            // result.
            return Status;
        }

        private bool VerifyHcc()
        {
            // These five arrays are parallel and indexed by band, so index 0 checks 1000 MHz with
            // a 1 MHz span and 0.01 MHz RBW, and index 1 checks 5000 MHz with a 100 MHz span and
            // 0.1 MHz RBW; any new band needs an entry in each of them.
            double[] fcentArray = { 1000.0, 5000.0 };
            double[] fLowLimit = { -10.0, -10.0 };
            double[] fSpan = { 1.0, 100.0 };
            double[] fRBW = { 0.01, 0.1 };
            string[] fBand = { "Low Band", "High Band" };

            // Once a band fails, this stays false, yet the remaining bands are still checked and
            // logged.
            bool bretVal = true;

            for (int i = 0; i < fcentArray.Length; i++)
            {
                // Index 0 tells the operator to use the low band port and any other index the high
                // band port, so the text must follow the order of fcentArray.
                string popupMessage = string.Format("Remove the HCC jumpers and connect the Station RF cable to \"{0}\" (HCC) port",((i == 0) ? ".25-3.2 GHz OUT" : "3.2-10 GHz OUT"));

                PopupWindow(popupMessage, "Cont", "", "", "", "");

                bool bRetry;

                do
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("Checking HCC port for {0} at {1} MHz.", fBand[i], fcentArray[i]));

                    // Cleared on each pass so the loop repeats only when the operator answers Yes.
                    bRetry = false;

                    mDut.Frequency_MHz = fcentArray[i];
                    // The DUT is set to -120 dBm, so a peak that reaches the -10 dBm limit cannot
                    // come from its RF output.
                    mDut.Amplitude_dBm = -120;
                    mDut.RFState = true;
                    // Preset on every pass so that a retry starts from the same analyzer state;
                    // the settings below then override it.
                    mSpectrumAnalyzer.Preset();
                    mSpectrumAnalyzer.SweepContinuousState = false;
                    mSpectrumAnalyzer.ReferenceLevel_dBm = 10;
                    mSpectrumAnalyzer.Frequency_MHz = fcentArray[i];
                    mSpectrumAnalyzer.FrequencySpan_MHz = fSpan[i];
                    mSpectrumAnalyzer.ResolutionBandwidth_MHz = fRBW[i];
                    mSpectrumAnalyzer.MarkerFunction = "Off";
                    mSpectrumAnalyzer.MarkerType = "Normal";
                    mSpectrumAnalyzer.TakeSweep(true);
                    mSpectrumAnalyzer.MarkerToPeak();
                    double pwr = mSpectrumAnalyzer.MarkerRead();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("Power measured is {0} dBm.",pwr));

                    // With a -10 dBm limit, a reading of -12 dBm asks the operator to retry, while
                    // -8 dBm passes this band.
                    if (pwr < fLowLimit[i])
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "The Power at the current port is insufficient.");
                        popupMessage = "The Power at the current port is insufficient.  Would you like to try again?";
                        // Button 1 is Yes; any other return, including the 0 from a missing
                        // sequence service, fails the port and ends the loop.
                        if (PopupWindow(popupMessage, "Yes", "No", "", "", "") == 1)
                            bRetry = true;
                        else
                            bretVal = false;
                    }
                }
                while (bRetry);
            }

            return bretVal;
        }

        private bool VerifyH1g()
        {
            bool bretVal = true;
            string popupMessage = "Remove the H1G jumper and connect the Station RF cable to \"1 GHz OUT\" (H1G) port";

            PopupWindow(popupMessage, "Cont", "", "", "", "");

            bool bRetry;

            do
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "Checking H1G port.");

                bRetry = false;

                // The analyzer is centred on 1000 MHz while the DUT is tuned to 100 MHz at -120
                // dBm, so the peak that is read must come from the port under test.
                mDut.Frequency_MHz = 100;
                mDut.Amplitude_dBm = -120;
                mDut.RFState = true;
                mSpectrumAnalyzer.Preset();
                mSpectrumAnalyzer.SweepContinuousState = false;
                mSpectrumAnalyzer.ReferenceLevel_dBm = 10;
                mSpectrumAnalyzer.Frequency_MHz = 1000;
                mSpectrumAnalyzer.FrequencySpan_MHz = 1;
                mSpectrumAnalyzer.ResolutionBandwidth_MHz = 0.01;
                mSpectrumAnalyzer.MarkerFunction = "Off";
                mSpectrumAnalyzer.MarkerType = "Normal";
                mSpectrumAnalyzer.TakeSweep(true);
                mSpectrumAnalyzer.MarkerToPeak();
                double pwr = mSpectrumAnalyzer.MarkerRead();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("Power measured is {0} dBm.",pwr));

                // The same -10 dBm limit and Yes/No retry as the HCC check.
                if (pwr < -10)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "The Power at the current port is insufficient.");
                    popupMessage = "The Power at the current port is insufficient.  Would you like to try again?";
                    if (PopupWindow(popupMessage, "Yes", "No", "", "", "") == 1)
                        bRetry = true;
                    else
                        bretVal = false;
                }
            }
            while (bRetry);

            return bretVal;
        }

        private bool VerifyH1s()
        {
            bool bretVal = true;
            string popupMessage = "Remove the '1GHz REF' jumper and connect the Station RF cable to \"1 GHz REF OUT\" (H1S) port";

            PopupWindow(popupMessage, "Cont", "", "", "", "");

            bool bRetry;

            do
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "Checking H1S port.");

                bRetry = false;

                // The analyzer again watches 1000 MHz, here while the DUT is tuned to 1234.5 MHz.
                mDut.Frequency_MHz = 1234.5;
                mDut.Amplitude_dBm = -120;
                mDut.RFState = true;
                mSpectrumAnalyzer.Preset();
                mSpectrumAnalyzer.SweepContinuousState = false;
                mSpectrumAnalyzer.ReferenceLevel_dBm = 10;
                mSpectrumAnalyzer.Frequency_MHz = 1000;
                mSpectrumAnalyzer.FrequencySpan_MHz = 1;
                mSpectrumAnalyzer.ResolutionBandwidth_MHz = 0.01;
                mSpectrumAnalyzer.MarkerFunction = "Off";
                mSpectrumAnalyzer.MarkerType = "Normal";
                mSpectrumAnalyzer.TakeSweep(true);
                mSpectrumAnalyzer.MarkerToPeak();
                double pwr = mSpectrumAnalyzer.MarkerRead();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("Power measured is {0} dBm.",pwr));

                // 32767 enables all fifteen lower bits of the questionable frequency register
                // before its condition register is read.
                mDut.WriteDevice(":STAT:QUES:FREQ:ENAB 32767");
                mDut.WriteDevice(":STAT:QUES:FREQ:COND?");
                // A reply that is not a decimal number makes Convert.ToUInt32 throw, and the
                // exception leaves this check.
                uint condition = Convert.ToUInt32(mDut.ReadDevice());
                // Masking with 32 and shifting by 5 isolates bit 5: a reply of 32 or 33 gives
                // true, and 0 or 31 gives false.
                bool result = ((condition & (uint)32) >> 5) == 1;
                // A clear bit is reported as a locked loop; this takes precedence over the power
                // check, which runs only when the bit is set.
                if (!result)
                {
                    // Only the wording of the message depends on option UNY; both branches handle
                    // Yes and No in the same way.
                    if (mDut.OptionPresent("UNY"))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "The Offset loop is locked, but it should be unlocked at this time.");
                        popupMessage = "The Offset should be unlocked at this time.  Would you like to try again?";
                        if (PopupWindow(popupMessage, "Yes", "No", "", "", "") == 1)
                            bRetry = true;
                        else
                            bretVal = false;
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "The Sampler loop is locked, but it should be unlocked at this time.");
                        popupMessage = "The Sampler should be unlocked at this time.  Would you like to try again?";
                        if (PopupWindow(popupMessage, "Yes", "No", "", "", "") == 1)
                            bRetry = true;
                        else
                            bretVal = false;
                    }
                }
                else if (pwr < -10)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "The Power at the current port is insufficient.");
                    popupMessage = "The Power at the current port is insufficient.  Would you like to try again?";
                    if (PopupWindow(popupMessage, "Yes", "No", "", "", "") == 1)
                        bRetry = true;
                    else
                        bretVal = false;
                }
            }
            while (bRetry);

            return bretVal;
        }
        /// <summary>
        /// A method to handle the PopupWindow
        /// </summary>
        private int PopupWindow(string message, string sk1, string sk2, string sk3, string sk4, string sk5)
        {
            // The popup goes through the sequence service of the hosting container, which
            // GetService looks up on each call.
            ISequenceService service = (ISequenceService)(this.GetService(typeof(ISequenceService)));
            if (service != null)
                return service.PopupDialogBox(message, sk1, sk2, sk3, sk4, sk5);
            // Without a sequence service no dialog can be shown, and 0 is returned as if no
            // button was chosen; a failed measurement then fails its port instead of retrying.
            return 0;
        }

    } // end of class PhaseCoherency
} // end of the the namespace
