using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.TMFramework.ErrorDetection;
using Agilent.TMFramework;
using Agilent.TMFramework.Correction.ModuleInterface;
using Agilent.TMFramework.Correction.Foundation;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Utils;
using Agilent.CalTest.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Bits = Agilent.CalTest.Utils.Bits;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Frac-N VCO Bias adjustment
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(0x1ae, "Frac-N VCO Bias Adjustment", OperationTypeEnum.Adjustment)]
    public class FracNVcoBiasAdjustment : PsgAdjustmentBase
    {
        [Resource(ResourceKind.Submodule, "SpecAn", true)]
        private ISpectrumAnalyzer mSpectrumAnalyzer;

        private  int mVcoWaitTime = 2000;
        private string mTestName = "Frac-N VCO Bias Adjustment";
		

        // constructors
        public FracNVcoBiasAdjustment(IContainer container)
            : base(container) { }
        public FracNVcoBiasAdjustment()
            : base()
        {
        }

        /// <summary>
        /// If additional submodules are required for this module, override the UserAssemble method in the module class
        /// and call he appropriate GetSubmodule methods from the SubmoduleService.  
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            this.mSpectrumAnalyzer = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SpecAn", typeof(ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// Set up instruments for the Frac-N VCO bias adjustment
        /// </summary>
        protected override void UserSetup()
        {
            // Initialization
            base.UserSetup();

            // clear the device queue
            mDut.ClearErrorQueue();
            
        }

        /// <summary>
        /// Run the frac-N VCO bias adjustment
        /// </summary>
        /// <param name="vars">not used</param>
        /// <returns>true if pass</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // setup variables
            bool passed = true;
            // A list is built so the switch below can handle several action sets, but only one
            // entry is ever added.
            List<object[]> alVars = new List<object[]>();
			
            if (vars != null)
            {
                alVars.Add(vars);
            }
            else
            {
                // With no arguments the default action is the bias adjustment, so a plain run
                // still adjusts.
                alVars.Add(new object[] { "VCO BIAS ADJUSTMENT" });
            }
			
			// complex module, so it should use a carousel of test objects (measurements)
            foreach (object[] vars1 in alVars)
            {
                // Determine what the action is
                string action = Convert.ToString(vars1[0]);
				
				// potential action keywords
				switch (action)
                {
                    case "VCO BIAS ADJUSTMENT":		
                        passed &= PerformVcoBiasAdjustment();
                        break;

                    default:
                        // An unknown action keyword ends the run with an exception instead of a
                        // quiet pass.
                        throw new Exception("Invalid Action in " + mTestName);
                }
            }

            // do a common post run processing
            base.UpdateStatus(passed);
            return base.Status;
        }

        /// <summary>
        /// If cleanup is required implement the method as shown below.  This is automatically called following
        /// a test run (even if abort is issued).
        /// </summary>
        protected override void UserCleanup()
        {
            // Both instruments are reset here because cleanup also runs after an abort, which can
            // leave the Epot latches and analyzer settings changed.
            this.mDut.Reset();
            this.mSpectrumAnalyzer.Reset();
            base.UserCleanup();
        }


        /// <summary>
        /// Setup of the DUT and Spectrum Analyzer
        /// </summary>
        private void InitializeDutAndETE()
        {
            // Setup the PSG
            mDut.Reset();
            mDut.Amplitude_dBm = 0;
            mDut.Frequency_MHz = 750;
            // ABUS1 must be selected so the later F_2_ABUS readings go to the right node, and the
            // Epot select line is held low until the final value is latched.
            mDut.WriteLatch("CPU: ABUS_OUT", 1);            // Select ABUS1
            mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 0);	// Make sure Epot is Off
            mDut.RFState = true;

            // Do spectrum analyzer setup
            mSpectrumAnalyzer.Preset();
            mSpectrumAnalyzer.Frequency_MHz = 750;      
            mSpectrumAnalyzer.ReferenceLevel_dBm = 0;   
            mSpectrumAnalyzer.FrequencySpan_MHz = .1;     
            mSpectrumAnalyzer.SweepContinuousState = false;
            // A 1 kHz RBW with 1801 points over 100 kHz gives about 56 Hz per point, enough to
            // spot the carrier in the narrow span.
            mSpectrumAnalyzer.ResolutionBandwidth_MHz = .001;
            mSpectrumAnalyzer.SweepNumPoints = 1801;
        }
        
        /// <summary>
        /// Walk Epot DAC value at onset of noise skirt.
        /// </summary>
        private bool PerformVcoBiasAdjustment()
        {
            // The whole procedure is tried up to three times, and every try starts again from a
            // fresh setup.
            int tryCount = 0; 

            do
            {
                tryCount++;
                this.InitializeDutAndETE();

                // Step frequency to 750 MHz + IF freq
                // Do this to make sure the noise skirt is detected
                double origFreq = 721.6;
                mDut.Frequency_MHz = origFreq;		// Changed to 721.6 MHz according to HP3336A

                mSpectrumAnalyzer.Frequency_MHz = origFreq;
                double IFfreq;
                this.mDut.QueryDevice("DIAG:SAMP:IF?", out IFfreq);   // Measure IF Frequency
                // The fractional-N target is 750 MHz plus the measured IF, as in the comment
                // above, so the noise skirt lands where the analyzer looks.
                double newFreq = 750e6 + IFfreq;
                mDut.WriteDevice("diag:fracn:freq " + newFreq);       // Step Frequency

                // Step upwards to detect VCO signal & corresponding Epot for noise skirt
                mDut.WriteLatch("SMP: FM_MODE_A_B", 1);         // Engage Freq Dac
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);           // Step up
                int i = 0;
                // 100 up-steps drive the DAC to one end before the search begins, so the count is
                // measured from a known position.
                for (; i < 100; i++)
                {
                    this.PauseService.Check(this);
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }

                int count = 0;
                bool foundOne = false;
                double signalLevel;
                
                do
                {
                    this.PauseService.Check(this);
                    mSpectrumAnalyzer.TakeSweep();
                    mSpectrumAnalyzer.MarkerType = "Normal";
                    signalLevel = mSpectrumAnalyzer.MarkerRead();

                    // -20 dBm at the marker is taken as a present carrier; after 100 down-steps
                    // without one the adjustment fails at once with no retry.
                    if (signalLevel > -20)
                        {
                            foundOne = true;
                            }
                    else
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "No signal present; Will increment the DAC and check again.");
                            mDut.WriteLatch("SYNTH: UP_DOWN", 0);
                            mDut.WriteLatch("SYNTH: INCREMENT", 1);                 // Increment Frequency DAC
                            mDut.WriteLatch("SYNTH: INCREMENT", 0);
                            count++;
                            if (count == 100)
                                {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Too many DAC increments.  Cal will fail.");
                                return false;
                            }
                        }
                } while (!foundOne);

                mSpectrumAnalyzer.MarkerType = "Off";
                mSpectrumAnalyzer.FrequencySpan_MHz = 0;
                mSpectrumAnalyzer.SweepTime_s = .05;
                // Zero span centred 15 kHz above the carrier, with a 2.5 to 47.5 kHz band marker,
                // measures the skirt power rather than the carrier.
                mSpectrumAnalyzer.Frequency_MHz = origFreq + .015;    // Center to noise skirt
                mSpectrumAnalyzer.FrequencySpan_MHz = 0;
                mSpectrumAnalyzer.SweepContinuousState = false;
                mSpectrumAnalyzer.MarkerFunction = "Band";
                mSpectrumAnalyzer.MarkerSetBand(.0025, .0475);
                MiscUtils.sleep(mVcoWaitTime);
                mSpectrumAnalyzer.TakeSweep();
                double baseNoise = mSpectrumAnalyzer.MarkerRead();

                // Stepdown to force the signal to disappear for a certain time, 
                // while monitoring the Max Noise reading.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Finding pot setting which raises noise skirt at least 4 dB.");
                mDut.WriteLatch("SYNTH: UP_DOWN", 0);
                double noiseLevel;
                double noiseRise;
                do
                {
                    this.PauseService.Check(this);
                    count++;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                    MiscUtils.sleep(100);
                    mSpectrumAnalyzer.TakeSweep();
                    noiseLevel = mSpectrumAnalyzer.MarkerRead();
                    noiseRise = noiseLevel - baseNoise;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Count = " + count + "; Noise Meas = " + noiseRise);
                }
                while ((noiseRise < 4) & count < 100);

                // Now set it back up until the noise skirt starts to fall;
                // at this point the pot setting is at the low edge.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Finding pot settinga at onset of noise");
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);       // To go upward
                int lowCount = count;
                do
                {
                    this.PauseService.Check(this);
                    count--;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                    MiscUtils.sleep(100);
                    mSpectrumAnalyzer.TakeSweep();
                    noiseLevel = mSpectrumAnalyzer.MarkerRead();
                    noiseRise = noiseLevel - baseNoise;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Count = " + count + "; Noise Meas = " + noiseRise);
                }
                while ((noiseRise > 1) & ((lowCount - count) < 20));

                // Now wait
                MiscUtils.sleep(mVcoWaitTime);

                // Measure Abus Voltage
                double startAbus = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20.0, 10.0);
                // The target is the middle of a window about 0.172 to 0.177 V below the voltage
                // read at the onset, roughly 0.1746 V under it.
                double minAbus = startAbus - .17682539682539686;
                double maxAbus = startAbus - .17238095238095238;
                double targAbus = (minAbus + maxAbus) / 2;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "ABUS Target = " + targAbus);

                // Now do ratio search for target Abus
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Finding Epot setting to achieve target voltage");
                // With the direction set to 1 the ABUS voltage falls, so the loop runs until it
                // drops to the target or count reaches zero.
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);					// Going down in voltage
                double ABus = startAbus;
                double PreVolt;

                do
                {
                    this.PauseService.Check(this);
                    count--;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                    MiscUtils.sleep(100);
                    PreVolt = ABus;
                    ABus = mDut.ReadAbus("SYNTH: F_2_ABUS", 1024, 20.0, 10.0);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Count = " + count + "; Abus Meas = " + ABus);
                }
                while ((ABus > targAbus) & count != 0);

                int decCount;
                double finABus;
                // Whichever of the last two readings is nearer the target is kept: the previous
                // one takes two steps back, the last one a single step.
                if (PreVolt - targAbus < targAbus - ABus)
                {
                    decCount = 2;
                    finABus = PreVolt;
                }
                else
                {
                    decCount = 1;
                    finABus = ABus;
                }

                // Try to correct for hysteresis
                mDut.WriteLatch("SYNTH: UP_DOWN", 0);
                for (i = 1; i <= decCount; i++)
                {
                    count++;
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }

                // Setup the final voltage
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Final Count = " + count);

                // Set the frequency lock pot tuning
                mDut.WriteLatch("SYNTH: INCREMENT", 1);
                // The select line is pulsed to latch the current step into the Epot, then
                // released.
                mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 1);
                mDut.WriteLatch("SYNTH: L_SELECT_E_POT", 0);

                // Go back to the starting point
                mDut.WriteLatch("SYNTH: UP_DOWN", 1);
                // 100 steps with direction 1 bring the DAC back to its end stop, then count-1
                // steps the other way rebuild the final setting from that known start.
                for (i = 1; i <= 100; i++)
                {
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }

                // Now make final setting
                mDut.WriteLatch("SYNTH: UP_DOWN", 0);
                for (i = 1; i <= (count - 1); i++)
                {
                    mDut.WriteLatch("SYNTH: INCREMENT", 1);
                    mDut.WriteLatch("SYNTH: INCREMENT", 0);
                }

                // Check VCO Bias voltage
                if ((finABus >= 1.0) & finABus <= 1.4)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "VCO Bias Voltage = " + finABus);
                    mDut.WriteLatch("SMP: FM_MODE_A_B", 0);     // Disengage Freq Dac
                    return true;
                }

            } while (tryCount <= 2);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EngHigh, "Unable to adjust VCO bias within spec.  Aborting Adjustment.");
            return false;
        }

    }
}
