/*
 * Checks that AddTraceTags and AddTraceEvent write to the current activity, read back through an
 * in-memory exporter. It also checks that AddTraceEvent still works with no activity at all.
 */
namespace Jalvavik.Monitoring.OpenTelemetry.Tests
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using global::OpenTelemetry.Trace;
    using Xunit;

    public class TracingTests
    {
        [Fact]
        public void AddTraceTagsAndAddTraceEvent_LandOnTheCurrentSpan()
        {
            var exported = new List<Activity>();
            var options = Sink.Options("Trace-Api");
            options.ConfigureTracerProvider = traces => traces.AddSource(nameof(TracingTests)).AddInMemoryExporter(exported);
            var (sink, services) = Sink.Start(options);
            using (services)
            using (var source = new ActivitySource(nameof(TracingTests)))
            using (source.StartActivity("checkout"))
            {
                sink.AddTraceTags(new Dictionary<string, object> { ["order.id"] = 42 });
                sink.AddTraceEvent("checkout", "cart loaded", new Dictionary<string, object> { ["items"] = 3 });
            }

            var span = Assert.Single(exported);
            Assert.Equal(42, span.GetTagItem("order.id"));
            var trace = Assert.Single(span.Events);
            Assert.Equal("cart loaded", trace.Name);
            // The event keeps the caller's items tag and gains the context and service_version
            // tags from the sink.
            var expected = new Dictionary<string, object?> { ["items"] = 3, ["context"] = "checkout", ["service_version"] = "1.0.0" };
            Assert.Equal(expected, trace.Tags.ToDictionary());
        }

        [Fact]
        public void AddTraceEvent_WithoutActivity_StillAddsContextAndVersionToTheTags()
        {
            // The default options add no source to the tracer provider, and this test starts no
            // activity.
            var (sink, services) = Sink.Start(Sink.Options("Trace-None-Api"));
            using (services)
            {
                var tags = new Dictionary<string, object> { ["items"] = 3 };

                // With no current activity, the call must not throw, and the sink still adds its
                // two tags to the caller's own dictionary.
                sink.AddTraceEvent("checkout", "cart loaded", tags);

                // This confirms that the call above ran with no current activity.
                Assert.Null(Activity.Current);
                Assert.Equal(new Dictionary<string, object> { ["items"] = 3, ["context"] = "checkout", ["service_version"] = "1.0.0" }, tags);
            }
        }
    }
}
