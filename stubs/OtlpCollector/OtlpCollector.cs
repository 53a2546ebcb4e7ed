// A stand-in for an OpenTelemetry collector, not the real one: it takes OTLP/gRPC exports of
// logs, traces and metrics on loopback and prints each message, decoded from the protobuf wire
// format, as field numbers with their values.
namespace OtlpCollector
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Receives OTLP/gRPC exports on a loopback port and writes a line for each to a TextWriter.
    /// </summary>
    public class OtlpCollector
    {
        private static readonly UTF8Encoding _strictUtf8 = new UTF8Encoding(false, true);
        private readonly WebApplication _app;
        private readonly TextWriter _output;

        /// <summary>
        /// Initializes a new instance of the <see cref="OtlpCollector"/> class.
        /// </summary>
        /// <param name="port">The loopback port to listen on; 0 takes a free one.</param>
        /// <param name="output">Where each export is written, under a lock on this writer.</param>
        public OtlpCollector(int port, TextWriter output)
        {
            _output = output;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // gRPC without TLS needs HTTP/2 with prior knowledge.
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
            _app = builder.Build();
            _app.MapPost("/{service}/Export", ExportAsync);
        }

        /// <summary>
        /// Starts listening.
        /// </summary>
        /// <returns>The port listened on.</returns>
        public async Task<int> StartAsync()
        {
            await _app.StartAsync();
            return new Uri(_app.Urls.First()).Port;
        }

        /// <summary>
        /// Waits until the process is asked to stop, then stops.
        /// </summary>
        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        private async Task ExportAsync(string service, HttpContext context)
        {
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            // One gRPC frame: a flag byte and a 4-byte big-endian length before the message.
            var frame = body.ToArray();
            var length = frame.Length < 5 ? 0 : (int)BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(1));
            var message = length > frame.Length - 5 ? null : DecodeMessage(frame, 5, 5 + length);
            lock (_output)
            {
                _output.WriteLine(service + " " + (message ?? Convert.ToHexString(frame)));
                _output.Flush();
            }

            context.Response.ContentType = "application/grpc";
            context.Response.AppendTrailer("grpc-status", "0");
            // An empty response message: not compressed, length 0.
            await context.Response.Body.WriteAsync(new byte[5]);
        }

        private static string? DecodeMessage(byte[] data, int position, int end)
        {
            var fields = new List<string>();
            while (position < end)
            {
                if (!TryReadVarint(data, ref position, end, out var tag) || tag >> 3 == 0)
                {
                    return null;
                }

                string value;
                switch (tag & 7)
                {
                    case 0:
                        if (!TryReadVarint(data, ref position, end, out var varint))
                        {
                            return null;
                        }
                        value = varint.ToString(CultureInfo.InvariantCulture);
                        break;
                    case 1:
                        if (end - position < 8)
                        {
                            return null;
                        }
                        var bits = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(position));
                        var number = BitConverter.Int64BitsToDouble(bits);
                        position += 8;
                        // Doubles (sums, values) read as ordinary numbers; timestamps and counts
                        // would read as tiny or huge doubles, so they print as integers.
                        value = Math.Abs(number) is > 1e-9 and < 1e18
                            ? number.ToString(CultureInfo.InvariantCulture)
                            : bits.ToString(CultureInfo.InvariantCulture);
                        break;
                    case 2:
                        if (!TryReadVarint(data, ref position, end, out var size) || size > (ulong)(end - position))
                        {
                            return null;
                        }
                        value = DecodeBytes(data, position, (int)size);
                        position += (int)size;
                        break;
                    case 5:
                        if (end - position < 4)
                        {
                            return null;
                        }
                        value = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position)).ToString(CultureInfo.InvariantCulture);
                        position += 4;
                        break;
                    default:
                        return null;
                }
                fields.Add((tag >> 3) + ": " + value);
            }
            return "{ " + string.Join(", ", fields) + " }";
        }

        private static string DecodeBytes(byte[] data, int start, int size)
        {
            try
            {
                var text = _strictUtf8.GetString(data, start, size);
                if (!text.Any(char.IsControl))
                {
                    return "\"" + text + "\"";
                }
            }
            catch (ArgumentException)
            {
                // Not UTF-8: a nested message or raw bytes.
            }
            return DecodeMessage(data, start, start + size) ?? Convert.ToHexString(data, start, size);
        }

        private static bool TryReadVarint(byte[] data, ref int position, int end, out ulong value)
        {
            value = 0;
            for (var shift = 0; shift < 64 && position < end; shift += 7)
            {
                var b = data[position++];
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
