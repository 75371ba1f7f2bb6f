namespace Agilent.CalTest.Modules.PsgCalibration.FreqModAdjustments.BBMeasurementTools
{
    /// <summary>Measures the value at a setting while searching for a minimum or maximum.</summary>
    public delegate double FindMinMaxMeasureValue(double setting, bool maximum);

    /// <summary>Supplies the search range, precision and direction for a minimum or maximum search.</summary>
    public delegate void FindMinMaxSetupValue(ref double lower, ref double upper, ref double precision, ref bool maximum);

    /// <summary>Measures the offset for a criteria value and returns the slope.</summary>
    public delegate double MinimizeOffsetMeasureValue(double criteria, ref double slope);
}
