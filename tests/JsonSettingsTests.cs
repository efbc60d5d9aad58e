/*
 * Tests the JSON settings end to end through AppSettingsFile from the example project. Each test
 * builds a TestSettings over a file with the given starting text, reads through Settings.ReadOnly,
 * writes through Open or OpenAsync, and checks both the proxies and the file read back with
 * ReadFile. Tests that wait on another thread or on a change made to the file outside the settings
 * pump the owner thread through Context.PumpUntil. CountingSettingsFile records each type passed
 * to CreateTypeInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuareFen.Configuration.Example;
using Xunit;
using TypeInfo = QuareFen.Configuration.Core.TypeInfo;

namespace QuareFen.Configuration.Tests
{
    public class JsonSettingsTests
    {
        [Fact]
        public void ReadOnly_reads_typed_values_defaults_json_names_and_nested_objects()
        {
            // The file has both auto_save and AutoSave, and AutoSave reads true, so the auto_save
            // key supplies it. Theme 1 gives Theme.Dark, and the missing FontSize gives its
            // default of 12.
            using var t = new TestSettings(@"{ ""UserName"": ""alice"", ""Theme"": 1, ""Zoom"": 2.5, ""auto_save"": true, ""AutoSave"": false, ""Window"": { ""Width"": 1024 } }");
            var root = t.Settings.ReadOnly;

            Assert.Equal("alice", root.UserName);
            Assert.Equal(12, root.FontSize);
            Assert.Equal(Theme.Dark, root.Theme);
            Assert.Equal(2.5, root.Zoom);
            Assert.True(root.AutoSave);
            Assert.Equal(1024, root.Window.Width);
        }

        [Fact]
        public void Values_that_do_not_convert_fall_back_to_the_default()
        {
            // "big" can't become an int, so FontSize falls back to 12; Theme 7 is outside the enum
            // and gives Theme.Light; a null Zoom gives null for the nullable; the string "640"
            // still converts to the int 640.
            using var t = new TestSettings(@"{ ""FontSize"": ""big"", ""Theme"": 7, ""Zoom"": null, ""Window"": { ""Width"": ""640"" } }");
            var root = t.Settings.ReadOnly;

            Assert.Equal(12, root.FontSize);
            Assert.Equal(Theme.Light, root.Theme);
            Assert.Null(root.Zoom);
            Assert.Equal(640, root.Window.Width);
        }

        [Fact]
        public void Open_and_OpenAsync_write_the_changes_to_the_file()
        {
            // UserName starts as an object, and writing "bob" replaces it. root is taken before
            // the writes and shows the new value afterwards, so a ReadOnly proxy follows later
            // changes.
            using var t = new TestSettings(@"{""UserName"":{""old"":1}}");
            var root = t.Settings.ReadOnly;

            t.Settings.Open(r =>
            {
                r.UserName = "bob";
                r.Window.Width = 640;
            });
            // OpenAsync is waited on synchronously; its change lands in the same file as the Open
            // before it.
            t.Settings.OpenAsync(r => r.Zoom = 1.25).GetAwaiter().GetResult();

            var file = t.ReadFile();
            Assert.Equal("bob", (string)file["UserName"]);
            Assert.Equal(640, (int)file["Window"]["Width"]);
            Assert.Equal(1.25, (double)file["Zoom"]);
            Assert.Equal("bob", root.UserName);
        }

        [Fact]
        public void Writes_outside_Open_and_throwing_actions_change_nothing()
        {
            using var t = new TestSettings(@"{""UserName"":""alice""}");
            var root = t.Settings.ReadOnly;
            var before = File.ReadAllText(t.FilePath);

            // A setter on the ReadOnly proxy throws when it is called outside Open.
            var outside = Assert.Throws<InvalidOperationException>(() => root.UserName = "bob");
            Assert.Equal("You can't write outside Open/OpenAsync lambda", outside.Message);
            // The action's own exception comes back out of Open, and afterwards both the proxy
            // value and the file text are unchanged, so the write made before the throw is
            // dropped.
            Assert.Throws<TimeoutException>(() => t.Settings.Open(r =>
            {
                r.UserName = "bob";
                throw new TimeoutException();
            }));

            Assert.Equal("alice", root.UserName);
            Assert.Equal(before, File.ReadAllText(t.FilePath));
        }

        [Fact]
        public void Collections_of_values_and_of_detached_objects()
        {
            using var t = new TestSettings();
            var root = t.Settings.ReadOnly;

            // server is added before its Address is set, and root still shows the address
            // afterwards, so the detached object stays linked to the collection after Add.
            t.Settings.Open((factory, r) =>
            {
                r.RecentFolders.Add("a");
                r.RecentFolders.Add("b");
                var server = factory.Create<IServerSettings>();
                r.Servers.Add(server);
                server.Address = "db.local";
            });
            Assert.Equal(new[] { "a", "b" }, root.RecentFolders);
            Assert.Equal("db.local", Assert.Single(root.Servers).Address);

            // Adding an item that already belongs to the collection is refused.
            var attached = Assert.Throws<InvalidOperationException>(() => t.Settings.Open(r => r.Servers.Add(r.Servers.First())));
            Assert.Equal("You can only add detached entities", attached.Message);
            // Adding to a collection while enumerating it throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => t.Settings.Open(r =>
            {
                foreach (var folder in r.RecentFolders)
                    r.RecentFolders.Add(folder);
            }));

            t.Settings.Open(r =>
            {
                Assert.True(r.RecentFolders.Remove("a"));
                r.Servers.Clear();
            });
            Assert.Equal(new[] { "b" }, root.RecentFolders);
            Assert.Equal(0, root.Servers.Count);
            // In the file a collection is an object whose first property is "$array"; the values
            // of the other properties are the items, here only "b".
            var folders = (JObject)t.ReadFile()["RecentFolders"];
            Assert.Equal(new[] { "$array", "b" }, folders.Properties().Select(p => p.Name == "$array" ? p.Name : (string)p.Value));
        }

        [Fact]
        public void Collection_remove_takes_the_first_match_and_an_enumerator_stops_after_a_change()
        {
            using var t = new TestSettings();
            var root = t.Settings.ReadOnly;
            t.Settings.Open(r =>
            {
                r.RecentFolders.Add("a");
                r.RecentFolders.Add("b");
                r.RecentFolders.Add("a");
            });

            // Only the first "a" of a, b, a is removed, leaving b, a.
            t.Settings.Open(r => r.RecentFolders.Remove("a"));
            Assert.Equal(new[] { "b", "a" }, root.RecentFolders);

            t.Settings.Open(r =>
            {
                using var enumerator = r.RecentFolders.GetEnumerator();
                Assert.True(enumerator.MoveNext());
                // A Remove that finds nothing returns false; after the Add that follows it, the
                // next MoveNext throws.
                Assert.False(r.RecentFolders.Remove("c"));
                r.RecentFolders.Add("c");
                Assert.Throws<InvalidOperationException>(() => enumerator.MoveNext());
            });
            Assert.Equal(new[] { "b", "a", "c" }, root.RecentFolders);
        }

        [Fact]
        public void An_Open_that_changed_values_raises_the_proxies_events_after_it()
        {
            using var t = new TestSettings();
            var root = t.Settings.ReadOnly;
            var events = new List<string>();
            root.PropertyChanged += (s, e) => events.Add(e.PropertyName);
            root.Window.PropertyChanged += (s, e) => events.Add("Window." + e.PropertyName);
            root.RecentFolders.CollectionChanged += (s, action) => events.Add("RecentFolders " + action);

            // No event is raised while the action runs; all of them come after Open returns, in
            // the order of the writes.
            t.Settings.Open((factory, r) =>
            {
                r.AutoSave = true;
                r.Zoom = 1.5;
                r.Window.Width = 5;
                r.RecentFolders.Add("a");
                r.Servers.Add(factory.Create<IServerSettings>());
                Assert.Empty(events);
            });
            var server = root.Servers.Single();
            server.PropertyChanged += (s, e) => events.Add("Server." + e.PropertyName);
            // server is a ReadOnly proxy, yet setting its Address inside Open is accepted.
            // Removing an item and setting Zoom to null raise events too.
            t.Settings.Open(r =>
            {
                r.RecentFolders.Remove("a");
                r.Zoom = null;
                server.Address = "db.local";
            });

            // Servers.Add gives no entry, because no handler is attached to Servers.
            Assert.Equal(new[] { "AutoSave", "Zoom", "Window.Width", "RecentFolders Add", "RecentFolders Remove", "Zoom", "Server.Address" }, events);
        }

        [Fact]
        public void A_file_rewritten_by_another_program_is_reloaded_with_its_events()
        {
            using var t = new TestSettings(@"{""UserName"":""alice""}");
            var root = t.Settings.ReadOnly;
            Assert.Equal(("alice", 12), (root.UserName, root.FontSize));
            var events = new List<string>();
            root.PropertyChanged += (s, e) => events.Add(e.PropertyName);

            // The file is written directly, not through Open. After the reload UserName is null,
            // and one event is raised for each property that changed: UserName, then FontSize.
            File.WriteAllText(t.FilePath, @"{""FontSize"":20}");

            // Waits up to 10 seconds on the owner thread for both events; the events are counted
            // only in the handler attached above.
            Assert.True(t.Context.PumpUntil(() => events.Count == 2, TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "UserName", "FontSize" }, events);
            Assert.Null(root.UserName);
            Assert.Equal(20, root.FontSize);
        }

        [Fact]
        public void Plain_arrays_are_read_and_rewritten_in_the_array_layout()
        {
            // Plain JSON arrays are read as collections. Reading alone, with no Open, rewrites
            // them in the file as "$array" objects, leaving no JArray anywhere.
            using var t = new TestSettings(@"{""RecentFolders"":[""a"",""b""],""Servers"":[{""Address"":""db.local""}]}");
            var root = t.Settings.ReadOnly;

            Assert.Equal(new[] { "a", "b" }, root.RecentFolders);
            Assert.Equal("db.local", root.Servers.Single().Address);
            var file = t.ReadFile();
            Assert.True((bool)file["RecentFolders"]["$array"]);
            Assert.True((bool)file["Servers"]["$array"]);
            Assert.Empty(file.Descendants().OfType<JArray>());
        }

        [Fact]
        public void Open_from_another_thread_runs_on_the_owner_thread()
        {
            using var t = new TestSettings();
            var root = t.Settings.ReadOnly;
            int ranOn = 0;

            // Open called on a worker runs its action on the test thread, which owns the settings,
            // while ReadOnly read from the worker throws InvalidOperationException.
            var worker = Task.Run(() =>
            {
                t.Settings.Open(r =>
                {
                    ranOn = Environment.CurrentManagedThreadId;
                    r.FontSize = 30;
                });
                return Record.Exception(() => t.Settings.ReadOnly);
            });

            // The test pumps instead of blocking on worker.Result, because the worker's Open needs
            // this thread to run its action.
            Assert.True(t.Context.PumpUntil(() => worker.IsCompleted, TimeSpan.FromSeconds(10)));
            Assert.IsType<InvalidOperationException>(worker.Result);
            Assert.Equal(Environment.CurrentManagedThreadId, ranOn);
            Assert.Equal(30, root.FontSize);
        }

        [Fact]
        public void A_bare_file_name_opens_in_the_working_folder()
        {
            var fileName = $"{Guid.NewGuid()}.json";
            // AppSettingsFile is built on this thread with an OwnerThreadContext as its
            // synchronization context. The file name has no folder, so the file lands in the
            // working folder, where the test reads it and then deletes it.
            SynchronizationContext.SetSynchronizationContext(new OwnerThreadContext());
            try
            {
                using (var settings = new AppSettingsFile(new ConsoleLogger(), fileName))
                    settings.Open(r => r.UserName = "bob");

                Assert.Equal("bob", (string)JObject.Parse(File.ReadAllText(fileName))["UserName"]);
            }
            finally
            {
                File.Delete(fileName);
            }
        }

        [Fact]
        public void CreateTypeInfo_runs_once_per_type()
        {
            CountingSettingsFile settings = null;
            // The create callback keeps the CountingSettingsFile, so the types it recorded can be
            // checked at the end.
            using var t = new TestSettings(create: path => settings = new CountingSettingsFile(path));

            // Each of the two rounds reads a value, a nested object and both collections, then
            // creates a detached object; a type met again in the second round must not reach
            // CreateTypeInfo again.
            for (int i = 0; i < 2; i++)
            {
                var root = t.Settings.ReadOnly;
                _ = (root.UserName, root.Window.Width, root.RecentFolders.Count, root.Servers.Count);
                t.Settings.Open((factory, r) => factory.Create<IServerSettings>());
            }

            // Distinct keeps the order of first appearance, so the two sequences match only when
            // no type was recorded twice.
            Assert.Equal(settings.Created.Distinct(), settings.Created);
        }

        private sealed class CountingSettingsFile : AppSettingsFile
        {
            public CountingSettingsFile(string fileName) : base(new ConsoleLogger(), fileName) { }

            public List<Type> Created { get; } = new List<Type>();

            /// <summary>
            /// Records each call before handing on to the base, so a repeated request shows up
            /// twice in Created.
            /// </summary>
            protected override TypeInfo CreateTypeInfo(Type type)
            {
                Created.Add(type);
                return base.CreateTypeInfo(type);
            }
        }
    }
}
