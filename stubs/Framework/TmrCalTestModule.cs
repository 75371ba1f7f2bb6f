// Stand-in for the test executive framework's module base class
// (Agilent.CalTest.Common.BaseTypes.TmrCalTestModule): the host reads its flags and groups and
// joins each algorithm to it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.Common.Services;

namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract class TmrCalTestModule : Component, IDisposable
    {
        public virtual Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get { return new Dictionary<string, List<string>>(); }
        }

        public virtual string GetOperationGroupName(int operationID) { return ""; }

        protected virtual SubModuleService SubModuleService
        {
            get { return null; }
        }

        /// <summary>
        /// Joins an algorithm to this module: it resolves its sub-modules through the module's
        /// service, and the run's flags reach that service.
        /// </summary>
        public void Join(TmrMeasurementModule algorithm, IDictionary<string, string> flags)
        {
            SubModuleService.ConfigurationService = new ConfigurationService(flags);
            algorithm.SubmoduleService = SubModuleService;
        }

        public new virtual void Dispose()
        {
            base.Dispose();
        }
    }
}
