/*
 * Exercises the local settings store against a real database file in a throwaway folder: defaults
 * and partial writes, lazy caching, change notifications delivered on a pumped context, the
 * write-rate report, and the image and recent-file repositories that share the file. xUnit builds
 * a new instance per test, so each test gets its own folder and repository, and Dispose closes the
 * repository before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuareFen.Configuration.Example;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.LocalStorage;
using Xunit;

namespace QuareFen.Configuration.Tests
{
    public sealed class LocalStorageTests : IDisposable
    {
        private static readonly Key userKey = new Key("user", LocalSettings.Category);
        private readonly string folder = Directory.CreateTempSubdirectory("quarefen-tests").FullName;
        private readonly SettingsRepository repository;

        public LocalStorageTests()
        {
            repository = new SettingsRepository(DatabasePath, false, null);
        }

        /// <summary>
        /// The image and recent-file tests open their own repositories on this same file.
        /// </summary>
        private string DatabasePath => Path.Combine(folder, "local.db");

        public void Dispose()
        {
            // Closed first so the database file is released before its folder is deleted.
            repository.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Settings_load_with_defaults_and_store_only_the_keys_that_were_set()
        {
            var loaded = repository.Load<LocalSettings>();
            Assert.Equal(("guest", 0, Theme.Light), (loaded.User, loaded.Runs, loaded.Theme));

            repository.LoadAndStore<LocalSettings>(s => s.Runs = 3);
            // Only Runs was set, so the user key was never written.
            Assert.False(repository.TryLoadValue(userKey, out string _));
            // Reads and writes in one step: "guest" plus Runs 3 gives "guest3".
            repository.LoadAndStoreAtomic<LocalSettings>(s => s.User = s.User + s.Runs);
            var settings = repository.Load<LocalSettings>(DataLoadingMode.Eager);
            settings.Theme = Theme.Dark;
            repository.Store(settings);
            repository.StoreValue(new Key("zoom", "Other"), 1.5);

            var eager = repository.Load<LocalSettings>(DataLoadingMode.Eager);
            Assert.Equal(("guest3", 3, Theme.Dark), (eager.User, eager.Runs, eager.Theme));
            Assert.True(repository.TryLoadValue(new Key("zoom", "Other"), out double zoom));
            Assert.Equal(1.5, zoom);

            // Storing null clears the LocalSettings keys, so user is gone and Runs falls back to
            // 0, while the zoom key in the Other category survives.
            repository.Store<LocalSettings>(null);
            Assert.False(repository.TryLoadValue(userKey, out string _));
            Assert.Equal(0, repository.Load<LocalSettings>(DataLoadingMode.Eager).Runs);
            Assert.True(repository.TryLoadValue(new Key("zoom", "Other"), out zoom));
        }

        [Fact]
        public void Lazy_settings_remember_what_they_read_and_what_they_missed()
        {
            var missed = repository.Load<LocalSettings>();
            Assert.Equal("guest", missed.User);
            repository.StoreValue(userKey, "alice");
            var found = repository.Load<LocalSettings>();
            Assert.Equal("alice", found.User);

            repository.StoreValue(userKey, "bob");

            // Each lazy instance keeps what it first saw, the missed default or the earlier value,
            // even after a newer write.
            Assert.Equal("guest", missed.User);
            Assert.Equal("alice", found.User);
        }

        [Fact]
        public void Subscribers_get_the_changed_key_names_on_their_context_until_disposed()
        {
            // Callbacks posted here run only when the test pumps the context, so delivery can be
            // checked before and after pumping.
            var context = new OwnerThreadContext();
            var received = new List<string>();
            Exception error = null;
            // Exceptions thrown by subscribers surface through this event rather than from the
            // store call.
            repository.Error += (s, e) => error = e.Exception;
            var subscription = repository.SubscribeForValueChanges(LocalSettings.Category, names => received.AddRange(names), context);

            // A second subscriber with no context that always throws; it is disposed right after
            // the one write.
            using (repository.SubscribeForValueChanges(LocalSettings.Category, names => throw new TimeoutException()))
                repository.LoadAndStore<LocalSettings>(s => (s.User, s.Runs) = ("alice", 1));
            // Same key name in another category, so it is not reported to LocalSettings
            // subscribers; the final count of 2 depends on this.
            repository.StoreValue(new Key("user", "Other"), "bob");

            Assert.Empty(received);
            Assert.True(context.PumpUntil(() => received.Count > 0, TimeSpan.FromSeconds(5)));
            // Both names set in one call arrive, in the order user then runs.
            Assert.Equal(new[] { "user", "runs" }, received);
            Assert.IsType<TimeoutException>(error);

            subscription.Dispose();
            repository.StoreValue(userKey, "bob");
            // Pumping with a condition that never holds drains the context for 100 ms; the count
            // stays 2 because the disposed subscription gets nothing.
            context.PumpUntil(() => false, TimeSpan.FromMilliseconds(100));
            Assert.Equal(2, received.Count);
        }

        [Fact]
        public void A_key_written_100_times_within_a_minute_is_reported()
        {
            var reported = new List<Key>();
            repository.WriteThresholdReached += (s, keys) => reported.AddRange(keys);
            var key = new Key("counter", "Statistics");

            for (int i = 0; i < 99; i++)
                repository.StoreValue(key, i);
            Assert.Empty(reported);
            // Ninety-nine writes stay quiet; the hundredth write of the same key fires the event
            // once with that key.
            repository.StoreValue(key, 99);

            Assert.Equal(key, Assert.Single(reported));
        }

        [Fact]
        public void An_image_is_saved_and_read_back_per_account()
        {
            using var images = new ImageRepository(DatabasePath);
            var modified = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
            // A settings value stored under the second account's name does not count as an image
            // for it, as the null at the end shows.
            repository.StoreValue(new Key("Data", "bob"), new byte[] { 1 });

            images.SaveImage(new ImageData("alice", "https://example.org/a.png", new byte[] { 1, 2, 3 }, modified));

            var image = images.GetImage("alice");
            Assert.Equal(("https://example.org/a.png", modified), (image.Uri, image.LastModifiedDate));
            Assert.Equal(new byte[] { 1, 2, 3 }, image.Data);
            Assert.Null(images.GetImage("bob"));
        }

        [Fact]
        public void Recent_files_are_saved_and_read_per_kind_and_account()
        {
            using var recentFiles = new RecentFilesRepository(DatabasePath);
            recentFiles.SaveLocalRecentData("alice", r => r.JsonData = "[1]");
            recentFiles.SaveCloudRecentData("alice", r => r.JsonData = "[2]");
            recentFiles.SaveCloudFavoriteData("alice", r => r.JsonData = "[3]");
            // The save callback receives the stored record, so "[1]" becomes "[1,4]".
            recentFiles.SaveLocalRecentData("alice", r => r.JsonData = r.JsonData.Replace("]", ",4]"));

            Assert.Equal(("[1,4]", "[2]", "[3]"), (recentFiles.GetLocalRecentData("alice"), recentFiles.GetCloudRecentData("alice"), recentFiles.GetCloudFavoriteData("alice")));
            Assert.Equal(new RecentData("[1,4]", "[2]", "[3]"), recentFiles.GetAllData("alice"));
            // An account with nothing saved gets a RecentData with all three parts null.
            Assert.Equal(new RecentData(null, null, null), recentFiles.GetAllData("bob"));
        }
    }
}
