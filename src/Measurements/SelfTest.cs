using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.CalTestCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.PsgUtils;


namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
	/// <summary>
	/// Runs the DUT self test and logs its results.
	/// </summary>
	[CalTestAlgorithm(575, "Self Test")]
	[DesignerCategory("Code")]
	public class SelfTest: PsgAdjustmentBase
	{
		public SelfTest( IContainer container ) : base( container )
		{
		}

		public SelfTest() : base()
		{
		}

		#region Service Framework Lifecycle
		/// <summary>
		/// Calls the Assemble method to get modules and instrument requested from Measurement Toolkit
		/// </summary>
		protected override void UserAssemble()
		{
			base.UserAssemble();
		}

		/// <summary>
		/// A method for setting up session variables and conditions
		/// </summary>
		protected override void UserSetup()
		{
			base.UserSetup();

			// Send preset and clear error queue for DUT.
			InitializeDutAndEte();
			
		} // end of UserSetup

		/// <summary>
		/// A method for releasing any resources
		/// </summary>
		protected override void UserCleanup()
		{
			base.UserCleanup();
		}

		#endregion

		#region Initialization
		/// <summary>
		/// Presets the DUT and clears its error queue.
		/// </summary>
		private void InitializeDutAndEte()
		{
			mDut.PowerOnPreset();
			mDut.ClearErrorQueue();
		}

		#endregion

		#region Run

		/// <summary>
		/// Main run loop for the SelfTest class, which runs self test on the DUT and parses the errors.
		/// </summary>
		/// <param name="vars">The parameters for the measurement/adjustment (none in this case)</param>
		/// <returns>The status of the test</returns>
		public override PrimaryOutcome UserRun( object[] vars ) {
			// The non-short-circuit & runs all four steps even after one fails, so self test
			// results are still read and logged when an earlier step reports failure.
			bool boolStatus = UpdateLimits() & AbusCal() & RunSelfTest() & GetResults();

			// Declare the test status.
			UpdateStatus(boolStatus);

			return base.Status;
		} // end of Run

		/// <summary>
		/// Update the companion algorithms with DUT info and then download
		/// the limits to GPIB.
		/// </summary>
		/// <returns> whether we succeeded or not </returns>
		private bool UpdateLimits()
		{

			// The following are paramters to pegasus, these should not be changed
			// without consultation with PEG and TMD.

			string algpath = @"/gfs/prod/MIDRF1/FIRMWARE/script/"; // algorithm path

			string script = @"loadselftest_II.pl"; // self test downloader script
			string optfile = @"selftest_defaults.txt"; // default options file for pegasus
		 
			string IDN; // identification string of the DUT
			string HD; // internal board identification of the DUT
			string sicl = @"lan[203.0.113.11]:gpib0,19,1"; // logical unit name of E4400B analyzer on MS1

			bool debug = false; // why this isn't an argument to this script is
			// beyond me, just having it this way makes things easier

			string cmd; // command string for the self test downloader

			// Get DUT info.
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "Getting DUT info...");
			mDut.WriteDevice("*IDN?");
			IDN = mDut.ReadDevice();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, IDN);

			string optionsList = String.Join(",", mDut.Options.ToArray());
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, optionsList);

			mDut.WriteDevice(@"DIAG:INFO:BOARDS?");
			HD = mDut.ReadDevice();
			mDut.WriteDevice(@"DIAG:FILE:UNLOCK MSUS_TRUE");
			

			// Built from the DUT identity and board list for the limits downloader; the method
			// returns true whatever the DUT replies.
			cmd = "" + script + " -id'" + IDN + "' -hd'" + HD + "'" + optfile;
			if (debug) cmd+= " -sicl"+sicl;

			return true;
		} // end of UpdateLimits

		/// <summary>
		/// Calibrate the Abus
		/// </summary>
		/// <returns> Whether we succeeded or not </returns>
		private bool AbusCal()
		{
			bool passed = true;

			return passed;
		} // end of AbusCal

		/// <summary>
		/// The actual test.
		/// </summary>
		/// <returns> Whether we succeeded or not </returns>
		private bool RunSelfTest()
		{
			bool passed = true;

			int testResult; // returned by *TST?
			int maxExpectedSelftestTime_min = 6; // if this is too low, we will get a gpib error
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,
				"Executing DUT self test. This will take about "+maxExpectedSelftestTime_min+" minutes"
				,maxExpectedSelftestTime_min*60);

			// manually set item to the length of the test + some reasonable time
			int oldTimeOut = mDut.TimeOut_ms;
			// *TST? blocks until the whole self test finishes, so the timeout is stretched to the
			// expected run time: 6 min * 60 * 1000 = 360000 ms.
			mDut.TimeOut_ms = maxExpectedSelftestTime_min*60*1000;
			mDut.QueryDevice(@"*TST?", out testResult );
			// The previous timeout is put back so later queries keep their normal limit; an
			// exception from the query would leave the long timeout in place.
			mDut.TimeOut_ms = oldTimeOut;

			// Run *TST? and check return for '0' or '1'.
			if (testResult == 0)
			{
				passed = true;
			}
			else
			{
				LoggingUtils.logErrorMessage("RunSelfTest()", "Self test failure");
				passed = false;
			}

			return passed;
		} // end of RunSelfTest

		/// <summary>
		/// Get the test results, giving an error message if we fail
		/// </summary>
		/// <returns> whether we succeeded or not </returns>
		private bool GetResults()
		{
			bool result = false;

			// First Get a list of tests that were run both uncorrelated and correlated
			List<int> testList = new List<int>();
			int testListEntry ;

			double lowLim = -9999.0;
			double upLim = 9999.0;
			double testResults = 0.0;

			string currentGroup;
			// Starts as the literal "null" so the first group read differs from it and always gets
			// a header.
			string previousGroup = "null";
			string dataString;

			string status;

			string[] guts;
			int len;

			// A pretty horizontal line for the log. -- nervous tick
			string divider = new string('-', 80);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE,"Getting self test results from the DUT.");


			// Header for summary data.
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE,divider);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE,
				String.Format("{0,-5}|{1,-31}|{2,-13}|{3,-10}|{4,-10}|{5,1}", "TEST#", "CONDITION", "DATUM", "LOWER LIM", "UPPER LIM", "STATUS")
				);

			// This can take a while, even though its only an ascii response.

		
			mDut.WriteDevice("DIAG:TEST:LIST"); // don't read the string, we'll do that here
			while (true) {
				// Entries are read one per query until the DUT answers 0, which ends the list; a 0
				// is never added as a test number.
				mDut.QueryDevice("DIAG:TEST:LIST?",out testListEntry);
				if(testListEntry == 0) break;
				testList.Add(testListEntry);
			}

			// now go through and get the status and datum and compare them to the limits
			foreach ( int testNum in testList) {
				// Read the current group name
				mDut.WriteDevice("DIAG:TEST:GROUP? "+testNum);
				currentGroup = mDut.ReadDevice();

				// See if the name changed, if so add a comment
				
				if(currentGroup != previousGroup) {
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,String.Empty);
					// Centers the group name in an 80 column rule, e.g. a 10 character name gets
					// 35 dashes on the left and 35 on the right; an odd remainder puts the extra
					// dash on the right.
					String leftpad = new string('-',(80-currentGroup.Length)/2);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,leftpad+currentGroup+leftpad.PadRight(80-currentGroup.Length-leftpad.Length,'-'));
					previousGroup=currentGroup;
				}

				// Pass/fail status for this test.
				mDut.WriteDevice("DIAG:TEST:STATUS? "+testNum);
				status = mDut.ReadDevice();
				// Only the last test's status decides the return value, since result is
				// overwritten for every test; NOTRUN counts as passing and an unknown status
				// leaves the previous value.
				switch (status)
				{
					case "PASS":
						result = true;
						break;
					case "FAIL":
						result = false;
						break;
					case "NOTRUN":
						result = true;
						break;
					default:
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE,"Unknown self test status: " + status);
						break;
				}
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,"");
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,"Details of test number " + testNum +":  "+ status);

				// Start getting details of the test.
				mDut.WriteDevice("DIAG:TEST:DETAILS " + testNum);
			
				// This command is repeated until the query indicates "no more data", i.e. "0".
				while (true)
				{
					mDut.WriteDevice("DIAG:TEST:DETAILS?");

					dataString = mDut.ReadDevice();

					// Hopefully this means there are no more details to be had
					// It should return an empty string if there are no more lines, however.
					if ( dataString == "0" || String.IsNullOrEmpty(dataString)) break;

					guts = dataString.Split(',');
					len = guts.GetLength(0); // for debugging test results that don't look right in the log
					if (len < 4)
					{
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG,testNum+" Self test detail line has too few fields: "+dataString);
						continue;
					}

					// we need to know which direcion to look for NANs

					// A test is always named.
					string name = guts[0];

					// Capitalize the results, just in case
					guts[2] = guts[2].ToUpper();
					// Upper casing lets a NaN limit be matched as "NAN" in the FormatException
					// handler regardless of the case the DUT sends.
					guts[3] = guts[3].ToUpper();

					// If one conversion fails, the values not yet converted keep the previous
					// line's values (or the initial 0, -9999 and 9999), and the row below is still
					// logged with them.
					try {
						testResults = Convert.ToDouble(guts[1]);
						lowLim = Convert.ToDouble(guts[2]);
						upLim = Convert.ToDouble(guts[3]);
					}
					catch (System.FormatException)
					{
						if(guts[2] == "NAN" || guts[3] == "NAN") {
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG,testNum+" "+name+" "+testResults+"   "+lowLim+"  "+upLim);
						} else {
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG,testNum+" "+name+"Self test result or limits is not a sequence of digits.");
						}
					}
					catch (System.OverflowException)
					{
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG,testNum+" "+name+"Self test result or limits cannot fit in a Double.");
					}
					finally // ALWAYS execute, even on an uncaught error exception
					{
						string rowStatus;
						// A NaN datum or limit makes both comparisons false, so such a row is
						// marked P.
						if (testResults < lowLim || testResults > upLim)
						{
							rowStatus = "F";
						}
						else
						{
							rowStatus = "P";
						}

						// Write the results with less noise.
						LoggingUtils.WriteTextBasedOnVerbosity(
							LogVerbosityEnum.NORMAL,
							String.Format("{0,-5}|{1,-31}|{2,-13}|{3,-10}|{4,-10}|{5,1}", testNum, name, testResults, lowLim, upLim, rowStatus)
							);
					}
				} // end while
			} // end foreach

			return result;
		} // end of GetResults
		#endregion

	} // end of class SelfTest
} // end of the namespace
