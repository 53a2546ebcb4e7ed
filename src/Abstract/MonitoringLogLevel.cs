namespace Jalvavik.Monitoring.Abstract
{
    /// <summary>
    /// The severity of a message written through an <see cref="IMonitoringServiceSink"/>.
    /// </summary>
    public enum MonitoringLogLevel
    {
        /// <summary>The most detailed messages.</summary>
        Trace,

        /// <summary>Messages for debugging.</summary>
        Debug,

        /// <summary>The general flow of the service.</summary>
        Information,

        /// <summary>Unexpected events that do not stop the service.</summary>
        Warning,

        /// <summary>Failures of the current operation.</summary>
        Error,

        /// <summary>Failures that need immediate attention.</summary>
        Critical,

        /// <summary>Nothing is written.</summary>
        None
    }
}
