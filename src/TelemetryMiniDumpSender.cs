/*
 * Sends a process minidump with a telemetry message for a random sample of calls. TrySend checks
 * the rate and draws a random number. Send captures the dump to a uniquely named temporary file,
 * attaches it within a telemetry scope and sends the message. The file is deleted afterwards
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QuareFen.Diagnostics;
using QuareFen.Telemetry;

namespace QuareFen.Configuration
{
    public class TelemetryMiniDumpSender
    {
        private static readonly Random Random = new Random();

        /// <summary>
        /// Returns whether a dump was sent. sampleRate 0.1 sends about one call in ten; 0 never
        /// sends.
        /// </summary>
        public static bool TrySend(Process process, string message, SeverityLevel severityLevel,
            double sampleRate = 0.1)
        {
            // NaN passes this check but then never sends, since every comparison with NaN is
            // false.
            if (sampleRate < 0 || sampleRate > 1.0)
            {
                throw new ArgumentException("sampleRate must be between 0 and 1");
            }

            bool result = false;

            // A sampleRate of 1.0 always sends, because NextDouble returns values below 1.
            if (Random.NextDouble() < sampleRate)
            {
                result = Send(process, message, severityLevel);
            }

            return result;
        }

        private static bool Send(Process process, string message, SeverityLevel severityLevel)
        {
            string filePath = Path.Combine(Path.GetTempPath(), $"telemetry_mini_dump_{Guid.NewGuid()}.dmp");
            try
            {
                if (MiniDump.CaptureMiniDump(process, filePath))
                {
                    MsTelemetry.Instance.WithScope(scope =>
                    {
                        scope.AddMiniDump(filePath);
                        MsTelemetry.Instance.SendMessage($"{message} (with mini dump)", severityLevel,
                            false);
                    });
                    // The finally block still runs after this return and deletes the dump file.
                    return true;
                }
            }
            catch (Exception e)
            {
                // A capture failure is reported as a separate event with the exception text, and
                // false is returned. A capture that returns false sends nothing.
                MsTelemetry.Instance.SendEvent("mini dump failed to capture", null,
                    new Dictionary<string, string>
                    {
                        {"message", message},
                        {"Reason", e.ToString()}
                    }, severityLevel, false);
            }
            finally
            {
                // Errors while deleting are swallowed, so cleanup never replaces the method's
                // result.
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch
                {
                }
            }

            return false;
        }
    }
}
