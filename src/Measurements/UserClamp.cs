using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using System;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{

	/// <summary>
	/// Performs user clamp adjustment.
	/// </summary>
	[DesignerCategory("Code"), CalTestAlgorithmAttribute(115, "User Clamp Adjustment", OperationTypeEnum.Cal, OperationRecoverTypeEnum.None)]
	public class UserClamp : PsgAdjustmentBase
	{

		#region Public Methods

		/// <summary>
		/// Constructor.  Adds this instance to the <see cref="System.ComponentModel.Container"/>
		/// </summary>
		/// <param name="container">System.ComponentModel Container</param>
		public UserClamp(IContainer container) : base(container)
		{
			// Required due to use of System.ComponentModel.Component
		}

		/// <summary>
		/// Default Constructor - required by framework
		/// </summary>
		public UserClamp()
		{
			// Required due to use of System.ComponentModel.Component
		}

		/// <summary>
		/// Executes the algorithm.
		/// </summary>
		/// <param name="vars">Any variables that are required by the algorithm at clean-up time</param>
		/// <returns>The result of the execution</returns>
		public override PrimaryOutcome UserRun(object[] vars)
		{
			// Setup
			bool passed = false;
			mDut.ClearErrorQueue();

            // Operation timeout is 40s for RF platforms (80s with HY2), 50s for options 540/544 and 80s otherwise.
            double timeout;
            // Options 520 and 521 are checked first, so HY2 only lengthens the timeout on those
            // units.
            if (mDut.OptionPresent("520") || mDut.OptionPresent("521"))
            {
                if (mDut.OptionPresent("HY2"))
                {
                    timeout = 80;
                }
                else
                {
                    timeout = 40;
                }
            }
            else if (mDut.OptionPresent("540") || mDut.OptionPresent("544"))
            {
                timeout = 50;
            }
            else
            {
                timeout = 80;
            }
		
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "Running User Clamp Adjustment...", timeout);
			try
			{
				mDut.PerformUserClampAdjustment();
				// The timeout is held in seconds and converted to milliseconds here. For example,
				// 40 s becomes 40000.
				mDut.OperationComplete(Convert.ToInt32(timeout*1000));
			}
			finally
			{
				// This runs from the finally block, so the completion message is logged even if
				// the adjustment or the wait throws.
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Terse, "User Clamp Adjustment Complete");
			}

			// Query the error queue
			int error = mDut.GetErrorNumber();
			// Only an empty error queue (error number 0) counts as a pass. The queue is cleared at
			// the start so that older errors do not fail this step.
			if (error.Equals(0))
			{
				passed = true;
			}
			else
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Failure, "User Clamp Adjustment Failed with Error Number " + error);
			}

			UpdateStatus(passed);

			return Status;
		}

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

    #endregion Public Methods
    }
}
