/*
 * Holds logging options with defaults: service name, Serilog level and directory, a 10 MiB file
 * size limit, and ten retained files.
 */
namespace VmsClient.Application
{
    public class LoggingSettings
    {
        public string ServiceName { get; set; } = "VmsClient";
        public string SerilogLevel { get; set; } = "Information";
        public string SerilogDirectory { get; set; } = "Logs";
        public long SerilogFileSizeLimit { get; set; } = 10485760;
        public int SerilogRetainedFileCountLimit { get; set; } = 10;
    }
}
