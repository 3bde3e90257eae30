namespace IF.APM.OpenTelemetry.Conventions
{
    /// <summary>OpenTelemetry log severity numbers (1–24, in bands of four) and their level names.</summary>
    public static class OtelSeverity
    {
        public static class SeverityNumbers
        {
            public const int SeverityNumberTrace = 1;
            public const int SeverityNumberDebug = 5;
            public const int SeverityNumberInfo = 9;
            public const int SeverityNumberWarn = 13;
            public const int SeverityNumberError = 17;
            public const int SeverityNumberFatal = 21;
        }

        /// <summary>The level a severity number falls in, named as .NET logging names it; "Unspecified" for 0 or out of range.</summary>
        public static string ToLabel(int severityNumber) => severityNumber switch
        {
            >= 1 and <= 4 => "Trace",
            >= 5 and <= 8 => "Debug",
            >= 9 and <= 12 => "Information",
            >= 13 and <= 16 => "Warning",
            >= 17 and <= 20 => "Error",
            >= 21 and <= 24 => "Critical",
            _ => "Unspecified",
        };
    }
}
