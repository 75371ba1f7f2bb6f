// Stand-in for the graphing library (Agilent.Gondor.Base): the graph and curve properties that the
// module sets.
using System.Drawing;

namespace Agilent.Gondor.Base
{
    public enum SymbolType { Box, Circle, Cross, CrossedOval, Diamond, Plus, Square, TriUp, X }

    public enum LineType { Solid, Dash, Dashed, Dashed2, Dot, Dotted, Dotted2 }

    public interface IXYGraphProperties
    {
        string Title { get; set; }
        string Name { get; set; }
        string XAxisLabel { get; set; }
        string YAxisLabel { get; set; }
        double XAxisMin { get; set; }
        double XAxisMax { get; set; }
        double YAxisMin { get; set; }
        double YAxisMax { get; set; }
        bool YAxisMinAutoScale { get; set; }
        bool YAxisMaxAutoScale { get; set; }
        bool CurveColorAutoMode { get; set; }
        bool SymbolTypeAutoMode { get; set; }
    }

    public interface IXYCurveProperties
    {
        Color Color { get; set; }
        Color YDataLimitViolationColor { get; set; }
        string Label { get; set; }
        SymbolType SymbolType { get; set; }
        LineType LineType { get; set; }
    }
}
