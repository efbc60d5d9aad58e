// Stand-in for QuareFen.Telemetry, the maker's telemetry client, which no registry serves. It
// calls no server: each message or event is written as one line to standard output, with the
// attachments of the scope it is sent in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuareFen.Telemetry
{
    public enum SeverityLevel
    {
        Verbose,
        Information,
        Warning,
        Error,
        Critical
    }

    public sealed class TelemetryScope
    {
        internal List<string> MiniDumps { get; } = new List<string>();

        public void AddMiniDump(string path)
        {
            MiniDumps.Add(path);
        }
    }

    public sealed class MsTelemetry
    {
        [ThreadStatic]
        private static TelemetryScope currentScope;

        public static MsTelemetry Instance { get; } = new MsTelemetry();

        /// <summary>
        /// What is sent inside the action carries the scope's attachments.
        /// </summary>
        public void WithScope(Action<TelemetryScope> action)
        {
            var outerScope = currentScope;
            currentScope = new TelemetryScope();
            try
            {
                action(currentScope);
            }
            finally
            {
                currentScope = outerScope;
            }
        }

        public void SendMessage(string message, SeverityLevel severityLevel, bool flush)
        {
            Write($"message \"{message}\"", severityLevel, null, null, flush);
        }

        public void SendEvent(string eventName, IDictionary<string, double> metrics, IDictionary<string, string> properties,
            SeverityLevel severityLevel, bool flush)
        {
            Write($"event \"{eventName}\"", severityLevel, metrics, properties, flush);
        }

        private static void Write(string what, SeverityLevel severityLevel, IDictionary<string, double> metrics,
            IDictionary<string, string> properties, bool flush)
        {
            var parts = new List<string> { $"telemetry: {what}", severityLevel.ToString() };
            parts.AddRange(properties?.Select(p => $"{p.Key}={p.Value}") ?? Enumerable.Empty<string>());
            parts.AddRange(metrics?.Select(m => $"{m.Key}={m.Value}") ?? Enumerable.Empty<string>());
            // Each attachment's size is read now, as it would be uploaded.
            parts.AddRange(currentScope?.MiniDumps.Select(path => $"mini dump {Path.GetFileName(path)} ({new FileInfo(path).Length} bytes)")
                ?? Enumerable.Empty<string>());
            Console.WriteLine(string.Join("; ", parts));
            if (flush)
                Console.Out.Flush();
        }
    }
}
