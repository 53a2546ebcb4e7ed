/*
 * Checks the sink's logging end to end. Each test starts an in-process OTLP collector on a free
 * loopback port, points the sink's traces endpoint at it, then polls the collector's text for the
 * expected records. The collector prints exports as protobuf field numbers with values, so
 * assertions match LogRecord fields: 2 is the severity number, 3 the severity text, 5 the body and
 * 6 an attribute. One test also reads the span through an in-memory exporter, and one checks only
 * the constructor.
 */
namespace Jalvavik.Monitoring.OpenTelemetry.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Jalvavik.Monitoring.Abstract;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using global::OpenTelemetry.Trace;
    using Xunit;

    public class LoggingTests
    {
        /// <summary>
        /// The collector writes and WaitFor reads under a lock on this writer, so a read never sees
        /// a line midway through being written.
        /// </summary>
        private readonly StringWriter _received = new StringWriter();

        [Fact]
        public async Task Log_ReachesTheCollectorAtTheTracesEndpoint_AndSoDoTheHostsLogs()
        {
            // Only the traces endpoint is the collector, and the test expects the log records to
            // arrive there under the LogsService.
            var (sink, services) = Sink.Start(Sink.Options("Log-Api", await StartCollectorAsync()));
            sink.Log("checkout", MonitoringLogLevel.Warning, new Dictionary<string, object> { ["user"] = "ada" }, "Order {OrderId} placed", 42);
            services.GetRequiredService<ILogger<LoggingTests>>().LogInformation("From the host");
            // Disposing the services flushes the host's logging.
            services.Dispose();

            var lines = WaitFor("Order 42 placed", "From the host");
            var record = Assert.Single(lines, l => l.Contains("Order 42 placed"));
            Assert.StartsWith("opentelemetry.proto.collector.logs.v1.LogsService ", record);
            // 13 is the OTLP severity number for Warning, and the body is the template filled in
            // with 42.
            Assert.Contains("2: 13, 3: \"Warning\", 5: { 1: \"Order 42 placed\" }", record);
            // The caller's attribute comes first, then the context and service_version attributes
            // that the sink adds.
            Assert.Contains("6: { 1: \"user\", 2: { 1: \"ada\" } }, 6: { 1: \"context\", 2: { 1: \"checkout\" } }, 6: { 1: \"service_version\", 2: { 1: \"1.0.0\" } }", record);
            Assert.Contains("{ 1: \"service.name\", 2: { 1: \"Log-Api\" } }", record);
            Assert.Contains("{ 1: \"deployment.environment\", 2: { 1: \"test\" } }", record);
            Assert.Contains("{ 1: \"environment\", 2: { 1: \"test\" } }", record);
            // Logs written through the host's ILogger are exported by the same pipeline as the
            // sink's own logs.
            Assert.Contains(lines, l => l.StartsWith("opentelemetry.proto.collector.logs.v1.LogsService ") && l.Contains("5: { 1: \"From the host\" }"));
        }

        [Fact]
        public async Task LogException_LogsTheExceptionAndItsInner_AndAddsAnEventForEachToTheSpan()
        {
            var spans = new List<Activity>();
            var options = Sink.Options("Log-Exception-Api", await StartCollectorAsync());
            options.ConfigureTracerProvider = traces => traces.AddSource(nameof(LoggingTests)).AddInMemoryExporter(spans);
            var (sink, services) = Sink.Start(options);
            using (services)
            using (var source = new ActivitySource(nameof(LoggingTests)))
            using (source.StartActivity("pay"))
            {
                var exception = new InvalidOperationException("Payment failed", new TimeoutException("Gateway timed out"));
                sink.LogException("pay", exception, new Dictionary<string, object> { ["gateway"] = "card" });
            }

            var events = Assert.Single(spans).Events;
            // There is one exception event for each exception in the chain, outer first.
            Assert.Equal(["exception", "exception"], events.Select(e => e.Name));
            Assert.Equal(["Payment failed", "Gateway timed out"], events.Select(e => e.Tags.Single(t => t.Key == "exception.message").Value));
            // Each exception becomes its own Error record (severity 17) with a short
            // exception.type. The inner exception's body is prefixed with "InnerException for" and
            // the outer message.
            var text = string.Join("\n", WaitFor("Payment failed\" }", "InnerException for: Payment failed"));
            Assert.Contains("2: 17, 3: \"Error\", 6: { 1: \"exception.type\", 2: { 1: \"InvalidOperationException\" } }", text);
            Assert.Contains("5: { 1: \"Payment failed\" }", text);
            Assert.Contains("2: 17, 3: \"Error\", 6: { 1: \"exception.type\", 2: { 1: \"TimeoutException\" } }", text);
            Assert.Contains("5: { 1: \"InnerException for: Payment failed\" }", text);
            Assert.Contains("6: { 1: \"gateway\", 2: { 1: \"card\" } }", text);
        }

        [Fact]
        public async Task Log_KeepsEachLevel_NoneLogsNothing_AndAnUnknownLevelLogsAtDebug()
        {
            var (sink, services) = Sink.Start(Sink.Options("Log-Level-Api", await StartCollectorAsync()));
            using (services)
            {
                // Every defined level is logged, plus 42, which is not a member of the enum.
                foreach (var level in Enum.GetValues<MonitoringLogLevel>().Append((MonitoringLogLevel)42))
                {
                    sink.Log("levels", level, new Dictionary<string, object>(), "level " + (int)level);
                }
            }

            // Trace to Critical map to severities 1, 5, 9, 13, 17 and 21, and the undefined 42
            // falls back to Debug (5).
            var expected = new[] { "1, 3: \"Trace\", 5: { 1: \"level 0\"", "5, 3: \"Debug\", 5: { 1: \"level 1\"", "9, 3: \"Information\", 5: { 1: \"level 2\"", "13, 3: \"Warning\", 5: { 1: \"level 3\"", "17, 3: \"Error\", 5: { 1: \"level 4\"", "21, 3: \"Critical\", 5: { 1: \"level 5\"", "5, 3: \"Debug\", 5: { 1: \"level 42\"" };
            var text = string.Join("\n", WaitFor(expected));
            Assert.All(expected, e => Assert.Contains("2: " + e, text));
            // None is 6, so no record for it may appear.
            Assert.DoesNotContain("level 6", text);
        }

        [Fact]
        public void Constructor_ThrowsForAnEndpointThatIsNotAnAbsoluteUri()
        {
            // collector-4317 has no scheme, so it is not an absolute URI and the constructor
            // throws.
            Assert.Throws<UriFormatException>(() => new OtlpMonitoringSink(Sink.Options("Uri-Api", "collector-4317")));
        }

        private async Task<string> StartCollectorAsync()
        {
            // Port 0 lets each collector take a free port, and StartAsync returns the port taken.
            var collector = new OtlpCollector.OtlpCollector(0, _received);
            return "http://localhost:" + await collector.StartAsync();
        }

        // The sink's own logs leave in 5-second batches.
        private string[] WaitFor(params string[] expected)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                string text;
                lock (_received)
                {
                    text = _received.ToString();
                }
                // WaitFor returns at the deadline even if text is missing, so the assertions fail
                // on whatever did arrive instead of the loop hanging.
                if (expected.All(text.Contains) || DateTime.UtcNow > deadline)
                {
                    return text.Split('\n');
                }
                Thread.Sleep(200);
            }
        }
    }
}
