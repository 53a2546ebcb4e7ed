// Starts the stand-in OTLP collector (see OtlpCollector.cs) on the port given, else 4317.
using System;
var collector = new OtlpCollector.OtlpCollector(args.Length > 0 ? int.Parse(args[0]) : 4317, Console.Out);
Console.WriteLine("Stand-in OTLP collector listening on port " + await collector.StartAsync());
await collector.WaitForShutdownAsync();
