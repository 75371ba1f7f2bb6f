/*
 * Adjusts the pre-level reference DAC across frequency so that a power sensor reads a
 * frequency-dependent target while digital modulation is on. UserSetup presets the DUT, turns on
 * digital modulation and RF, and loads a read-only frequency index array and a writable prelevel
 * array, which are used in parallel by position. UserRun walks the index array. At each in-range
 * point it starts the DAC from the stored value and tunes it with an iterative offset-minimising
 * routine. It then stores the resulting setting, reports it as a frequency-indexed result and
 * plots it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommonUserControls;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    [CalTestAlgorithm(110, "Digital Prelevel Adjustment", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    public class DigitalPrelevel : PsgAdjustmentBase
    {
        [Resource(ResourceKind.Instrument, "HF", false)]
        private IPowerSensor mPowerSensor;

        private List<double> mFreqIndexArray;
        private List<double> mPrelevelArray;

        private string mPrelevelArrayName = "OUTPUT PRELEVEL 3";
        private string mFreqIndexArrayName = "IQ INDEX";

        public DigitalPrelevel(IContainer container) : base(container) { }
        public DigitalPrelevel() : base() { }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "HF", typeof(IPowerSensor), true);
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            mPowerSensor.Reset();
            mPowerSensor.OperationComplete();

            mDut.PowerOnPreset();
            mDut.DigModState = true;
            mDut.RFState = true;

            mFreqIndexArray = this.GetCalArrayForRead(mFreqIndexArrayName);
            mPrelevelArray = this.GetCalArrayForReadWrite(mPrelevelArrayName);
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            double rfPowFirstDac = 4095;
            double rfPowStepDac = 1500;
            double startFreq = mDut.MinFrequency_MHz;
            double stopFreq = 3200;
            double calFreq_MHz;
            double lastCalFreq_MHz = 0;

            // The progress total is the index-array position returned for 3200 MHz, given in Hz to
            // match the array's units.
            SetProgressBarTotalSteps(MiscUtils.findIndexLowerBound(mFreqIndexArray, stopFreq * 1e6));

            double desMeas;
            int errFlag, totalIter;
            IXYGraphProperties graph;
            IXYCurveProperties curve;
            CreateGraph(startFreq, stopFreq, out graph, out curve);

            // The DAC helper drives the named latch and is seeded from the first stored prelevel
            // value.
            DacSetting dacSetting = new DacSetting(
                        mDut,
                        "LBOUT: PRE_LEVEL_REF_DAC",
                        mPrelevelArray[0],
                        rfPowStepDac,
                        rfPowFirstDac,
                        1.0);

            dacSetting.ApplySetting(mPrelevelArray[0]);  // make sure the first iteration is performed with dac close to the right value

            PowerMeterMeas powerMeasure = new PowerMeterMeas(mPowerSensor, "Prelevel Measurement", 0, false, 1);


            // Couples the DAC setting to the power reading. The desired reading is replaced at
            // every frequency before the routine runs.
            MinimizeOffsetIteration iteration =
                new MinimizeOffsetIteration(
                "Digital Prelevel",
                dacSetting,
                powerMeasure,
                dacSetting.SettingValue,
                powerMeasure.MeasValue,
                0,
                0.05,
                1.0,
                20);


            int i = 0;
            foreach (double value in mFreqIndexArray)
            {
                // Index entries are in Hz, so 1.5e9 becomes 1500 MHz.
                double fli = (double)value;
                calFreq_MHz = fli / 1e6;
                // Only points from the DUT's minimum frequency up to 3200 MHz are adjusted. Other
                // points go straight to the logging and store below, which then use the
                // iteration's current setting.
                if (calFreq_MHz >= startFreq && calFreq_MHz >= mDut.MinFrequency_MHz && calFreq_MHz <= stopFreq && calFreq_MHz <= stopFreq)
                {
                    mPowerSensor.Frequency_MHz = calFreq_MHz;
                    mDut.Frequency_MHz = calFreq_MHz;
                    // i counts every processed entry, so each point starts from its own stored
                    // value at the same position.
                    dacSetting.ApplySetting(mPrelevelArray[i]);  // make sure the first iteration is performed with dac close to the right value

                    // determine the target power for this frequency
                    iteration.MakeMeas();
                    // The target is -6 up to 250 MHz and then rises linearly by 3.5 per 3750 MHz.
                    // At 3200 MHz it is -6 + 3.5 * 2950 / 3750, about -3.25.
                    if (calFreq_MHz <= 250)
                    {
                        desMeas = -6;
                    }
                    else
                    {
                        desMeas = -6 + 3.5 * (fli - 250e6) / 3750e6;
                    }

                    iteration.DesiredMeas = desMeas;
                    // adjust the dac and get level within half db
                    IterationRoutines.minimizeOffset(iteration, out errFlag, out totalIter);
                }

                // break on deuplicate frequencies
                if (lastCalFreq_MHz == calFreq_MHz)
                {
                    break;
                }
                lastCalFreq_MHz = calFreq_MHz;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.general, string.Format("Cal value at {0} MHz is {1}",
                    calFreq_MHz,
                    iteration.SettingValue));

                GraphingService.AddPointToCurve(graph, curve, calFreq_MHz, iteration.SettingValue);
                // Overwrites the working prelevel array in place, at the same position as the
                // frequency entry.
                mPrelevelArray[i] = iteration.SettingValue;
                UpdateFrequencyIndexedResult(mPrelevelArrayName, calFreq_MHz, mPrelevelArray[i], "");

                i++;
                IncrementProgress();
            }

            // Status is set to pass regardless of the errFlag returned by the routine.
            UpdateStatus(true);
            return Status;
        }
        /// <summary>
        /// The X axis spans the cal range and the Y axis scales to the DAC values. Colour and
        /// symbol are fixed because the automatic modes are turned off.
        /// </summary>
        private void CreateGraph(double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            graph = GraphingService.GetGraphProperties();
            curve = GraphingService.GetCurveProperties();

            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Box;
            curve.Label = "Pre-level Dac Value";

            graph.Name = this.OperationName;
            graph.Title = "Pre-level Dac Value vs. Frequency (MHz)";
            graph.YAxisLabel = "Dac Value";
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
}
