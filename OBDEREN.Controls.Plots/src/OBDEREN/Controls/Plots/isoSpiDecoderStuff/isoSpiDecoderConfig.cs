namespace OBDEREN.Controls.Plots.isoSpiDecoderStuff
{
    /// <summary>
    /// Default decoder config, used while no saved DradeNexConfig.cs exists in the app folder. It
    /// is a command file that sets the IsoSpiTools settings, here to their built-in defaults
    /// (times in seconds).
    /// </summary>
    internal static class isoSpiDecoderConfig
    {
        internal static string DradeNexConfig =>
            "IsoSpiTools.SampleTime = 1E-09;\r\n" +
            "IsoSpiTools.Threshold = 0.3;\r\n" +
            "IsoSpiTools.Glitchtime = 30E-09;\r\n" +
            "IsoSpiTools.ShortHalfPulseLengthMin = 40E-09;\r\n" +
            "IsoSpiTools.ShortHalfPulseLengthMax = 60E-09;\r\n" +
            "IsoSpiTools.LongHalfPulseLengthMin = 120E-09;\r\n" +
            "IsoSpiTools.LongHalfPulseLengthMax = 180E-09;\r\n" +
            "IsoSpiTools.ReturnDelayMax = 625E-09;\r\n" +
            "IsoSpiTools.CSLowReturnDelayMax = 345E-09;\r\n" +
            "IsoSpiTools.AllowPosReturnPulse = false;\r\n" +
            "IsoSpiTools.SingleEnded = false;\r\n" +
            "IsoSpiTools.Inverted = false;\r\n" +
            "IsoSpiTools.LittleEndian = true;\r\n" +
            "IsoSpiTools.SkipLeadingBytes = 8;\r\n";
    }
}
