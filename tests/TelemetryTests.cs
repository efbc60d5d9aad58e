/*
 * Tests the mini-dump sender against the running process and against one that has already exited,
 * reading what it reports from console output captured through CaptureOutput.
 */
using System;
using System.Diagnostics;
using System.IO;
using QuareFen.Telemetry;
using Xunit;

namespace QuareFen.Configuration.Tests
{
    public class TelemetryTests
    {
        private static string CaptureOutput(Action action)
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // Console.Out is restored in finally so a throwing action cannot leave later tests
            // writing into this buffer.
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(standardOutput);
            }

            return output.ToString();
        }

        [Fact]
        public void TrySend_captures_and_sends_a_mini_dump()
        {
            using var process = Process.GetCurrentProcess();
            bool sent = false;

            var output = CaptureOutput(() => sent = TelemetryMiniDumpSender.TrySend(process, "test", SeverityLevel.Error, 1));

            Assert.True(sent);
            // The byte count pattern starts with 1-9, so an empty dump file does not match.
            Assert.Matches(@"test \(with mini dump\).*telemetry_mini_dump_.*\.dmp \([1-9]\d* bytes\)", output);
            Assert.Throws<ArgumentException>(() => TelemetryMiniDumpSender.TrySend(process, "test", SeverityLevel.Error, 2));
        }

        [Fact]
        public void A_failed_capture_sends_the_failure_event()
        {
            // The true command exits at once, so no dump can be taken from it.
            using var exited = Process.Start("true");
            exited.WaitForExit();
            bool sent = true;

            var output = CaptureOutput(() => sent = TelemetryMiniDumpSender.TrySend(exited, "test", SeverityLevel.Error, 1));

            Assert.False(sent);
            Assert.Contains("\"mini dump failed to capture\"", output);
        }
    }
}
