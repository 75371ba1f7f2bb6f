namespace Agilent.CalTest.Modules.PsgCalibration.Measurements
{
    /// <summary>
    /// Nominal band denominations used for Internal Modulation_FM Frequency Response adjustments and
    /// External Analog Modulation_Ext Input 1 and 2 Frequency Response adjustments.
    /// </summary>
    public enum AdjustmentBandEnum : int
    {
        /// <summary>Low Band - 100 kHz to 200 MHz and 1 kHz to 200 MHz on single band S and U family models</summary>
        LowBand,
        /// <summary>High Band - 200 kHz to 1500 MHz and 1 kHz to 1500 MHz on single band S and U family models</summary>
        HighBand,
        /// <summary>V Band - 32 GHz, or option 1EM/1EU</summary>
        VBand,
        /// <summary>High Power Band or Option 1EH/1EH</summary>
        HighPowerBand
    }

    /// <summary>Analog inputs of interest</summary>
    public enum ExternalAnalogModInputEnum : int
    {
        /// <summary>Front panel input</summary>
        Ext1Input,
        /// <summary>Rear panel input</summary>
        Ext2Input
    };
}
