/*
 * Checks the counter and duration metrics through an in-memory exporter. Record runs the given
 * calls on a freshly started sink, disposes the services to flush them, and returns the points of
 * the single exported metric with the given name. Nothing listens at the metrics endpoint, so only
 * the in-memory copy is read.
 */
namespace Jalvavik.Monitoring.OpenTelemetry.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Jalvavik.Monitoring.Abstract;
    using global::OpenTelemetry;
    using global::OpenTelemetry.Metrics;
    using Xunit;

    public class MetricsTests
    {
        private readonly List<MetricSnapshot> _exported = new List<MetricSnapshot>();

        private IEnumerable<MetricPoint> Record(Action<IMonitoringServiceSink> record, string name)
        {
            var options = Sink.Options("Shop-Api");
            options.ConfigureMeterProvider = metrics => metrics.AddInMemoryExporter(_exported);
            var (sink, services) = Sink.Start(options);
            // Disposing the services flushes the meter provider once.
            using (services)
            {
                record(sink);
            }
            // Disposal flushed once, so each metric name appears once in the list.
            var metric = Assert.Single(_exported, m => m.Name == name);
            // Exported only because the meter is named after the service as ConfigureForServices adds it.
            Assert.Equal("shop_api_metrics", metric.MeterName);
            return metric.MetricPoints;
        }

        [Fact]
        public void RecordCounter_SumsCallsOnOneName_KeepsTags_AndTakesNullTags()
        {
            var points = Record(sink =>
            {
                sink.RecordCounter("orders", 1, "{order}", new Dictionary<string, object> { ["region"] = "eu" }, "Orders");
                sink.RecordCounter("orders", 2, "{order}", new Dictionary<string, object> { ["region"] = "eu" }, "Orders");
                sink.RecordCounter("orders", 5, "{order}", null, "Orders");
            }, "orders");

            // Points are keyed by their joined tags. The two region eu calls sum to 3 on one
            // point, and the untagged call sums to 5 on another.
            var sums = points.ToDictionary(p => string.Join(",", Tags(p)), p => p.GetSumLong());
            Assert.Equal(new Dictionary<string, long> { ["region=eu"] = 3, [""] = 5 }, sums);
        }

        [Fact]
        public void RecordDuration_RecordsNanoseconds()
        {
            var point = Assert.Single(Record(sink => sink.RecordDuration("checkout", TimeSpan.FromMilliseconds(1.5), "ns", null, "Checkout"), "checkout"));

            Assert.Equal(1, point.GetHistogramCount());
            // 1.5 ms is 1500000 ns, held as a single histogram sample.
            Assert.Equal(1500000, point.GetHistogramSum());
        }

        private static IEnumerable<string> Tags(MetricPoint point)
        {
            foreach (var tag in point.Tags)
            {
                yield return tag.Key + "=" + tag.Value;
            }
        }
    }
}
