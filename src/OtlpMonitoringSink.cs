namespace Jalvavik.Monitoring.OpenTelemetry
{
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using global::OpenTelemetry;
    using global::OpenTelemetry.Exporter;
    using global::OpenTelemetry.Instrumentation.Runtime;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Metrics;
    using System.Linq;
    using System.Net.Http;
    using global::OpenTelemetry.Logs;
    using global::OpenTelemetry.Metrics;
    using global::OpenTelemetry.Instrumentation.Http;
    using global::OpenTelemetry.Resources;
    using global::OpenTelemetry.Trace;
    using Jalvavik.Monitoring.Abstract;

    /// <summary>
    /// Represents a monitoring sink that integrates with OpenTelemetry to provide observability features,
    /// including metrics, traces, and logs.
    /// </summary>
    public class OtlpMonitoringSink : IMonitoringServiceSink
    {
        private readonly ILogger _logger;
        private readonly Meter _monitoringServiceMeter;
        private readonly MonitoringOtlpSinkOptions _options;

        /// <summary>
        /// Gets the name of the monitoring sink.
        /// </summary>
        public string Name => nameof(OtlpMonitoringSink);

        /// <summary>
        /// Configures the resource builder with service and environment attributes.
        /// </summary>
        /// <param name="builder">The resource builder to configure.</param>
        /// <returns>The configured resource builder.</returns>
        private ResourceBuilder ConfigureResourceBuilder(ResourceBuilder builder)
        {
            // The environment is written under two keys, so either attribute name can be used to
            // filter in the collector.
            return builder.AddService(_options.ServiceName)
                            .AddAttributes(new Dictionary<string, object>
                            {
                                { "deployment.environment", _options.Environment },
                                { "environment", _options.Environment }
                            });
        }

        /// <summary>
        /// Configures the OTLP exporter options for traces.
        /// </summary>
        /// <param name="options">The exporter options to configure.</param>
        /// <returns>The configured exporter options.</returns>
        private OtlpExporterOptions ConfigureTracingExporter(OtlpExporterOptions options)
        {
            // new Uri throws UriFormatException when the endpoint is not an absolute URI, at the
            // time the exporter is configured.
            options.Endpoint = new Uri(_options.OtlpTracesEndpoint);
            if (_options.Headers != null)
            {
                // Headers are joined with commas into the single OTLP header string; an entry
                // holding a comma would be split into two headers.
                options.Headers = string.Join(",", _options.Headers);
            }
            return options;
        }

        /// <summary>
        /// Configures the OTLP exporter options for metrics.
        /// </summary>
        /// <param name="options">The exporter options to configure.</param>
        /// <returns>The configured exporter options.</returns>
        private OtlpExporterOptions ConfigureMetricsExporter(OtlpExporterOptions options)
        {
            options.Endpoint = new Uri(_options.OtlpMetricsEndpoint);
            if (_options.Headers != null)
            {
                options.Headers = string.Join(",", _options.Headers);
            }
            return options;
        }

        /// <summary>
        /// Gets the OpenTelemetry resource builder for configuring service and environment attributes.
        /// </summary>
        private ResourceBuilder OtlpResourceBuilder => ConfigureResourceBuilder(ResourceBuilder.CreateDefault());

        /// <summary>
        /// Initializes a new instance of the <see cref="OtlpMonitoringSink"/> class.
        /// </summary>
        /// <param name="options">The configuration options for the OTLP monitoring sink.</param>
        public OtlpMonitoringSink(MonitoringOtlpSinkOptions options)
        {
            _options = options;
            // This factory is separate from the one built in ConfigureForServices, so sink logs
            // are exported even before or without the host's DI container. It is never disposed
            // here, so its exporter lives for the process.
            var loggerFactory = LoggerFactory.Create(builder =>
            {
                builder.AddOpenTelemetry(loggerOptions =>
                    {
                        loggerOptions.IncludeFormattedMessage = true;
                        loggerOptions.IncludeScopes = true;
                        // Logs reuse the trace exporter settings, so they go to
                        // OtlpTracesEndpoint, not the metrics endpoint.
                        loggerOptions.SetResourceBuilder(OtlpResourceBuilder)
                            .AddOtlpExporter(exporterOptions => ConfigureTracingExporter(exporterOptions));
                    });

                // The sink passes every level through; filtering, if any, comes from the level
                // given per call.
                builder.SetMinimumLevel(LogLevel.Trace);
            });

            _logger = loggerFactory.CreateLogger(options.ServiceName + "-OtlpSink");
            // The meter name must match the one added in ConfigureForServices, or the counters and
            // histograms recorded here are not exported.
            _monitoringServiceMeter = new Meter(options.MeterName, options.Version);
        }

        /// <summary>
        /// Configures the OpenTelemetry services for the specified service collection.
        /// </summary>
        /// <param name="services">The service collection to configure.</param>
        public void ConfigureForServices(IServiceCollection services)
        {
            services.AddOpenTelemetry()
                    .ConfigureResource(r => ConfigureResourceBuilder(r))
                    .WithMetrics(metrics =>
                    {
                        metrics
                            .AddMeter(_options.MeterName)
                            .AddRuntimeInstrumentation()
                            .AddHttpClientInstrumentation();

                        // The caller's hook runs after the built-in meters and before the exporter
                        // is added, so anything it registers is exported too.
                        _options.ConfigureMeterProvider?.Invoke(metrics);

                        metrics.AddOtlpExporter(options => ConfigureMetricsExporter(options));
                    })
                    .WithTracing(traces =>
                    {
                        traces.AddHttpClientInstrumentation();

                        // As with metrics, caller instrumentation is added before the OTLP
                        // exporter.
                        _options.ConfigureTracerProvider?.Invoke(traces);

                        traces.AddOtlpExporter(options => ConfigureTracingExporter(options));
                    });

            services.AddLogging(builder =>
            {
                // All other logging providers, console included, are removed; host logs then only
                // reach the OTLP exporter.
                builder.ClearProviders();
                builder.AddOpenTelemetry(options =>
                    {
                        options.IncludeFormattedMessage = true;
                        options.IncludeScopes = true;
                        options.SetResourceBuilder(OtlpResourceBuilder)
                            .AddOtlpExporter(exporterOptions => ConfigureTracingExporter(exporterOptions));
                    });

                builder.SetMinimumLevel(LogLevel.Trace);
            });
        }

        /// <summary>
        /// Configures the OpenTelemetry services for the service provider (when ready).
        /// </summary>
        /// <param name="provider">The service provider to configure.</param>
        public void ConfigureForBuiltServices(IServiceProvider provider)
        {
        }

        /// <summary>
        /// Maps the sink's own level enum one to one onto Microsoft.Extensions.Logging levels.
        /// </summary>
        private LogLevel GetLogLevel(MonitoringLogLevel logLevel)
        {
            switch (logLevel)
            {
                case MonitoringLogLevel.Trace:
                    return LogLevel.Trace;
                case MonitoringLogLevel.Debug:
                    return LogLevel.Debug;
                case MonitoringLogLevel.Information:
                    return LogLevel.Information;
                case MonitoringLogLevel.Warning:
                    return LogLevel.Warning;
                case MonitoringLogLevel.Error:
                    return LogLevel.Error;
                case MonitoringLogLevel.Critical:
                    return LogLevel.Critical;
                case MonitoringLogLevel.None:
                    return LogLevel.None;
                // Values outside the known members map to Debug instead of failing.
                default:
                    return LogLevel.Debug;
            }
        }

        /// <summary>
        /// Adds a trace event with the specified context and message.
        /// </summary>
        /// <param name="context">The context or category of the trace event.</param>
        /// <param name="message">The message describing the trace event.</param>
        public void AddTraceEvent(string context, string message, IDictionary<string, object> tags)
        {
            // The caller's dictionary is changed in place: "context" and "service_version"
            // overwrite any keys of the same name and stay in it after the call.
            tags["context"] = context;
            tags["service_version"] = _options.Version;
            // With no current Activity nothing is recorded, but the tags dictionary has still been
            // changed.
            Activity.Current?.AddEvent(new ActivityEvent(message, tags: new ActivityTagsCollection(tags)));
        }

        /// <summary>
        /// Adds tags to the current activity trace.
        /// </summary>
        /// <param name="tags"></param>
        public void AddTraceTags(IDictionary<string, object> tags)
        {
            foreach (var tag in tags)
            {
                Activity.Current?.AddTag(tag.Key, tag.Value);
            }
        }

        /// <summary>
        /// Logs a message with the specified context and log level.
        /// </summary>
        /// <param name="context">The context or category of the log message.</param>
        /// <param name="logLevel">The log level of the message.</param>
        /// <param name="attributes">The attributes of the log message.</param>
        /// <param name="message">The log message.</param>
        public void Log(string context, MonitoringLogLevel logLevel, IDictionary<string, object> attributes, string message, params object[] messageArgs)
        {
            // As in AddTraceEvent, the caller's attributes gain or overwrite "context" and
            // "service_version"; reusing one dictionary across calls carries these keys over.
            attributes["context"] = context;
            attributes["service_version"] = _options.Version;

            // The attributes go out as scope values, which reach the exported record because
            // IncludeScopes is set on the log provider.
            using (_logger.BeginScope(attributes))
            {
                _logger.Log(GetLogLevel(logLevel), message, messageArgs);
            }
        }

        /// <summary>
        /// Logs an exception with the specified context.
        /// </summary>
        /// <param name="context">The context or category of the exception.</param>
        /// <param name="exception">The exception to log.</param>
        public void LogException(string context, Exception exception, IDictionary<string, object> attributes)
        {
            // Unlike Log, no "context" or "service_version" is added here; the context argument is
            // not written to the record.
            using (_logger.BeginScope(attributes))
            {
                _logger.LogError(exception, exception.Message);
                Activity.Current?.AddException(exception);

                // Only one level of inner exception is logged; deeper chains rest on what the
                // exception's own logging carries.
                if (exception.InnerException != null)
                {
                    _logger.LogError(exception.InnerException, "InnerException for: " + exception.Message);
                    Activity.Current?.AddException(exception.InnerException);
                }
            }
        }

        /// <summary>
        /// Records a counter metric with the specified name and value.
        /// </summary>
        /// <param name="name">The name of the counter metric.</param>
        /// <param name="value">The value of the counter metric.</param>
        /// <param name="unit">The unit of the counter metric.</param>
        /// <param name="description">The description of the counter metric.</param>
        /// <param name="tags">The tags associated with the counter metric.</param>
        public void RecordCounter(string name, long value, string unit, IDictionary<string, object>? tags, string description)
        {
            // A counter is created on every call; the Meter and the exporter see the same name
            // repeated, so name, unit and description should stay the same for one name across
            // calls. Null tags record with no tags.
            _monitoringServiceMeter.CreateCounter<long>(name, unit, description)
                                    .Add(value, tags?.ToArray() ?? []);
        }

        /// <summary>
        /// Records the duration of an event.
        /// </summary>
        /// <param name="name">The name of the duration event.</param>
        /// <param name="timeSpan">The duration of the event.</param>
        /// <param name="unit">The unit of time for the event duration.</param>
        /// <param name="tags">The tags associated with the event.</param>
        /// <param name="description">The description of the event.</param>
        public void RecordDuration(string name, TimeSpan timeSpan, string unit, IDictionary<string, object>? tags, string description)
        {
            // The value recorded is the whole duration in nanoseconds, truncated toward zero,
            // whatever unit is passed; e.g. 1.5 ms is recorded as 1500000, so unit should name
            // nanoseconds for the histogram to read right.
            _monitoringServiceMeter.CreateHistogram<long>(name, unit, description)
                                    .Record((long)timeSpan.TotalNanoseconds, tags?.ToArray() ?? []);
        }
    }

}
