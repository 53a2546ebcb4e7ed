namespace Jalvavik.Monitoring.OpenTelemetry
{
    using System;
    using global::OpenTelemetry.Metrics;
    using global::OpenTelemetry.Trace;
    /// <summary>
    /// Represents the configuration options for the OTLP (OpenTelemetry Protocol) sink used for monitoring and telemetry data.
    /// </summary>
    /// <remarks>
    /// This class encapsulates the settings required to configure the OTLP sink, including the endpoints for traces and metrics,
    /// as well as service metadata and optional headers for authentication or other purposes.
    /// </remarks>
    public class MonitoringOtlpSinkOptions
    {

        /// <summary>
        /// Gets or sets the OTLP (OpenTelemetry Protocol) endpoint URL for exporting trace data.
        /// </summary>
        /// <remarks>
        /// This property specifies the destination endpoint where tracing data will be sent. 
        /// It must conform to the OTLP protocol standards and should be set to a valid URL.
        /// </remarks>
        public required string OtlpTracesEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the endpoint URL for exporting OTLP (OpenTelemetry Protocol) metrics.
        /// </summary>
        /// <remarks>
        /// This property specifies the destination endpoint where metrics data will be sent. 
        /// It should be a valid HTTP or gRPC endpoint.
        /// </remarks>
        public required string OtlpMetricsEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the name of the service associated with the OTLP monitoring sink.
        /// </summary>
        public required string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the version of the configuration or resource associated with the monitoring sink.
        /// </summary>
        public required string Version { get; set; }

        /// <summary>
        /// Gets or sets the environment in which the monitoring sink is operating.
        /// </summary>
        public required string Environment { get; set; }

        /// <summary>
        /// Gets or sets the collection of HTTP headers used when sending OTLP (OpenTelemetry Protocol) requests.
        /// </summary>
        /// <remarks>
        /// This property allows customization of the headers included in outgoing OTLP requests. 
        /// Each element in the array should represent a single header, typically formatted as "key=value".
        /// </remarks>
        public string[]? Headers { get; set; }

        /// <summary>
        /// Gets or sets the action to configure additional options for the <see cref="MeterProviderBuilder"/>.
        /// </summary>
        /// <remarks>
        /// This property allows customization of metrics collection, such as adding custom instrumentation or exporters.
        /// </remarks>
        public Action<MeterProviderBuilder>? ConfigureMeterProvider { get; set; }

        /// <summary>
        /// Gets or sets the action to configure additional settings for the <see cref="TracerProviderBuilder"/>.
        /// </summary>
        /// <remarks>
        /// This property allows customization of trace providers, such as adding exporters or instrumentation libraries.
        /// </remarks>
        public Action<TracerProviderBuilder>? ConfigureTracerProvider { get; set; }

        /// <summary>
        /// Gets the name of the OpenTelemetry meter associated with the monitoring service.
        /// </summary>
        internal string MeterName => ServiceName.ToLower().Replace("-", "_") + "_metrics";
    }
}
