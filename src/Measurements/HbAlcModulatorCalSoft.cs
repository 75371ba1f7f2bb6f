/*
 * Calibrates the ALC modulator bias, gain and linearity DAC arrays of a signal generator across
 * its RF chain frequency index, for the high band, the V band and the H18/HTS low-band paths.
 * UserRun picks a list of cal paths from the adjustment band and the installed options, then for
 * each path presets the DUT through InitializeDut and loads the matching frequency and result
 * arrays into the shared fields. Paths that need gain and linearity run CalHighBandAlcModulator;
 * bias-only paths run CalibrateAlcOffset. Both sweep the frequency index, store each converged DAC
 * value into the loaded array, log and graph it, and commit the array to the DUT with the
 * accumulated pass status. The shared fields must be loaded before either routine is called,
 * because both read and write them directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
 
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.StandardTestDataModels.Public;
 
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Gondor.Base;
 
namespace Agilent.CalTest.Modules.PsgCalibration.Measurements {
	[CalTestAlgorithmAttribute(251, "HB Alc Modulator CalSoft Cals", OperationTypeEnum.Admin, OperationRecoverTypeEnum.AutoReconnect)]
	[DesignerCategory("Code")]
	public class HbAlcModulatorCalSoft : PsgAdjustmentBase {
 
		#region ** Variables **
 
		/// <summary>
		/// Filled in only when a wideband IQ option is present, so each use of it in setup, cleanup
		/// and the WB IQ paths is gated on that option or on those paths.
		/// </summary>
		[Resource(ResourceKind.FUNCTION_GENERATOR_PSG, "FuncGen")]
		private IFunctionGenerator mModSource;
 
		/// <summary>
		/// Frequency index of the current path in Hz, reloaded per path from either the RF chain
		/// index or the RF DC chain index; every sweep walks it and uses the same index into the
		/// result arrays.
		/// </summary>
		private List<double> mFreqIndexArray;
		/// <summary>
		/// Working copies of the arrays being calibrated; each cal path points these at its own
		/// named arrays before calling a sweep routine, which writes into them in place.
		/// </summary>
		private List<double> mAlcModLinArray, mAlcModGainArray, mAlcModBiasArray;
		/// <summary>
		/// Calibration amplitudes in dBm; UserRun sets starting values per path, and SetPloPmidPhi
		/// overwrites them per frequency point in the gain and linearity sweep.
		/// </summary>
		private double mCalPowerLo, mCalPowerMid, mCalPowerHi;
		/// <summary>
		/// Added to stored H18/HTS frequencies so they sit above the high-band points in the same
		/// index; it is zero for other paths and is reset to zero at the start of each run.
		/// </summary>
		private double mH18orHtsFreqOffset_Hz = 0.0;
		/// <summary>
		/// Sweep limits in Hz, in the same offset units as the frequency index; set per band in
		/// UserRun and copied into locals by both sweep routines.
		/// </summary>
		private double mMinCalFreq, mMaxCalFreq;
		/// <summary>
		/// Accumulated pass flag: every minimize result is AND-ed into it, so one failure keeps it
		/// false until a recovery step in CalHighBandAlcModulator sets it back to true; nothing in
		/// UserRun resets it.
		/// </summary>
		private bool mPassStatus = true;
		/// <summary>
		/// True when any of the four wideband IQ options is installed; it decides whether the
		/// function generator is fetched and whether WB IQ paths are added.
		/// </summary>
		private bool mWbIqOption = false;
		/// <summary>
		/// When false, CalHighBandAlcModulator neither applies nor stores nor commits the linearity
		/// array.
		/// </summary>
		private bool mCalLinearity = true;
 
		#endregion
 
		#region ** Construction / Destruction **
 
		public HbAlcModulatorCalSoft(IContainer container) : base(container) { }
		public HbAlcModulatorCalSoft() : base() { }
 
		#endregion
 
		#region ** Override / Handler **
 
		/// <summary>
		/// Resolves the function generator from the submodule service only for wideband IQ units;
		/// on all other units the field stays unassigned.
		/// </summary>
		protected override void UserAssemble() {
			base.UserAssemble();
 
			mWbIqOption = mDut.OptionPresent("016") || mDut.OptionPresent("H16") || mDut.OptionPresent("HBR") || mDut.OptionPresent("HBQ");
 
			if(mWbIqOption) {
				mModSource = (IFunctionGenerator)SubmoduleService.GetSubmodule(this, "FuncGen", typeof(IFunctionGenerator));
			}
		}
 
		/// <summary>
		/// Resets the function generator only on digital units with wideband IQ, matching the
		/// condition used again in UserCleanup.
		/// </summary>
		protected override void UserSetup() {
			base.UserSetup();
 
			if(mDut.IsDigital && mWbIqOption) { mModSource.Reset(); }
			// Loads a default frequency index; each cal path reloads it anyway before sweeping.
			mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
		}
 
		/// <summary>
		/// Runs each selected cal path in turn and returns the base Status, which the sweep
		/// routines update through UpdateStatus.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] vars) {
		
			string calPath;
 
			/* Bring in calPaths to tweak */
			bool h18orHtsDpt = false;
			// Dpt16 vintage changes which high-power rows are measured and whether H18 vector
			// linearity is calibrated.
			bool isDptSixteen = mDut.ProductVintage == PsgProductVintageEnum.Dpt16;
 
			List<object[]> calPathList = new List<object[]>();
 
			mH18orHtsFreqOffset_Hz = 0.0;
			
			// A path passed in by the caller replaces the built-in list; the band still sets
			// mMinCalFreq and mMaxCalFreq.
			{
				// The band picks both the path list and the sweep limits; the order of entries
				// matters because later paths reuse arrays left by earlier ones.
				switch(AdjustmentBand) {
					case AdjustmentBandEnum.VBand:
						calPathList.Add(new object[] { "VB ALC MOD DRIVER CAL", "CW" });
						// 10E8 is 1E9, so the V band limits work out to 5E10 Hz and 7E10 Hz.
						mMinCalFreq = 50 * 10E8;
						mMaxCalFreq = 70 * 10E8;
						break;
					case AdjustmentBandEnum.HighBand:
						calPathList.Add(new object[] { "HB ALC MOD DRIVER CAL", "CW" });
						if (mDut.IsDigital) {
							calPathList.Add(new object[] { "HB ALC MOD BIAS", "CW HI PWR" });
							calPathList.Add(new object[] { "HB ALC MOD DRIVER CAL", "NB VECTOR" });
							calPathList.Add(new object[] { "HB ALC MOD BIAS", "NB VECTOR HI PWR" });
							if(isDptSixteen) {
								calPathList.Add(new object[] { "HB ALC MOD BIAS", "NB VECTOR HI PWR2" });
							}
							if(mWbIqOption) {
								calPathList.Add(new object[] { "HB ALC MOD BIAS", "VECTOR WB IQ" });
							}
						}
						mMinCalFreq = 3.2E9;
						// The upper limit is capped at 50 GHz; for example a 67000 MHz unit gets
						// 5E10 Hz and a 20000 MHz unit gets 2E10 Hz.
						mMaxCalFreq = Math.Min(50E9, mDut.MaxFrequency_MHz * 1E6);
						break;
					default:
						// Without any of these three options the list stays empty, the limits keep
						// whatever values they last held, and the loop below does nothing unless
						// the caller passes a path.
						if (mDut.OptionPresent("H18") || mDut.OptionPresent("018") || mDut.OptionPresent("HTS")) {
							calPathList.Add(new object[] { "LB ALC MOD DRIVER CAL", "H18 ANALOG" });
							calPathList.Add(new object[] { "LB ALC MOD BIAS", "H18 ANALOG HI PWR" });
							if (mDut.IsDigital) {
								calPathList.Add(new object[] { "LB ALC MOD DRIVER CAL", "H18 VECTOR" });
								calPathList.Add(new object[] { "LB ALC MOD BIAS", "H18 VECTOR HI PWR" });
								calPathList.Add(new object[] { "LB ALC MOD BIAS", "H18 VECTOR HI PWR 2" });
								if (mWbIqOption) {
									calPathList.Add(new object[] { "LB ALC MOD BIAS", "H18 VECTOR WB IQ" });
								}
							}
							// H18/HTS frequencies are stored shifted by 1E10 Hz, so the low limit
							// equals the offset itself and points at or below 0 Hz real frequency
							// are skipped.
							mH18orHtsFreqOffset_Hz = 1E10;
							mMinCalFreq = mH18orHtsFreqOffset_Hz;
							// For a 20000 MHz unit this is min(2E10, 3.2E9) + 1E10 = 1.32E10 Hz,
							// so the sweep covers real frequencies up to 3.2 GHz.
							mMaxCalFreq = Math.Min(mDut.MaxFrequency_MHz * 1E6, 3.2E9) + mH18orHtsFreqOffset_Hz;
						}
						break;
				}
			}
			// Only element 1 of each entry, the path name, is read below.
			if(vars != null) { calPathList = new List<object[]> { vars }; }
			foreach(object[] args in calPathList) {
				calPath = Convert.ToString(args[1]);
				// The H18 flag switches the DUT to the downconverter or HTS path in InitializeDut
				// and enables the H18 branch further down.
				h18orHtsDpt = calPath.Contains("H18"); 
				// Any path name holding VECTOR is run in IQ mode, which turns on digital
				// modulation during initialization.
				string mode = (calPath.Contains("VECTOR")) ? "IQ" : "CW";
				// On non-Dpt16 units the H18 VECTOR HI PWR 2 path only copies an existing array,
				// so the DUT is not preset for it; the preset would otherwise clear the state left
				// by the previous path.
				if (isDptSixteen || !calPath.Contains("VECTOR HI PWR 2")) {
					InitializeDut(mode, h18orHtsDpt);
				}
 
				#region ** Modulator Cal **
				/* CW Power, No Atten Mode */
				if(calPath == "CW") {
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating CW Mode Mod Gain and Bias");
 
					// The CW path always calibrates linearity, so the following check always loads
					// the LIN array.
					mCalLinearity = true;
					if(mCalLinearity) { mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN"); }
                    mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 1");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalHighBandAlcModulator("ALC MOD BIAS 1", "ALC MOD GAIN", "ALC MOD LIN");
				}
 
				/* CW Power, Atten On, DAC Offset Power up or High Power (1EM) CW */
				if(calPath == "CW HI PWR") {
                    // The high-power bias row is measured 3 dB above the vernier level for the
                    // leveled -10 dBm point.
                    mCalPowerHi = mDut.GetVernier(VernierLevelEnum.LeveledMinus10dBm) + 3.0;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating CW mode Mod Bias Hi Power Rows with H18 Downconverter on");
                    mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 2");
                    mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalibrateAlcOffset(calPath, mCalPowerHi, "ALC MOD BIAS 2");
				}
				#region ** Digital Arrays **
				/* Digital, Narrowband */
				if(calPath == "NB VECTOR") {
					// Narrowband vector paths use the bit source for digital modulation.
					mDut.DigModSource = DigModSourceEnum.Bit;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Vector Mode Mod Gain and Bias");
					mCalPowerLo = -10.0;
					// These starting powers are overwritten per frequency by SetPloPmidPhi during
					// the sweep.
					mCalPowerMid = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
					mCalPowerHi = 5.0;
					mCalLinearity = false;
                    mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN 3");
					mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 3");
					mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN");
					mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
                    CalHighBandAlcModulator("ALC MOD BIAS 3", "ALC MOD GAIN 3", "ALC MOD LIN");
				}
 
				/* NB Digital Power Up */
				if(calPath == "NB VECTOR HI PWR") {
					mDut.DigModSource = DigModSourceEnum.Bit;
					mCalPowerHi = mDut.GetVernier(VernierLevelEnum.LeveledMinus10dBm) + 2.0;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Digital Mode Mod Bias Hi Power Rows");
					mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 4");
					mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
					CalibrateAlcOffset(calPath, mCalPowerHi, "ALC MOD BIAS 4");
					/* Need to initialize this array in case existing recipes will not do IQ Bias Dpt Offset Cal - fail for nonexistent Delta Cal offsets in Firmware */
					if(!isDptSixteen) {
                        // Seeds BIAS 5 from the BIAS 4 values just calibrated above, since
                        // mAlcModBiasArray still holds BIAS 4 here; this relies on that array
                        // holding at least as many entries as BIAS 5.
                        List<double> alcBias5 = GetCalArrayForReadWrite("ALC MOD BIAS 5");
						for(int i = 0; i < alcBias5.Count; i++) {
                            alcBias5[i] = mAlcModBiasArray[i];
                            UpdateFrequencyIndexedResult("ALC MOD BIAS 5", mFreqIndexArray[i] / 1E6, alcBias5[i], "");
						}
                        // Commits BIAS 5 with the current pass status, so a failure earlier in the
                        // run also marks this copy.
                        CommitModifiedArrayToDut(mPassStatus, "ALC MOD BIAS 5");
					}
				}
 
				/* PSG only, NB Digital Power Up for DPT 16 versions or higher */
				if(calPath == "NB VECTOR HI PWR2") {
					mDut.DigModSource = DigModSourceEnum.Bit;
					// The second high-power row is measured 7 dB above the leveled -10 dBm
					// vernier, against 2 dB for the first row.
					mCalPowerHi = mDut.GetVernier(VernierLevelEnum.LeveledMinus10dBm) + 7.0;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Digital Mode Mod Bias Hi Power Row 2");
					mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 5");
					mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
					CalibrateAlcOffset(calPath, mCalPowerHi, "ALC MOD BIAS 5");
				}
 
				/* NB Digital Power Up with Atten on - 025 option only */
				if(calPath == "VECTOR WB IQ") {
					// The function generator drives the wideband IQ input with a 100 kHz, 0.15
					// Vrms sine while the bias is minimized; this path is only added when the
					// generator was resolved.
					mModSource.WaveformType = "Sine";
					mModSource.WaveformAmplitude_Vrms = 0.15;
					mModSource.WaveformFrequency_kHz = 100.0;
					mDut.DigModSource = DigModSourceEnum.WBIQ_B;
					mCalPowerMid = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Digital Mode Mod Bias in the WB IQ Path");
					mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS 6");
					mFreqIndexArray = GetCalArrayForRead("RF CHAIN INDEX");
					CalibrateAlcOffset(calPath, mCalPowerMid, "ALC MOD BIAS 6");
				}
				#endregion
				#endregion
 
				#region ** H18 Downconverter On CALs - Only run for valid calPath **
				// These paths use the RF DC chain index and the DC arrays, whose frequencies carry
				// the H18/HTS offset.
				if(h18orHtsDpt) {
					/* CW Power, Atten ON, PSG only */
					if(calPath == "H18 ANALOG") {
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Analog Mode Mod Gain, Linearity, and Bias");
						mCalPowerLo = -10.0;
						mCalPowerMid = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
						mCalPowerHi = 10.0;
						mCalLinearity = true;
						// Linearity is set to true just above, so all three DC 1 arrays are loaded
						// for read and write.
						mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN DC 1");
						mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN DC 1");
						mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 1");
						mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
						if(!mCalLinearity) {
							List<double> modLinArray = mDut.GetCalArray("ALC MOD LIN DC 3");
							for(int i = 0; i < mAlcModLinArray.Count; i++) { mAlcModLinArray[i] = modLinArray[i]; }
							mDut.WriteCalArray("ALC MOD LIN DC 1", mAlcModLinArray);
						}
                        CalHighBandAlcModulator("ALC MOD BIAS DC 1", "ALC MOD GAIN DC 1", "ALC MOD LIN DC 1");
						if(!mCalLinearity) CommitModifiedArrayToDut(mPassStatus, "ALC MOD LIN DC 1");
					}
 
					/* 70 MHz BW */
					if(calPath == "H18 VECTOR") {
						mDut.DigModSource = DigModSourceEnum.Bit;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Vector Mode Mod Gain, Linearity and Bias");
						mCalPowerLo = -10.0;
						mCalPowerMid = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
						mCalPowerHi = 5.0;
						// On Dpt16 units the H18 vector linearity row is not calibrated; the LIN
						// DC 3 array is then not loaded, and CalHighBandAlcModulator leaves the
						// linearity DAC alone.
						if (isDptSixteen) { mCalLinearity = false; } else { mCalLinearity = true; }
						mAlcModGainArray = GetCalArrayForReadWrite("ALC MOD GAIN DC 3");
						if (!isDptSixteen) { mAlcModLinArray = GetCalArrayForReadWrite("ALC MOD LIN DC 3"); }
						mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 3");
						mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
                        CalHighBandAlcModulator("ALC MOD BIAS DC 3", "ALC MOD GAIN DC 3", "ALC MOD LIN DC 3");
					}
 
					/* Digital, with H18 DPT Diplexer in Path, PSG only, 70 MHz BW */
					if(calPath == "H18 VECTOR HI PWR") {
						mDut.DigModSource = DigModSourceEnum.Bit;
						mCalPowerHi = mDut.GetVernier(VernierLevelEnum.LeveledMinus10dBm) + 2.0;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Digital Mode Mod Bias Hi Power Rows with H18 Downconverter on");
						mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 4");
						mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
						CalibrateAlcOffset(calPath, mCalPowerHi, "ALC MOD BIAS DC 4");
					}
 
					/* Digital, H18 500MHz BW - 1Vpp BW, only needed for DPT 16 and higher */
					if(calPath == "H18 VECTOR HI PWR 2") {
						// Without Dpt16 the row is not measured: DC 5 is filled from
						// mAlcModBiasArray, which in the built-in order still holds the DC 4
						// values calibrated by the previous path.
						if (!isDptSixteen) {
							List<double> alcBias5 = GetCalArrayForReadWrite("ALC MOD BIAS DC 5");
							for (int i = 0; i < alcBias5.Count; i++) {
								// Uses the same index for both arrays, so the DC 4 array must have
								// at least as many entries as DC 5.
								alcBias5[i] = mAlcModBiasArray[i];
								UpdateFrequencyIndexedResult("ALC MOD BIAS DC 5", (mFreqIndexArray[i] / 1E6), mAlcModBiasArray[i], "");
							}
							CommitModifiedArrayToDut(mPassStatus, "ALC MOD BIAS DC 5");
						} else {
							// On Dpt16 units the second H18 high-power row is measured like the
							// first, 7 dB above the leveled -10 dBm vernier instead of 2 dB.
							mDut.DigModSource = DigModSourceEnum.Bit;
							mCalPowerHi = mDut.GetVernier(VernierLevelEnum.LeveledMinus10dBm) + 7.0;
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Digital Mode Mod Bias Hi Power Row 2 with H18 Downconverter on");
							mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 5");
							mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
							CalibrateAlcOffset(calPath, mCalPowerHi, "ALC MOD BIAS DC 5");
						}
					}
 
					/* Power Up for H18 Analog */
					if(calPath == "H18 ANALOG HI PWR") {
						// Same 3 dB step as the high-band CW HI PWR path, but against the DC chain
						// index and the DC 2 array.
						mCalPowerHi = mDut.GetVernier(VernierLevelEnum.LeveledMinus10dBm) + 3.0;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating CW mode Mod Bias Hi Power Row with H18 Downconverter on");
						mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 2");
						mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
						CalibrateAlcOffset(calPath, mCalPowerHi, "ALC MOD BIAS DC 2");
					}
 
					/* Power Up with Atten Hold on for WB IQ - 025 option only*/
					if(calPath == "H18 VECTOR WB IQ") {
						// Same 100 kHz sine stimulus as the high-band WB IQ path, here with the
						// H18 or HTS path switched on.
						mModSource.WaveformType = "Sine";
						mModSource.WaveformAmplitude_Vrms = 0.15;
						mModSource.WaveformFrequency_kHz = 100.0;
						mDut.DigModSource = DigModSourceEnum.WBIQ_B;
						mCalPowerMid = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Calibrating Digital Mode Mod Bias in the WB IQ Path with H18 Downconverter on");
						mAlcModBiasArray = GetCalArrayForReadWrite("ALC MOD BIAS DC 6");
						mFreqIndexArray = GetCalArrayForRead("RF DC CHAIN INDEX");
						CalibrateAlcOffset(calPath, mCalPowerMid, "ALC MOD BIAS DC 6");
					}
				}
				#endregion
	
				// The remaining paths are abandoned after a failed path only when the run is set
				// to return immediately on failure.
				if(ReturnImmediatelyUponFailure && !mPassStatus) {
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, string.Format("Adjustment failed at: {0}", calPath));
					break;
				}
			}
			return Status;
		}
 
		/// <summary>
		/// Resets the function generator under the same condition as UserSetup before the base
		/// cleanup runs.
		/// </summary>
		protected override void UserCleanup() {
			if(mDut.IsDigital && mWbIqOption) { mModSource.Reset(); }
			base.UserCleanup();
		}
 
		/// <summary>
		/// Presets the DUT and brings it to a known state before each cal path: 1 GHz CW, the right
		/// low-band path, ALC search reset, RF on, and the level vernier set.
		/// </summary>
		private void InitializeDut(string mode, bool h18orHtsDpt) {
			PauseService.Check(this);
 
			/* Preset PSG */
			mDut.PowerOnPreset();
 
			/* PSG Only Section */
			if(!mDut.OptionPresent("1EU") & !(mDut.ProductVintage == PsgProductVintageEnum.Dpt16)) {
				// The 1EU option is enabled only when it is absent and the unit is not Dpt16; the
				// single & evaluates both sides.
				PsgUtilities.EnableOption1EU(mDut);
			}
 
			/* PSG Only - Set CW Frequency to 1 GHz */
			mDut.Frequency_MHz = 1000.0;
 
			/* Select Low Band Path for DUT if neccessary */
			if(h18orHtsDpt) {
				// HTS units use the wide FM path; other H18 units use the downconverter.
				if(mDut.OptionPresent("HTS")) {
					mDut.HTSWideFMPathOn = true;
				} else {
					mDut.H18DownConvOn = true;
				}
			} else {
				// Non-H18 paths switch the downconverter off so a state left by a previous H18
				// path does not carry over.
				mDut.H18DownConvOn = false;
			}
 
			/* Reset search mode, and set rf, mod states */
			mDut.AlcOpen = true;
			// The ALC search reset is sent with the loop opened and the loop is closed right
			// after.
			mDut.WriteDevice("diag:pow:alc:sear:res");
			mDut.AlcOpen = false;
			mDut.RFState = true;
			
			// Digital modulation is turned on only for IQ paths; SetPloPmidPhi reads this state
			// later to choose the high power.
			if(mode == "IQ") mDut.DigModState = true;
 
			mDut.SetVernier(VernierLevelEnum.LeveledMinus10dBm);
 
			/* Error Queue Clear */
			mDut.ClearErrorQueue();
		}
 
		/// <summary>
		/// Chooses the low, mid and high calibration powers for one real frequency in Hz, from
		/// digital state, product vintage, frequency band and options.
		/// </summary>
		private void SetPloPmidPhi(double freq_Hz) {
			double freq_GHz = freq_Hz / 1E9;
			// Any of these three options selects the lower mid and high powers in the analog 20 to
			// 67 GHz band.
			bool option570 = mDut.OptionPresent("550") || mDut.OptionPresent("567") || mDut.OptionPresent("570");
			
			// The low power is always set; the mid and high powers are left unchanged above 70
			// GHz, where no branch matches.
			if(mDut.IsDigital) {
				mCalPowerLo = -15.0;
			} else {
				mCalPowerLo = -20.0;
			}
 
			// Example: a digital unit at 10 GHz with MaxFrequency_MHz of 20000 gets low -15, high
			// 5, and mid from the +5 dBm vernier.
			if(freq_GHz <= 3.2) {
				if(mDut.ProductVintage == PsgProductVintageEnum.Dpt16 & mDut.DigModState) {
					mCalPowerHi = 7.0;
				} else {
					mCalPowerHi = 12.0;
				}
				// Below 3.2 GHz the mid power is the +5 dBm vernier but never above 0 dBm.
				mCalPowerMid = Math.Min(mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm), 0.0);
			} else if(freq_GHz <= 20.0) {
				if(mDut.DigModState) {
					if(mDut.MaxFrequency_MHz > 20000.0) mCalPowerHi = 3.0; else mCalPowerHi = 5.0;
				} else {
					// Analog units with option 521 use the -10 dBm vernier as the high power
					// instead of 15 dBm.
					if(mDut.OptionPresent("521")) mCalPowerHi = mDut.GetVernier(VernierLevelEnum.LeveledMinus10dBm); else mCalPowerHi = 15.0;
				}
				mCalPowerMid = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
			} else if(freq_GHz <= 67.0) {
				if(mDut.DigModState) {
					mCalPowerHi = 3.0;
					mCalPowerMid = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
				} else {
					if(option570) {
						mCalPowerMid = -7.0;
						mCalPowerHi = 5.0;
					} else {
						mCalPowerMid = 0.0;
						mCalPowerHi = 10.0;
					}
				}
			} else if(freq_GHz <= 70.0) {
				// Between 67 and 70 GHz the powers are fixed regardless of digital state.
				mCalPowerMid = -10.0;
				mCalPowerHi = 0.0;
			}
            // H18 units lower the high power by 2 dB below 3.2 GHz, or at all frequencies when 1EM
            // is installed; for example 12 becomes 10.
            if (mDut.OptionPresent("H18")) {
                if (freq_GHz <= 3.2 || mDut.OptionPresent("1EM")) {
                    mCalPowerHi -= 2;
                }
            }
 
		}
 
		/// <summary>
		/// Minimizes the ABUS offset with only the bias DAC at each in-range frequency at a fixed
		/// power, stores the result into mAlcModBiasArray, and commits it under biasArrayName.
		/// </summary>
		private void CalibrateAlcOffset(string calPath, double calPower, string biasArrayName) {
            int iterations, resultCode;
 
            // The bias DAC is 12-bit: range 0 to 4095, starting at mid-scale 2048, in steps of 1.
            double dacStep = 1;
            int dacMax = 4095;
            int lowerLimit = 0;
            int dacInit = 2048;
            int measDelay_ms = 10;
            int measPeriod = 1;
            int numAverages = 25;
            int maxIterations = 20;
            // Slope, tolerance and iteration limit feed the minimize-offset iteration, which
            // drives the measurement toward zero within 0.001.
            double slope = 300.0;
            double tolerance = 0.001;
 
            // Limits are copied once, so the whole sweep uses the band set by UserRun.
            double minCalFreq = mMinCalFreq;
            double maxCalFreq = mMaxCalFreq;
            string biasDacName = "ALC: ALCMOD_BIAS_DAC";
			// MHz axis limits with the H18/HTS offset removed.
			double minimizeCalFreqMHz_Min = (minCalFreq - mH18orHtsFreqOffset_Hz) / 1E6;
			double minimizeCalFreqMHz_Max = (maxCalFreq - mH18orHtsFreqOffset_Hz) / 1E6;
			/* For BiasArray Minimize */
            IXYGraphProperties minimizeGraphProps = CreateGraph(minimizeCalFreqMHz_Min, minimizeCalFreqMHz_Max, calPath, "Frequency (MHz)", "Array Value (bits)");
			IXYCurveProperties minimizeCurveProps = CreateCurve(biasArrayName, minimizeGraphProps);
 
            // ABUS reads are averaged 25 times after a 10 ms delay.
            AbusMeas abus = new AbusMeas(mDut, "ALC: INT_OUT_ABUS", 0, measDelay_ms, measPeriod, numAverages);
            // Calibrates the ABUS measurement before any DAC is moved.
            abus.calAbus(128, 20);
			// One DacSetting is shared by the iteration and the offset reads, so both see the same
			// latch.
			DacSetting biasSetting = new DacSetting(mDut, biasDacName, dacInit, lowerLimit, dacMax, dacStep);
			// Targets a zero measurement starting from DAC 2048.
			MinimizeOffsetIteration minimizeIt = new MinimizeOffsetIteration("Minimize Offset Iteration - " + biasDacName, biasSetting, abus, dacInit, 0, 0, tolerance, slope, maxIterations);
 
			// RF, attenuator hold, power and ALC are set once for the whole sweep; only the
			// frequency changes per point.
			mDut.RFState = true;
            mDut.AttenHoldState = false;
            mDut.Amplitude_dBm = calPower;
            mDut.AlcOpen = false;
			
			// The HTS power limit write below keys on the array index, so only the first ten
			// entries of the index get it.
			for(int rfLoop = 0; rfLoop < mFreqIndexArray.Count; rfLoop++) {
				#region ** Check to see if Frequency is in range **
                // Frequencies at or below the lower bound are skipped; the do-while walks forward
                // while still below it and steps back one, so the loop's own increment lands on
                // the first index at or above the bound. The scan stops at the end of the list.
                if (mFreqIndexArray[rfLoop] <= minCalFreq) {
                    do {
                        rfLoop++;
                    } while (rfLoop < mFreqIndexArray.Count && mFreqIndexArray[rfLoop] < minCalFreq);
                    // Example with points 3.0E9, 3.2E9, 4.0E9 and a 3.2E9 limit: index 0 steps to
                    // 1, stops because 3.2E9 is not below the limit, backs to 0, and the loop
                    // moves to 1; 1 is at the limit and is skipped the same way, so 4.0E9 is the
                    // first point calibrated.
                    rfLoop--;
                    continue;
                }
                // Points above the upper limit are skipped without ending the loop, so each later
                // point is still checked.
                if (mFreqIndexArray[rfLoop] > maxCalFreq) { continue; }
                #endregion
 
				// The stored offset is removed before tuning: a stored 1.1E10 Hz on an H18 path
				// tunes the DUT to 1000 MHz.
				mDut.Frequency_MHz = (mFreqIndexArray[rfLoop] - mH18orHtsFreqOffset_Hz) / 1E6;
 
                // On HTS units the power limit DAC is written before measuring the first ten
                // points of the index.
                if (mDut.OptionPresent("HTS") && rfLoop <= 9) { mDut.WriteLatch("ALC: PWR_LIMIT_DAC", 25); }
				double pset = biasSetting.ReadSetting();
                // Keeps the difference between the stored array value and the live DAC; for
                // example array 2100 and latch 2000 give 100, and a minimized setting of 2050 is
                // stored as 2150.
                double biasDacOffset = mAlcModBiasArray[rfLoop] - pset;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, String.Format("Freq_MHz = {0}, Pcal = {1}, BiasDacOffset = {2}", mFreqIndexArray[rfLoop] / 1E6, calPower, biasDacOffset));
 
                minimizeIt.SettingValue = pset;
                minimizeIt.MakeMeas();
                // The AND keeps an earlier failure; the routine's iteration count and result code
                // are not used here.
                mPassStatus = IterationRoutines.minimizeOffset(minimizeIt, out iterations, out resultCode) && mPassStatus;
                // Reads the setting after the iteration so the stored value is the converged DAC
                // plus the offset.
                mAlcModBiasArray[rfLoop] = minimizeIt.ReadSetting() + biasDacOffset;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Bias DAC Setting " + minimizeIt.SettingValue);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, biasArrayName + " array value = " + mAlcModBiasArray[rfLoop] + " DAC counts.");
                PauseService.Check(this);
 
                UpdateFrequencyIndexedResult(biasArrayName, mFreqIndexArray[rfLoop] / 1E6, mAlcModBiasArray[rfLoop], "");
                GraphingService.AddPointToCurve(minimizeGraphProps, minimizeCurveProps, (mFreqIndexArray[rfLoop] - mH18orHtsFreqOffset_Hz) / 1E6, mAlcModBiasArray[rfLoop]);
                UpdateStatus(mPassStatus);
                if(ReturnImmediatelyUponFailure && !mPassStatus) {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, string.Format("Adjustment failed at: {0} MHz", mFreqIndexArray[rfLoop] / 1E6));
					// Setting the index to the count ends the sweep at the next check, and the
					// array is still committed below with the failed status.
					rfLoop = mFreqIndexArray.Count;
                }
            }
			// Commits once after the sweep, passing the pass status so the commit can act on a
			// failure.
			CommitModifiedArrayToDut(mPassStatus, biasArrayName);
		}
 
		/// <summary>
		/// Calibrates bias, gain and optionally linearity together per frequency: gain and
		/// linearity are iterated against level DAC steps taken at three powers, then bias is
		/// minimized at the mid level, and all three arrays are committed at the end.
		/// </summary>
		private void CalHighBandAlcModulator(string biasArrayName, string gainArrayName, string linArrayName) {
 
			bool calPointConverge = false;
			double lvlDacHigh, lvlDacLow;
			double prevFreq = 0.0;
            int iteration, rfIndex;
            int iterations = 0;
            int resultCode = 0;
            int lowerLimit = 0;
            double prevGainDac = 0;
            int minDac = 10;
            int maxDac = 4095;
            int measDelay_ms = 50;
            int measPeriod = 1;
            int numAverages = 25;
            int maxIterations = 20;
 
            double dacInit = 2048;
            double dacStep = 1.0;
            double biasTolerance = 0.003;
            double biasSlope = 400;
            double gainConverge_dB = 0.01;
            double gainSlope = 100;
            double linTolerance = 0.002;
            double linSlope = 100;
            double initialMeas = 0.0;
            double desiredMeas = 0.0;
            double dampedGainDac;
            // The ABUS reading is bounded to plus or minus 9.5 by the BoundedAbusMeas built below.
            double abusMin = -9.5;
            double abusMax = 9.5;
            double lvlDacMid;
 
            string gainDacName = "ALC: ALCMODGAIN_DAC";
            string biasDacName = "ALC: ALCMOD_BIAS_DAC";
            string linDacName = "ALC: ALCMOD_LIN_DAC";
 
            double minCalFreq = mMinCalFreq;
            double maxCalFreq = mMaxCalFreq;
            // Local copy of the offset used for tuning and for the low-band tolerance check; the
            // field is read directly for logging and graphing.
            double h18orHtsOffset_Hz = mH18orHtsFreqOffset_Hz;
            // Holds the difference between the stored bias array value and the live bias DAC for
            // the current point, reapplied when the result is stored.
            double biasDacOffset = 0.0;
 
            // Makes the first point processed at a non-zero index read the live DAC settings
            // instead of reusing the previous index's array values.
            bool firstRun = true;
 
			bool option570 = mDut.OptionPresent("550") || mDut.OptionPresent("567") || mDut.OptionPresent("570");
            // Local copy cleared above 40 GHz on analog units; once cleared it stays cleared for
            // the rest of this sweep, while the field still governs apply, store and commit.
            bool calLinearity = mCalLinearity;
 
            string calGraphTitle;
            string bandText = "HB";
			
			// The graph title comes from the bias array name: DC 3 gives H18 Digital Alc Modulator
			// Cal, BIAS 3 gives HB Digital Alc Modulator Cal, and any name without 3 gives HB CW
			// Alc Modulator Cal.
			if(biasArrayName.Contains("DC")) {
				bandText = "H18";
			}
 
			if(biasArrayName.Contains("3")) {
				calGraphTitle = bandText + " Digital Alc Modulator Cal";
			} else {
				calGraphTitle = "HB CW Alc Modulator Cal";
			}
			
			double minimizeCalFreqMHz_Min = (minCalFreq - mH18orHtsFreqOffset_Hz) / 1E6;
			double minimizeCalFreqMHz_Max = (maxCalFreq - mH18orHtsFreqOffset_Hz) / 1E6;
			/* For BiasArray Minimize */
            IXYGraphProperties minimizeGraphProps = CreateGraph(minimizeCalFreqMHz_Min, minimizeCalFreqMHz_Max, calGraphTitle, "Frequency (MHz)", "Array Value (bits)");
			IXYCurveProperties minimizeCurveProps = CreateCurve(biasArrayName, minimizeGraphProps);
			/* For GainArray Minimize */
			IXYCurveProperties gainCurveProps = CreateCurve(gainArrayName, minimizeGraphProps);
			/* For LinArray Minimize */
			IXYCurveProperties linCurveProps = CreateCurve(linArrayName, minimizeGraphProps);
 
			// Bias, gain and linearity measurements all read through this one calibrated ABUS
			// object.
			BoundedAbusMeas abus = new BoundedAbusMeas(mDut, "ALC: INT_OUT_ABUS", 0, measDelay_ms, measPeriod, numAverages, abusMin, abusMax);
            abus.calAbus(128, 20);
			// The bias DAC uses the 12-bit range, created before the limits are changed below.
			DacSetting biasSetting = new DacSetting(mDut, biasDacName, dacInit, lowerLimit, maxDac, dacStep);
            MinimizeOffsetIteration minimizeIt = new MinimizeOffsetIteration("Minimize Offset Iteration - " + biasDacName, biasSetting, abus, dacInit, initialMeas, desiredMeas, biasTolerance, biasSlope, maxIterations);
			
			// maxDac and dacInit are reused as the 8-bit range (0 to 255, mid step 128) for the
			// gain and linearity DACs, after the 12-bit bias DAC was built with 4095 and 2048.
			maxDac = 255; dacInit = 128;
			DacSetting gainSetting = new DacSetting(mDut, gainDacName, dacInit, minDac, maxDac, dacStep);
 
			// The level DAC spans 0 to 65535; the gain and linearity measurements move it between
			// the levels read per frequency.
			DacSetting powLevelSetting = new DacSetting(mDut, "ALC: LVL_DAC", dacInit, lowerLimit, 65535, dacStep);
			// Measures the ABUS change across a level DAC step; SettingDelta is set per point to
			// the high minus low level reading.
			SettingDeltaMeas settingDeltaMeas = new SettingDeltaMeas("ALC Mod Gain Int Voltage Diff Meas", abus, powLevelSetting, PsgUtilities.SettingDeltaMeas, 0, 0);
            MinimizeOffsetIteration minimizeItMod = new MinimizeOffsetIteration("Minimize Offset Iteration - Mod Gain Dac Delta Meas", gainSetting, settingDeltaMeas, dacInit, initialMeas, desiredMeas, gainConverge_dB, gainSlope, maxIterations);
			
			maxDac = 255; dacInit = 128;
			DacSetting linSetting = new DacSetting(mDut, linDacName, dacInit, minDac, maxDac, dacStep);
 
			// Measures linearity from the low, mid and high level DAC settings, which are filled
			// in per point.
			AlcModLinDeltaMeas linMeas = new AlcModLinDeltaMeas(abus, "ALC Modulator Linearity Meas", PsgUtilities.AlcModLinDeltaMeas, 0.0, powLevelSetting, 0, 0, 0);
            MinimizeOffsetIteration minimizeItLin = new MinimizeOffsetIteration("Minimize Offset Iteration - Mod Lin Delta Meas", linSetting, linMeas, dacInit, initialMeas, desiredMeas, linTolerance, linSlope, maxIterations);
 
            // Unlike the bias-only sweep, this loop also ends as soon as mPassStatus is false.
            for (rfIndex = 0; rfIndex < mFreqIndexArray.Count && mPassStatus; rfIndex++)
            {
				#region ** Check to see if Frequency is in range **
                // Same skip as in the bias-only routine: points at or below the lower bound are
                // passed over, and the scan stops at the end of the list.
                if (mFreqIndexArray[rfIndex] <= minCalFreq)
                {
                    do
                    {
                        rfIndex++;
                    } while (rfIndex < mFreqIndexArray.Count && mFreqIndexArray[rfIndex] < minCalFreq);
                    // After stepping back, the loop increment lands on the first point above the
                    // lower limit.
                    rfIndex--;
                    continue;
                }
                if (mFreqIndexArray[rfIndex] > maxCalFreq) continue;
                #endregion
 
				// Tolerances carry over from point to point and are changed only in the bands
				// below; for example an H18 point stored at 1.1E10 Hz is at or below 40E9, not
				// above 20E9, and at or below 1.32E10, so its linearity tolerance is 0.003.
				if (mFreqIndexArray[rfIndex] <= 40E9) {
					#region ** Set Convergence Factors **
					gainConverge_dB = 0.02;
					if (mFreqIndexArray[rfIndex] > 20E9) {
						if (mDut.IsDigital) {
							linTolerance = 0.05;
						} else {
							linTolerance = 0.025;
						}
					} else if (mFreqIndexArray[rfIndex] <= 3.2E9 + h18orHtsOffset_Hz) {
						linTolerance = 0.003;
					}
					#endregion
				} else {
					if (mDut.IsDigital) {
						#region ** Set Convergence Factors **
						gainConverge_dB = 0.02;
						linTolerance = 0.02;
						#endregion
					} else {
						// Above 40 GHz analog units stop iterating linearity, though its
						// measurement still enters the convergence check.
						calLinearity = false;
					}
				}
 
				// The offset is removed so the power choices follow the real frequency.
				SetPloPmidPhi(mFreqIndexArray[rfIndex] - mH18orHtsFreqOffset_Hz);
				mDut.Frequency_MHz = (mFreqIndexArray[rfIndex] - h18orHtsOffset_Hz) / 1E6;
 
				#region ** Set PLO, PMID, PHI **
				// Steps the output through the three powers and reads the level DAC each time, so
				// the linearity and gain measurements can later reproduce those levels by writing
				// the DAC directly.
				mDut.Amplitude_dBm = mCalPowerLo;
				lvlDacLow = mDut.ReadLatch("ALC: LVL_DAC");
				linMeas.SettingLo = lvlDacLow;
				mDut.Amplitude_dBm = mCalPowerMid;
				lvlDacMid = mDut.ReadLatch("ALC: LVL_DAC");
				linMeas.SettingMid = lvlDacMid;
				mDut.Amplitude_dBm = mCalPowerHi;
				lvlDacHigh = mDut.ReadLatch("ALC: LVL_DAC");
				linMeas.SettingHi = lvlDacHigh;
				// The output is then set to the +5 dBm vernier and the level DAC is forced to the
				// high reading as the starting point for iteration.
				mDut.Amplitude_dBm = mDut.GetVernier(VernierLevelEnum.LeveledPlus5dBm);
				powLevelSetting.ApplySetting(lvlDacHigh);
				// Same offset rule as the bias-only routine: the stored value minus the live bias
				// latch.
				biasDacOffset = mAlcModBiasArray[rfIndex] - mDut.ReadLatch(biasDacName);
				// For example low and high readings of 20000 and 50000 give a 30000 step for the
				// gain delta measurement.
				settingDeltaMeas.SettingDelta = lvlDacHigh - lvlDacLow;
				#endregion
 
				iteration = 0; calPointConverge = false;
				minimizeIt.MeasValue = 0.0; minimizeItMod.MeasValue = 0.0; minimizeItLin.MeasValue = 0.0;
 
				#region ** Setup Initial Settings **
                // Index 0 starts from fixed gain and linearity settings of 15; the bias starts
                // from its live value.
                if (rfIndex == 0)
                {
                    firstRun = false;
                    biasSetting.SettingValue = biasSetting.ReadSetting();
                    gainSetting.ApplySetting(15.0);
                    if (mCalLinearity) {
                        linSetting.ApplySetting(15.0);
                    }
                }
                else if (firstRun || prevFreq == 20000.0)
                {
                    // A first point at a later index, or the point right after 20000 MHz, starts
                    // from the live DAC values rather than from the previous index's results.
                    firstRun = false;
                    biasSetting.SettingValue = biasSetting.ReadSetting();
                    gainSetting.SettingValue = gainSetting.ReadSetting();
                    if (mCalLinearity) {
                        linSetting.SettingValue = linSetting.ReadSetting();
                    }
                }
                else
                {
                    // Otherwise each point starts from the values just calibrated at the previous
                    // index.
                    biasSetting.ApplySetting(mAlcModBiasArray[rfIndex - 1]);
                    gainSetting.ApplySetting(mAlcModGainArray[rfIndex - 1]);
                    if (mCalLinearity) {
                        linSetting.ApplySetting(mAlcModLinArray[rfIndex - 1]);
                    }
                }
                #endregion
 
				// The per-band tolerances are applied before the loop; the loop may widen them.
				minimizeItMod.Tolerance = gainConverge_dB;
                minimizeItLin.Tolerance = linTolerance;
 
                // Each pass iterates gain and linearity; the loop ends on convergence, on a
                // failure, or once the count reaches 10.
                do
                {
                    minimizeIt.MeasValue = 0.0; minimizeItMod.MeasValue = 0.0; minimizeItLin.MeasValue = 0.0;
					#region ** Set Magnitude Calibration, Calibration path only **
                    // Damping runs on even nonzero counts only: 2, 4, 6 and 8.
                    if (Math.IEEERemainder(iteration, 2.0) == 0 && iteration != 0)
                    {
						// Moves the gain DAC halfway back toward the setting saved before the last
						// gain iteration; for example 120 after 100 gives 110.
						dampedGainDac = Math.Round((minimizeItMod.SettingValue - prevGainDac) / 2.0, 0) + prevGainDac;
                        minimizeItMod.ApplySetting(dampedGainDac); minimizeItMod.MakeMeas();
						// Each damping pass doubles the linearity tolerance and grows the gain
						// tolerance by half, so 0.02 becomes 0.03 and then 0.045.
						minimizeItLin.Tolerance += minimizeItLin.Tolerance;
						minimizeItMod.Tolerance += minimizeItMod.Tolerance * 0.5;
                    }
					#endregion
 
                    iteration++;
					if (mDut.OptionPresent("HTS") && rfIndex <= 9) { mDut.WriteLatch("ALC: PWR_LIMIT_DAC", 25); }
                    // Bias is minimized at the start of the first pass only, before gain and
                    // linearity move.
                    if (iteration == 1) {
						mPassStatus = IterationRoutines.minimizeOffset(minimizeIt, out iterations, out resultCode) && mPassStatus;
					}
					// Saves the gain DAC before this pass so the next damping step can average
					// against it.
					prevGainDac = gainSetting.ReadSetting();
					mPassStatus = IterationRoutines.minimizeOffset(minimizeItMod, out iterations, out resultCode) && mPassStatus;
                    if (calLinearity) {
                        // H18/HTS paths use a negative linearity slope of -1500 for the rest of
                        // the sweep.
                        if (mH18orHtsFreqOffset_Hz != 0)
                        {
                            minimizeItLin.Slope = -1500;
                        }
						mPassStatus = IterationRoutines.minimizeOffset(minimizeItLin, out iterations, out resultCode) && mPassStatus;
                        // A result code of 4 or 5 is treated as hitting a DAC limit; the pass
                        // flag is reset so the loop can still converge, at the cost of an extra
                        // iteration count.
                        if (resultCode == 4 || resultCode == 5)
                        {
                            iteration += 1;  // creep thru the iteration loop
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Iteration is at upper or lower limit.  We will allow it to continue to see if we can converge.");
                            mPassStatus = true;
                        }
                    }
                    // Both measurements are taken even when linearity is not iterated, and both
                    // must be within tolerance; the single & evaluates both sides.
                    if (Math.Abs(minimizeItMod.MakeMeas()) < minimizeItMod.Tolerance & Math.Abs(minimizeItLin.MakeMeas()) < minimizeItLin.Tolerance) {
						// On convergence the level DAC is moved to the mid reading, allowed 200 ms
						// to settle, and the bias is minimized there.
						powLevelSetting.ApplySetting(lvlDacMid);
						MiscUtils.sleep(200); minimizeIt.MeasValue = 0.0;
						mPassStatus = IterationRoutines.minimizeOffset(minimizeIt, out iterations, out resultCode) && mPassStatus;
						calPointConverge = true;
					}
                } while (!calPointConverge && mPassStatus && iteration < 10);
 
				#region ** Attempt to recover **
 
				// A failed first index is recovered with fixed gain 70 and linearity 30 and a bias
				// minimize, with the pass flag forced back to true; a failure at any later index
				// fails the sweep.
				if (!calPointConverge) {
					if (rfIndex == 0) {
						gainSetting.ApplySetting(70.0);
						if (mCalLinearity) {
							linSetting.ApplySetting(30.0);
						}
						powLevelSetting.ApplySetting(lvlDacMid);
						MiscUtils.sleep(200);
						minimizeIt.MeasValue = 0.0;
						mPassStatus = IterationRoutines.minimizeOffset(minimizeIt, out iterations, out resultCode) && mPassStatus;
						calPointConverge = true;
						mPassStatus = true;
					} else {
						mPassStatus = false;
					}
				}
 
				#endregion
				
				// Reports the status for this point before its values are stored.
				UpdateStatus(mPassStatus);
 
				// Results are stored even for a failed point, and the failed flag then ends the
				// sweep.
				mAlcModGainArray[rfIndex] = minimizeItMod.ReadSetting();
                // The bias is stored as the minimized setting plus the offset kept from the array,
                // as in the bias-only routine.
                mAlcModBiasArray[rfIndex] = minimizeIt.ReadSetting() + biasDacOffset;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, string.Format("Freq_MHz = {0}, Pcal = {1}, P2 = {2}, BiasDacOffset = {3}", (mFreqIndexArray[rfIndex] - mH18orHtsFreqOffset_Hz) / 1E6, mCalPowerHi, mCalPowerLo, biasDacOffset));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Gain DAC Setting " + mAlcModGainArray[rfIndex]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Bias DAC Setting " + minimizeIt.SettingValue);
                if (mCalLinearity) {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Lin DAC Setting " + minimizeItLin.SettingValue);
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Number of Gain Iterations " + minimizeItMod.NumIterations);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Number of Bias Iterations " + minimizeIt.NumIterations);
                if (mCalLinearity) {
                    mAlcModLinArray[rfIndex] = minimizeItLin.ReadSetting();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "Number of Linearity Iterations " + minimizeItLin.NumIterations);
                    minimizeItLin.NumIterations = 0; // resets linearity num iterations internal function for the next frequency
					UpdateFrequencyIndexedResult(linArrayName, mFreqIndexArray[rfIndex] / 1E6, mAlcModLinArray[rfIndex], "");
                    GraphingService.AddPointToCurve(minimizeGraphProps, linCurveProps, (mFreqIndexArray[rfIndex] - mH18orHtsFreqOffset_Hz) / 1E6, mAlcModLinArray[rfIndex]);
                }
                minimizeItMod.NumIterations = 0; // resets gain num iterations internal function for next frequency
                minimizeIt.NumIterations = 0; // resets bias num iterations internal function for the next frequency
 
				UpdateFrequencyIndexedResult(gainArrayName, mFreqIndexArray[rfIndex] / 1E6, mAlcModGainArray[rfIndex], "");
				UpdateFrequencyIndexedResult(biasArrayName, mFreqIndexArray[rfIndex] / 1E6, mAlcModBiasArray[rfIndex], "");
                GraphingService.AddPointToCurve(minimizeGraphProps, minimizeCurveProps, (mFreqIndexArray[rfIndex] - mH18orHtsFreqOffset_Hz) / 1E6, mAlcModBiasArray[rfIndex]);
                GraphingService.AddPointToCurve(minimizeGraphProps, gainCurveProps, (mFreqIndexArray[rfIndex] - mH18orHtsFreqOffset_Hz) / 1E6, mAlcModGainArray[rfIndex]);
                // Kept in MHz so the next point can detect that this one was exactly 20000 MHz.
                prevFreq = mFreqIndexArray[rfIndex] / 1000000.0;
                PauseService.Check(this);
            }
			
			// Gain is committed first, then linearity when enabled, then bias, each with the final
			// pass status.
			CommitModifiedArrayToDut(mPassStatus, gainArrayName);
			
			if(mCalLinearity)  CommitModifiedArrayToDut(mPassStatus, linArrayName);
            
			CommitModifiedArrayToDut(mPassStatus, biasArrayName);
        }
 
		/// <summary>
		/// Creates a curve styled by array name, puts it on the given graph, and returns it so
		/// points can be added later.
		/// </summary>
		private IXYCurveProperties CreateCurve(string arrayName, IXYGraphProperties graph) {
			IXYCurveProperties curveProps = GraphingService.GetCurveProperties();
			// BIAS is checked first, so any name containing it is drawn red; names with neither
			// BIAS nor GAIN are drawn as linearity curves.
			if(arrayName.Contains("BIAS")) {
				curveProps.Color = System.Drawing.Color.Red;
				curveProps.LineType = LineType.Dashed;
			} else if(arrayName.Contains("GAIN")) {
				curveProps.Color = System.Drawing.Color.Blue;
				curveProps.LineType = LineType.Dashed2;
			} else {
				curveProps.Color = System.Drawing.Color.Purple;
				curveProps.LineType = LineType.Dotted2;
			}
 
			// The array name becomes the legend label as given.
			curveProps.Label = string.Format(arrayName);
			GraphingService.PlotCurveOnGraph(graph, curveProps);
			
			return curveProps;
		}
 
		/// <summary>
		/// Builds graph properties with the title reused as the graph name and fixed x limits in
		/// MHz.
		/// </summary>
		private IXYGraphProperties CreateGraph(double xMin, double xMax, string graphTitle, string xLabel, string yLabel) {
			IXYGraphProperties graphProps = GraphingService.GetGraphProperties();
			graphProps.Title = graphTitle;
			graphProps.Name = graphProps.Title;
			graphProps.YAxisLabel = yLabel;
			graphProps.XAxisLabel = xLabel;
			graphProps.XAxisMin = xMin;
			graphProps.XAxisMax = xMax;
			// Automatic color and symbol modes are switched off, leaving the color and line type
			// set by CreateCurve to each curve.
			graphProps.CurveColorAutoMode = false;
			graphProps.SymbolTypeAutoMode = false;
			return graphProps;
		}
 
		#endregion
	}
}
