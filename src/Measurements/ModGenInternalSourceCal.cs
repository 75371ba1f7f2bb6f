using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    // This attribute determines how this module shows up in the End-User interface.
    // The first parameter is the number from the test limit spreadsheet or other
    // reference from which this test is derived.  If the number does not exist, just
    // pick one or use zero.
    // The second parameter is an action-oriented description of what this module does when it runs.
    // The last two parameters specify if a given circuit this module adjusts has to be Operated or Recovered.
    // If you are not adjusting a circuit, set both parameters to 'OperationNotRequired'
    [CalTestAlgorithmAttribute(440, "Mod Gen Internal Source Cal", OperationTypeEnum.OperationNotRequired,
        OperationRecoverTypeEnum.OperationNotRequired)]
    [DesignerCategory("Code")]
    public class ModGenInternalSourceCal : PsgAdjustmentBase
    {
        // List submodule resources like this:
        [Resource(ResourceKind.Submodule, "DMM", true)]
        private IDigitalMultiMeter mDigitalMultiMeter;

        private List<double> mFgen1OffsetArray;
        private List<double> mFgen2OffsetArray;

        #region Constructors

        public ModGenInternalSourceCal(IContainer container)
            : base(container)
        {
        }

        public ModGenInternalSourceCal()
        {
        }

        #endregion Constructors

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // This is the module segment where you retrieve handles to the submodules, measurement
            // drivers and etm instruments this measurement depends on.
            mDigitalMultiMeter = (IDigitalMultiMeter)SubmoduleService.GetSubmodule(this, "DMM", typeof(IDigitalMultiMeter), true);
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            mDigitalMultiMeter.Preset();
            mDigitalMultiMeter.DmmMeasureMode = "DCV";
            mDigitalMultiMeter.PowerLineCycles = 2;
            // The latch is written after the reset, which would clear it.
            mDut.Reset();
            mDut.WriteLatch("CPU: ABUS_OUT", 1.0);

            // These arrays are filled in place by performInternalSourceOffsetCal.
            mFgen1OffsetArray = GetCalArrayForReadWrite("FGEN1 OFFSET DAC");
            mFgen2OffsetArray = GetCalArrayForReadWrite("FGEN2 OFFSET DAC");
            mDut.ClearErrorQueue(); 
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool calResult = true;

            List<object[]> calSource_RepetitionArray = new List<object[]>();

            // Either use the vars parameter to determine which calSource to run, or iterate through them all
            if (vars != null)
            {
                // A caller's vars is run as one entry, so it must be {action, "INT n"}.
                calSource_RepetitionArray.Add(vars);
            }
            else
            {
                calSource_RepetitionArray.Add(new object[] { "LOG AM OFFSET CAL", 
                                                                "INT 1" });
                calSource_RepetitionArray.Add(new object[] { "LOG AM OFFSET CAL",
                                                                "INT 2" });
                calSource_RepetitionArray.Add(new object[] { "DC OFFSET CAL",
                                                                "INT 1" });
                calSource_RepetitionArray.Add(new object[] { "DC OFFSET CAL",
                                                                "INT 2" });
            }

            // Iterate the calSource list. 
            foreach (object[] calSourceVars in calSource_RepetitionArray)
            {
                String action = Convert.ToString(calSourceVars[0]);
                // The source number comes from text such as "INT 2". Anything other than 1 is
                // stored in the FGEN2 array.
                int source = Convert.ToInt16(Convert.ToString(calSourceVars[1]).Replace("INT ", ""));

                // Stop calibrating once a source fails.
                if (calResult == true)
                   calResult = performInternalSourceOffsetCal(action, source) & calResult;
            }

            UpdateStatus(calResult);

            return Status;
        }

        protected override void UserCleanup()
        {
            mDut.Reset();
            base.UserCleanup();
        }

       
        private bool performInternalSourceOffsetCal(string action, int source)
        {
            string offsetDacStr = "FGEN" + source + " OFFSET DAC";
            int index;
            String pinName = "AMG: FGEN" + source + "_OFFSET_DAC";
            String abusName = "AMG: FGEN" + source + "_ABUS";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Calibrating " + action + " " + offsetDacStr);
            mDut.WriteLatch(pinName, 0.0);

            // LOG AM sets the modulation source to its DC minimum. The DC path grounds it instead.
            if (action.Contains("LOG AM"))
            {
                index = 1;
                mDut.WriteDevice("DIAG:MODS" + source + ":DC MIN");
            }
            else
            {
                mDut.WriteDevice("DIAG:MODS" + source + ":DC GND");
                index = 0;
            }
            
            mDut.WriteLatch(pinName, 0.0);
            //Get ABUS reading.
            double abus1 = mDut.ReadAbus(abusName, 1024, 20, 10);

            // The one-second settle lets the meter see the new DAC level before it reads.
            MiscUtils.sleep(1000);
            double mAbusInput = mDigitalMultiMeter.MeasureInput;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Voltage reading at dac 0 = " + mAbusInput);

            mDut.WriteLatch(pinName, 3000.0);
            MiscUtils.sleep(1000);
            double mAbusInput3000 = mDigitalMultiMeter.MeasureInput;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Voltage reading at dac 3000 = " + mAbusInput3000);

            // Gain is volts per DAC count from two points, code 0 and code 3000. For example, -0.3
            // V at 0 and +0.3 V at 3000 gives 0.0002 V per count. A zero gain makes the next
            // division non-finite.
            double gain = (mAbusInput3000 - mAbusInput) / 3000.0;
            // The code that should cancel the offset, rounded to a whole count. With the numbers
            // above, -(-0.3) / 0.0002 = 1500.
            double calValue = Math.Round(-mAbusInput / gain, 0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Cal Value = " + calValue);
            mDut.WriteLatch(pinName, calValue);
            MiscUtils.sleep(200);
            double mDmmAbusInput2 = mDigitalMultiMeter.MeasureInput;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Voltage reading at " + calValue + " = " + mDmmAbusInput2);

            // Pass window is under 5 mV in magnitude, taken from a fresh meter reading rather than
            // the value logged just above.
            if (Math.Abs(mDigitalMultiMeter.MeasureInput) < 0.005)
            {
                if (source == 1)
                {
                    // Cal slot 1 holds the LOG AM result and slot 0 holds the DC result, chosen by
                    // index above.
                    mFgen1OffsetArray[index] = calValue;
                }
                else
                {
                    mFgen2OffsetArray[index] = calValue;
                }

                return true;
            }
            else
            {
                // A single correction step from the residual reading using the same gain. A
                // residual of +0.001 V at gain 0.0002 moves the code down by 5.
                calValue -= Math.Round(mDmmAbusInput2 / gain);
                mDut.WriteLatch(pinName, calValue);
                MiscUtils.sleep(200);

                if (Math.Abs(mDigitalMultiMeter.MeasureInput) < 0.005)
                {
                    if (source == 1)
                    {
                        mFgen1OffsetArray[index] = calValue;
                    }
                    else
                    {
                        mFgen2OffsetArray[index] = calValue;
                    }

                    return true;
                }
                else
                {
                    // The cal array is left untouched when the second try also misses the window.
                    return false;
                }
            }
        }
    }
}
