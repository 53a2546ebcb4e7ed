// A service using the sink: every job once, sent to the collector at localhost:4317.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Monitoring.OpenTelemetry;
using Microsoft.Extensions.Hosting;

var source = new ActivitySource("Example");
// Both endpoints point at one collector, and ConfigureTracerProvider adds the Example source:
// StartActivity returns null for a source that no tracer provider listens to, so the calls below
// would then find no current activity.
IMonitoringServiceSink sink = new OtlpMonitoringSink(new MonitoringOtlpSinkOptions
{
    OtlpTracesEndpoint = "http://localhost:4317",
    OtlpMetricsEndpoint = "http://localhost:4317",
    ServiceName = "example-service",
    Version = "1.0.0",
    Environment = "development",
    Headers = ["x-api-key=example"],
    ConfigureTracerProvider = traces => traces.AddSource(source.Name),
});

var builder = Host.CreateApplicationBuilder(args);
// ConfigureForServices must run on the collection before Build, and ConfigureForBuiltServices on
// the built provider before the host starts.
sink.ConfigureForServices(builder.Services);
using var host = builder.Build();
sink.ConfigureForBuiltServices(host.Services);
await host.StartAsync();

// The trace tags and events below attach to this activity, which is current only inside the block.
using (source.StartActivity("checkout"))
{
    sink.AddTraceTags(new Dictionary<string, object> { ["order.id"] = 42 });
    sink.AddTraceEvent("checkout", "cart loaded", new Dictionary<string, object> { ["items"] = 3 });
    sink.Log("checkout", MonitoringLogLevel.Information, new Dictionary<string, object> { ["user"] = "ada" }, "Order {OrderId} placed", 42);
    sink.Log("checkout", MonitoringLogLevel.Warning, new Dictionary<string, object> { ["retry"] = 1 }, "Payment for {OrderId} retried", 42);
    sink.LogException("checkout", new InvalidOperationException("Payment failed", new TimeoutException("Gateway timed out")), new Dictionary<string, object> { ["gateway"] = "card" });
    sink.RecordCounter("orders_placed", 1, "{order}", new Dictionary<string, object> { ["region"] = "eu" }, "Orders placed");
    // This call has the same name and tags as the one above, so the exported sum for region eu is
    // 3.
    sink.RecordCounter("orders_placed", 2, "{order}", new Dictionary<string, object> { ["region"] = "eu" }, "Orders placed");
    // With unit ns, the 1.5 ms duration is recorded as 1500000.
    sink.RecordDuration("checkout_duration", TimeSpan.FromMilliseconds(1.5), "ns", null, "Checkout duration");
}

// The sink's own logs leave in 5-second batches; disposing the host at the end flushes
// traces and metrics.
await Task.Delay(TimeSpan.FromSeconds(6));
await host.StopAsync();
