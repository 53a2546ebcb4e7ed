namespace Jalvavik.Monitoring.Abstract
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// A destination for a service's logs, traces and metrics.
    /// </summary>
    public interface IMonitoringServiceSink
    {
        /// <summary>
        /// Gets the name of the monitoring sink.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Configures the sink for the specified service collection.
        /// </summary>
        /// <param name="services">The service collection to configure.</param>
        void ConfigureForServices(IServiceCollection services);

        /// <summary>
        /// Configures the sink for the built service provider.
        /// </summary>
        /// <param name="provider">The service provider to configure.</param>
        void ConfigureForBuiltServices(IServiceProvider provider);

        /// <summary>
        /// Adds a trace event with the specified context and message to the current trace.
        /// </summary>
        /// <param name="context">The context or category of the trace event.</param>
        /// <param name="message">The message describing the trace event.</param>
        /// <param name="tags">The tags of the trace event.</param>
        void AddTraceEvent(string context, string message, IDictionary<string, object> tags);

        /// <summary>
        /// Adds tags to the current trace.
        /// </summary>
        /// <param name="tags">The tags to add.</param>
        void AddTraceTags(IDictionary<string, object> tags);

        /// <summary>
        /// Logs a message with the specified context and log level.
        /// </summary>
        /// <param name="context">The context or category of the log message.</param>
        /// <param name="logLevel">The log level of the message.</param>
        /// <param name="attributes">The attributes of the log message.</param>
        /// <param name="message">The log message, a template for <paramref name="messageArgs"/>.</param>
        /// <param name="messageArgs">The arguments of the log message.</param>
        void Log(string context, MonitoringLogLevel logLevel, IDictionary<string, object> attributes, string message, params object[] messageArgs);

        /// <summary>
        /// Logs an exception with the specified context.
        /// </summary>
        /// <param name="context">The context or category of the exception.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="attributes">The attributes of the log record.</param>
        void LogException(string context, Exception exception, IDictionary<string, object> attributes);

        /// <summary>
        /// Records a counter metric with the specified name and value.
        /// </summary>
        /// <param name="name">The name of the counter metric.</param>
        /// <param name="value">The value to add to the counter.</param>
        /// <param name="unit">The unit of the counter metric.</param>
        /// <param name="tags">The tags of the measurement, or null.</param>
        /// <param name="description">The description of the counter metric.</param>
        void RecordCounter(string name, long value, string unit, IDictionary<string, object>? tags, string description);

        /// <summary>
        /// Records the duration of an event.
        /// </summary>
        /// <param name="name">The name of the duration metric.</param>
        /// <param name="timeSpan">The duration of the event.</param>
        /// <param name="unit">The unit of the duration metric.</param>
        /// <param name="tags">The tags of the measurement, or null.</param>
        /// <param name="description">The description of the duration metric.</param>
        void RecordDuration(string name, TimeSpan timeSpan, string unit, IDictionary<string, object>? tags, string description);
    }
}
