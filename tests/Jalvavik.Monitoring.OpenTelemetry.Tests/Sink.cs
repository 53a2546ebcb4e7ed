namespace Jalvavik.Monitoring.OpenTelemetry.Tests
{
    using Jalvavik.Monitoring.Abstract;
    using Microsoft.Extensions.DependencyInjection;
    using global::OpenTelemetry.Metrics;
    using global::OpenTelemetry.Trace;

    /// <summary>
    /// Joins a sink to a service's DI container the way a service does.
    /// </summary>
    internal static class Sink
    {
        // Nothing listens on this port; exports sent there fail at once.
        public const string NoCollector = "http://localhost:1";

        public static MonitoringOtlpSinkOptions Options(string serviceName, string tracesEndpoint = NoCollector) => new MonitoringOtlpSinkOptions
        {
            OtlpTracesEndpoint = tracesEndpoint,
            OtlpMetricsEndpoint = NoCollector,
            ServiceName = serviceName,
            Version = "1.0.0",
            Environment = "test",
        };

        public static (IMonitoringServiceSink Sink, ServiceProvider Services) Start(MonitoringOtlpSinkOptions options)
        {
            IMonitoringServiceSink sink = new OtlpMonitoringSink(options);
            var services = new ServiceCollection();
            sink.ConfigureForServices(services);
            var provider = services.BuildServiceProvider();
            sink.ConfigureForBuiltServices(provider);
            // Resolving the providers starts them, as the host's hosted service does.
            provider.GetService<MeterProvider>();
            provider.GetService<TracerProvider>();
            return (sink, provider);
        }
    }
}
