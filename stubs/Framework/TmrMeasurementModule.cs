// Stand-in for the test executive framework's algorithm base class
// (Agilent.CalTest.Common.BaseTypes.TmrMeasurementModule): keeps the status, the original and
// modified cal arrays, the results and the progress, and runs an algorithm's lifecycle.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract class TmrMeasurementModule : Component
    {
        private readonly Dictionary<string, List<double>> mOriginalArrays = new Dictionary<string, List<double>>();
        private readonly Dictionary<string, List<double>> mModifiedArrays = new Dictionary<string, List<double>>();
        private readonly Dictionary<string, List<double>> mReadArrays = new Dictionary<string, List<double>>();

        protected bool mHasAborted;

        protected TmrMeasurementModule() { }

        protected TmrMeasurementModule(IContainer container) { container.Add(this); }

        /// <summary>Set by the module that the algorithm is joined to.</summary>
        public SubModuleService SubmoduleService { get; set; }

        public PauseService PauseService { get; } = new PauseService();

        public GraphingService GraphingService { get; } = new GraphingService();

        public PrimaryOutcome Status { get; set; }

        /// <summary>The name of the algorithm, from its CalTestAlgorithm attribute.</summary>
        public string OperationName
        {
            get { return GetType().GetCustomAttribute<CalTestAlgorithmAttribute>().Name; }
        }

        public bool ReturnImmediatelyUponFailure { get; set; }

        /// <summary>One line per result the algorithm recorded.</summary>
        public List<string> Results { get; } = new List<string>();

        private ConditionResult mTestCondition;

        /// <summary>The last test step's result; each one set is recorded in the results.</summary>
        public ConditionResult TestCondition
        {
            get { return mTestCondition; }
            set
            {
                mTestCondition = value;
                Results.Add(value.ToString());
            }
        }

        public int ProgressTotalSteps { get; private set; }

        public int Progress { get; private set; }

        /// <summary>
        /// Runs the lifecycle: assemble, setup, a run for each vars in turn (a sequence passes one
        /// vector per run and stops after a run that neither passes nor is done), then cleanup
        /// whatever happened. An exception makes the outcome Fail; the first one is rethrown after cleanup.
        /// </summary>
        public PrimaryOutcome Execute(IEnumerable<object[]> runs)
        {
            Exception error = null;
            try
            {
                UserAssemble();
                UserSetup();
                foreach (object[] vars in runs)
                {
                    Status = UserRun(vars);
                    if (Status != PrimaryOutcome.Pass && Status != PrimaryOutcome.Done)
                        break;
                }
            }
            catch (Exception ex)
            {
                error = ex;
                Status = PrimaryOutcome.Fail;
            }
            try
            {
                UserCleanup();
            }
            catch (Exception ex)
            {
                error = error ?? ex;
                Status = PrimaryOutcome.Fail;
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return Status;
        }

        protected virtual void UserAssemble() { }

        protected virtual void UserSetup() { }

        public abstract PrimaryOutcome UserRun(object[] vars);

        protected virtual void UserCleanup() { }

        protected void UpdateStatus(bool passed)
        {
            Status = passed ? PrimaryOutcome.Pass : PrimaryOutcome.Fail;
        }

        protected void SetProgressBarTotalSteps(int steps)
        {
            ProgressTotalSteps = steps;
            Progress = 0;
        }

        protected void IncrementProgress()
        {
            Progress++;
        }

        protected void UpdateFrequencyIndexedResult(string name, double frequency_MHz, double value, string units, double upperLimit, double lowerLimit)
        {
            bool pass = value >= lowerLimit && value <= upperLimit;
            Results.Add(string.Format("{0} @ {1:G10} MHz: {2:G10} {3} [{4}, {5}] {6}", name, frequency_MHz, value, units, lowerLimit, upperLimit, pass ? "Pass" : "Fail"));
        }

        /// <summary>Records a value without limits.</summary>
        protected void UpdateFrequencyIndexedResult(string name, double frequency_MHz, double value, string units = "")
        {
            Results.Add(string.Format("{0} @ {1:G10} MHz: {2:G10} {3}", name, frequency_MHz, value, units).TrimEnd());
        }

        /// <summary>Records the value of an array entry by its index.</summary>
        protected void UpdateIndexedResult(string name, int index, double value, string units)
        {
            Results.Add(string.Format("{0} [{1}]: {2:G10} {3}", name, index, value, units).TrimEnd());
        }

        /// <summary>The array as the DUT holds it, or as this run has modified it.</summary>
        protected List<double> GetCalArrayForRead(string calArrayName)
        {
            if (mModifiedArrays.TryGetValue(calArrayName, out List<double> array))
                return array;
            return mReadArrays[calArrayName] = GetCalArray(calArrayName);
        }

        /// <summary>The array to modify in place; its original is kept for a restore.</summary>
        protected List<double> GetCalArrayForReadWrite(string calArrayName)
        {
            if (!mModifiedArrays.TryGetValue(calArrayName, out List<double> array))
            {
                array = GetCalArray(calArrayName);
                mOriginalArrays[calArrayName] = new List<double>(array);
                mModifiedArrays[calArrayName] = array;
            }
            return array;
        }

        /// <summary>
        /// Writes the modified array when it passed, else its original. An array opened for read only
        /// is taken as modified here: the list last handed out for it, the DUT's contents its original.
        /// </summary>
        protected void CommitModifiedArrayToDut(bool passed, string calArrayName)
        {
            if (!mModifiedArrays.ContainsKey(calArrayName) && mReadArrays.TryGetValue(calArrayName, out List<double> read))
            {
                mOriginalArrays[calArrayName] = GetCalArray(calArrayName);
                mModifiedArrays[calArrayName] = read;
            }
            WriteArray(calArrayName, passed ? mModifiedArrays[calArrayName] : mOriginalArrays[calArrayName]);
            ApplyCalArrays();
        }

        /// <summary>Writes the modified array to the DUT now, pass or not; its original is still kept.</summary>
        protected void WriteModifiedArrayToDut(string calArrayName)
        {
            WriteArray(calArrayName, mModifiedArrays[calArrayName]);
            ApplyCalArrays();
        }

        protected void CommitModifiedArraysToDut()
        {
            CommitArrays(mModifiedArrays);
        }

        protected void CommitOriginalArraysToDut()
        {
            CommitArrays(mOriginalArrays);
        }

        private void CommitArrays(Dictionary<string, List<double>> arrays)
        {
            foreach (KeyValuePair<string, List<double>> array in arrays)
                WriteArray(array.Key, array.Value);
            PersistCalArrays();
            ApplyCalArrays();
        }

        private void WriteArray(string calArrayName, List<double> array)
        {
            SetCalArraySize(calArrayName, array.Count);
            WriteCalArray(calArrayName, array);
        }

        protected abstract void WriteCalArray(string calArrayName, List<double> array);

        protected abstract List<double> GetCalArray(string calArrayName);

        protected abstract void SetCalArraySize(string calArrayName, int size);

        protected abstract int GetCalArraySize(string calArrayName);

        protected abstract void PersistCalArrays();

        protected abstract void ApplyCalArrays();
    }
}
