/*
 * Test fixture that creates a temporary folder, optionally seeds settings.json, makes its
 * OwnerThreadContext the current synchronization context and then builds the AppSettingsFile, by
 * default or through a caller's factory; Dispose tears both down.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuareFen.Configuration.Example;

namespace QuareFen.Configuration.Tests
{
    /// <summary>
    /// A settings.json in a new folder, owned by the calling thread through an OwnerThreadContext.
    /// </summary>
    internal sealed class TestSettings : IDisposable
    {
        public TestSettings(string json = null, Func<string, AppSettingsFile> create = null)
        {
            Folder = Directory.CreateTempSubdirectory("quarefen-tests").FullName;
            FilePath = Path.Combine(Folder, "settings.json");
            // With no json the file does not exist when the settings object is created.
            if (json != null)
                File.WriteAllText(FilePath, json);

            // Installed before the settings object is built, so anything it takes from the current
            // context during construction is this one.
            SynchronizationContext.SetSynchronizationContext(Context);
            Settings = create?.Invoke(FilePath) ?? new AppSettingsFile(new ConsoleLogger(), FilePath);
        }

        public string Folder { get; }
        public string FilePath { get; }
        public OwnerThreadContext Context { get; } = new OwnerThreadContext();
        public AppSettingsFile Settings { get; }

        public JObject ReadFile() => JObject.Parse(File.ReadAllText(FilePath));

        public void Dispose()
        {
            Settings.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
