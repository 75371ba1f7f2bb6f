// Stand-in for the test executive framework's services (Agilent.CalTest.Common.Services and the
// graphing and pause services): the equipment and sub-module lookups do real work, graphing and
// pausing only record.
using System;
using System.Collections.Generic;
using System.Drawing;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Common.Services
{
    /// <summary>Hands out the bench's devices by name.</summary>
    public interface IEquipmentService
    {
        /// <summary>The device of that name as the given type, or null when the bench has none.</summary>
        object GetDevice(string name, Type type);
    }

    /// <summary>The flags the host applies to a run.</summary>
    public class ConfigurationService
    {
        private readonly IDictionary<string, string> mFlags;

        public ConfigurationService(IDictionary<string, string> flags) { mFlags = flags; }

        /// <summary>The flag's value, or an empty string when it isn't set.</summary>
        public string GetFlag(string name)
        {
            return mFlags.TryGetValue(name, out string value) ? value : "";
        }
    }

    /// <summary>Resolves sub-modules by name and keeps each driver once built.</summary>
    public class SubModuleService : IDisposable
    {
        protected IEquipmentService mEquipmentService;
        protected Dictionary<string, object> mDriverDictionary = new Dictionary<string, object>();

        public SubModuleService(IEquipmentService eqService) { mEquipmentService = eqService; }

        public ConfigurationService ConfigurationService { get; set; }

        /// <summary>A driver already built under that name.</summary>
        public virtual object GetSubmodule(object requestor, string moduleName, bool throwException)
        {
            if (mDriverDictionary.TryGetValue(moduleName, out object module))
                return module;
            if (throwException)
                throw new Exception("No sub-module named " + moduleName);
            return null;
        }

        public virtual object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            object module = GetSubmodule(requestor, moduleName, false);
            if (module == null && throwException)
                throw new Exception("No sub-module named " + moduleName + " of type " + type.Name);
            return module;
        }

        public object GetSubmodule(object requestor, string moduleName, Type type)
        {
            return GetSubmodule(requestor, moduleName, type, true);
        }

        public virtual void Dispose()
        {
            mDriverDictionary.Clear();
        }
    }
}

namespace Agilent.TMFramework.ComponentModel
{
    /// <summary>The host's pause button; the simulated host never pauses.</summary>
    public class PauseService
    {
        public void Check(object requestor) { }
    }

    /// <summary>Records the graphs an algorithm draws.</summary>
    public class GraphingService
    {
        public List<XYGraph> Graphs { get; } = new List<XYGraph>();

        public IXYGraphProperties GetGraphProperties() { return new XYGraph(); }

        public IXYCurveProperties GetCurveProperties() { return new XYCurve(); }

        public void PlotCurveOnGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            XYGraph g = (XYGraph)graph;
            if (!Graphs.Contains(g)) Graphs.Add(g);
            g.Curves.Add((XYCurve)curve);
        }

        public void AddPointToCurve(IXYGraphProperties graph, IXYCurveProperties curve, double x, double y, bool withinLimits = true)
        {
            ((XYCurve)curve).Points.Add(new PointF((float)x, (float)y));
        }
    }

    /// <summary>The host's sequence: asks the operator a question.</summary>
    public interface ISequenceService
    {
        /// <summary>Shows the message with up to five buttons (empty labels are not shown); the number of the one chosen, from 1.</summary>
        int PopupDialogBox(string message, string button1, string button2, string button3, string button4, string button5);
    }

    public class XYGraph : IXYGraphProperties
    {
        public List<XYCurve> Curves { get; } = new List<XYCurve>();
        public string Title { get; set; }
        public string Name { get; set; }
        public string XAxisLabel { get; set; }
        public string YAxisLabel { get; set; }
        public double XAxisMin { get; set; }
        public double XAxisMax { get; set; }
        public double YAxisMin { get; set; }
        public double YAxisMax { get; set; }
        public bool YAxisMinAutoScale { get; set; }
        public bool YAxisMaxAutoScale { get; set; }
        public bool CurveColorAutoMode { get; set; }
        public bool SymbolTypeAutoMode { get; set; }
    }

    public class XYCurve : IXYCurveProperties
    {
        public List<PointF> Points { get; } = new List<PointF>();
        public Color Color { get; set; }
        public Color YDataLimitViolationColor { get; set; }
        public string Label { get; set; }
        public SymbolType SymbolType { get; set; }
        public LineType LineType { get; set; }
    }
}
