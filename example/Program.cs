// Runs each job of the library once on a folder: settings.json for the JSON settings, local.db for
// the local store, then the telemetry mini dump.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuareFen.Configuration;
using QuareFen.Configuration.Example;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.LocalStorage;
using QuareFen.Telemetry;

// Exactly one argument, the folder, is required; anything else exits with code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder>");
    return 2;
}

// Creates the folder when it is missing and gives its absolute path either way.
var folder = Directory.CreateDirectory(args[0]).FullName;
var context = new OwnerThreadContext();
// Installed on the main thread before AppSettingsFile is created. Work posted to it runs only
// while the later PumpUntil calls pump.
SynchronizationContext.SetSynchronizationContext(context);
var logger = new ConsoleLogger();

// JSON settings file
var settingsPath = Path.Combine(folder, "settings.json");
// Checked before the first load so the program can report afterwards whether the arrays were
// rewritten. JObject.Parse throws if the file is not a JSON object.
bool hadPlainArrays = File.Exists(settingsPath) && JObject.Parse(File.ReadAllText(settingsPath)).Descendants().OfType<JArray>().Any();
using (var settings = new AppSettingsFile(logger, settingsPath))
{
    // The first read loads the file, rewriting plain arrays in the "$array" layout.
    var root = settings.ReadOnly;
    Console.WriteLine("ReadOnly: " + Describe(root));
    if (hadPlainArrays)
        Console.WriteLine("plain arrays rewritten in the \"$array\" layout: " + !JObject.Parse(File.ReadAllText(settingsPath)).Descendants().OfType<JArray>().Any());

    // Every event is printed as it arrives.
    root.PropertyChanged += (s, e) => Console.WriteLine($"  event: PropertyChanged {e.PropertyName}");
    // Reading root.Window here creates its child node. ChangeEvents only hands changes on to child
    // nodes made so far, so this read lets Window's handler receive events.
    root.Window.PropertyChanged += (s, e) => Console.WriteLine($"  event: Window.PropertyChanged {e.PropertyName}");
    root.RecentFolders.CollectionChanged += (s, action) => Console.WriteLine($"  event: RecentFolders.CollectionChanged {action}");
    root.Servers.CollectionChanged += (s, action) => Console.WriteLine($"  event: Servers.CollectionChanged {action}");

    // Open and OpenAsync
    Console.WriteLine("Open:");
    settings.Open(r =>
    {
        r.UserName = Environment.UserName;
        // Reads and then writes inside the action. On a first run the default 12 becomes 13.
        r.FontSize = r.FontSize + 1;
        r.Theme = r.Theme == Theme.Dark ? Theme.Light : Theme.Dark;
        r.AutoSave = !r.AutoSave;
        r.Window.Width = r.Window.Width + 10;
    });
    Console.WriteLine("OpenAsync:");
    // OpenAsync is blocked on with GetResult. The action toggles Zoom: null gives 1.5, and 1.5
    // gives null.
    settings.OpenAsync(r => r.Zoom = r.Zoom == null ? 1.5 : null).GetAwaiter().GetResult();
    Console.WriteLine("after Open and OpenAsync: " + Describe(root));
    try
    {
        // The setter goes through VerifyIsOpen, and the catch expects the
        // InvalidOperationException it gives outside Open.
        root.UserName = "outside";
    }
    catch (InvalidOperationException e)
    {
        Console.WriteLine("write outside Open: " + e.Message);
    }

    // A snapshot taken so the next step can compare the file after an action that throws.
    var fileBefore = File.ReadAllText(settingsPath);
    try
    {
        // The action writes and then throws. The catch prints UserName and whether the file text
        // still equals the snapshot.
        settings.Open(r =>
        {
            r.UserName = "never stored";
            throw new InvalidOperationException("the action failed");
        });
    }
    catch (InvalidOperationException e)
    {
        Console.WriteLine($"throwing action: {e.Message}; UserName is still {root.UserName}; file unchanged: {File.ReadAllText(settingsPath) == fileBefore}");
    }

    // Collections
    Console.WriteLine("collections:");
    // This overload also supplies a factory, used to create a server object that is then added to
    // Servers.
    settings.Open((factory, r) =>
    {
        r.RecentFolders.Clear();
        r.RecentFolders.Add(folder);
        r.RecentFolders.Add(Path.GetTempPath());
        r.RecentFolders.Remove(Path.GetTempPath());
        r.Servers.Clear();
        var server = factory.Create<IServerSettings>();
        r.Servers.Add(server);
        // Set after the Add, through the object now in the collection. With FontSize 13 this gives
        // "localhost:8013".
        server.Address = "localhost:" + (8000 + root.FontSize);
    });
    Console.WriteLine($"RecentFolders ({root.RecentFolders.Count}): {string.Join(", ", root.RecentFolders)}");
    Console.WriteLine($"Servers ({root.Servers.Count}): {string.Join(", ", root.Servers.Select(s => s.Address))}");
    // The first server's node exists once Servers has been enumerated, so this handler can receive
    // the Address change made by the next Open.
    root.Servers.First().PropertyChanged += (s, e) => Console.WriteLine($"  event: Servers[0].PropertyChanged {e.PropertyName}");
    settings.Open(r => r.Servers.First().Address += "/api");
    // Each action misuses a collection inside Open, and the catch prints the
    // InvalidOperationException message: adding an item already in Servers, and adding to
    // RecentFolders while enumerating it.
    foreach (var (job, action) in new (string, Action<IAppSettings>)[]
    {
        ("add an attached object", r => r.Servers.Add(r.Servers.First())),
        ("change while enumerating", r => { foreach (var f in r.RecentFolders) r.RecentFolders.Add(f); }),
    })
    {
        try
        {
            settings.Open(action);
        }
        catch (InvalidOperationException e)
        {
            Console.WriteLine($"{job}: {e.Message}");
        }
    }

    // Another program rewrites the file; the owner thread reloads it while it pumps.
    var json = JObject.Parse(File.ReadAllText(settingsPath));
    // UserName has no JSON name, so its key in the file is the property name.
    json["UserName"] = "changed by another program";
    json["Window"]["Width"] = 640;
    File.WriteAllText(settingsPath, json.ToString());
    Console.WriteLine("external change:");
    // Waits up to 10 s for the reloaded value. The 200 ms pump after it, whose done() is always
    // false, runs any further posts such as change events before printing.
    bool reloaded = context.PumpUntil(() => root.UserName == "changed by another program", TimeSpan.FromSeconds(10));
    context.PumpUntil(() => false, TimeSpan.FromMilliseconds(200));
    Console.WriteLine($"reloaded: {reloaded}; {Describe(root)}");

    // Threads
    var worker = Task.Run(() =>
    {
        // Stays 0 unless the action runs.
        int ranOn = 0;
        settings.Open(r =>
        {
            ranOn = Environment.CurrentManagedThreadId;
            r.FontSize = r.FontSize + 1;
        });
        // The two ids show which thread started Open and which thread ran its action.
        Console.WriteLine($"Open from worker thread {Environment.CurrentManagedThreadId} ran on thread {ranOn}");
        try
        {
            // The catch expects InvalidOperationException when ReadOnly is read off the owner
            // thread.
            _ = settings.ReadOnly;
        }
        catch (InvalidOperationException e)
        {
            Console.WriteLine("ReadOnly from worker thread: " + e.Message);
        }
    });
    // The owner thread pumps while waiting, so work posted to the context during the worker's Open
    // can run. GetResult then rethrows any exception from the worker.
    context.PumpUntil(() => worker.IsCompleted, TimeSpan.FromSeconds(10));
    worker.GetAwaiter().GetResult();
    // FontSize is one higher than after the reload.
    Console.WriteLine($"owner thread {Environment.CurrentManagedThreadId}; FontSize {root.FontSize}");
}

// Local storage
var databasePath = Path.Combine(folder, "local.db");
using (var repository = new SettingsRepository(databasePath, false, null))
{
    repository.Error += (s, e) => Console.WriteLine("  Error event: " + e.Exception.Message);
    repository.WriteThresholdReached += (s, keys) => Console.WriteLine("WriteThresholdReached: " + string.Join(", ", keys));

    // Typed settings
    var earlier = repository.Load<LocalSettings>(DataLoadingMode.Eager);
    Console.WriteLine($"loaded (Eager): user {earlier.User}, runs {earlier.Runs}, theme {earlier.Theme}");
    // Stores null for the whole type, then loads lazily to print what the store gives back after
    // clearing.
    repository.Store<LocalSettings>(null);
    var cleared = repository.Load<LocalSettings>();
    Console.WriteLine($"after Store(null) (Lazy): user {cleared.User}, runs {cleared.Runs}, theme {cleared.Theme}");
    // Example: with 4 stored earlier, Runs becomes 5, so the count grows by one per program run.
    repository.LoadAndStore<LocalSettings>(s => s.Runs = earlier.Runs + 1);
    repository.LoadAndStoreAtomic<LocalSettings>(s => s.User = Environment.UserName);
    var stored = repository.Load<LocalSettings>();
    // Toggled from the value loaded at the start, so each run flips the stored theme.
    stored.Theme = earlier.Theme == Theme.Dark ? Theme.Light : Theme.Dark;
    repository.Store(stored);
    var reloaded = repository.Load<LocalSettings>(DataLoadingMode.Eager);
    Console.WriteLine($"stored: user {reloaded.User}, runs {reloaded.Runs}, theme {reloaded.Theme}");
    // A key in the same category that LocalSettings.GetKeys does not list. It is used only through
    // the value methods.
    var lastRunKey = new Key("last-run", LocalSettings.Category);
    // Prints "none" when nothing is stored yet. Otherwise it prints the date in the "O" round-trip
    // format.
    Console.WriteLine("TryLoadValue last-run: " + (repository.TryLoadValue(lastRunKey, out DateTime lastRun) ? lastRun.ToString("O") : "none"));

    // Subscriptions
    int notifications = 0;
    // Notifications go to the owner context, so the counter changes only while PumpUntil runs
    // posts.
    var subscription = repository.SubscribeForValueChanges(LocalSettings.Category, names =>
    {
        notifications++;
        Console.WriteLine($"changed keys on thread {Environment.CurrentManagedThreadId}: {string.Join(", ", names)}");
    }, context);
    // A second subscription whose handler throws. It is disposed right after the StoreValue that
    // notifies it.
    using (repository.SubscribeForValueChanges(LocalSettings.Category, names => throw new InvalidOperationException("a handler failed")))
    {
        repository.StoreValue(lastRunKey, DateTime.UtcNow);
    }

    // Waits for the first subscription's notification from the StoreValue above.
    context.PumpUntil(() => notifications == 1, TimeSpan.FromSeconds(5));
    subscription.Dispose();
    // Stored after the first subscription was disposed. The 200 ms pump after it gives any late
    // notification a chance to raise the counter above 1.
    repository.StoreValue(lastRunKey, DateTime.UtcNow);
    context.PumpUntil(() => false, TimeSpan.FromMilliseconds(200));
    Console.WriteLine($"notifications after the token was disposed: {notifications - 1}");

    // Write statistics
    for (int i = 0; i < 100; i++)
        repository.StoreValue(new Key("counter", "Statistics"), i);
}

// Images
using (var images = new ImageRepository(databasePath))
{
    // On a first run nothing is stored under "alice", so null is printed as "none".
    var image = images.GetImage("alice");
    Console.WriteLine("earlier image: " + (image == null ? "none" : $"{image.Uri}, {image.Data.Length} bytes, {image.LastModifiedDate:O}"));
    // The saved data is three bytes long, so the read-back prints 3 bytes.
    images.SaveImage(new ImageData("alice", "https://example.org/alice.png", new byte[] { 1, 2, 3 }, DateTime.UtcNow));
    image = images.GetImage("alice");
    Console.WriteLine($"image: {image.Uri}, {image.Data.Length} bytes, {image.LastModifiedDate:O}");
}

// Recent files
using (var recentFiles = new RecentFilesRepository(databasePath))
{
    Console.WriteLine("earlier recent files: " + recentFiles.GetAllData("alice"));
    // Each save takes an action that sets the record's JsonData.
    recentFiles.SaveLocalRecentData("alice", r => r.JsonData = $"[\"{folder}\"]");
    recentFiles.SaveCloudRecentData("alice", r => r.JsonData = "[\"cloud/report.docx\"]");
    recentFiles.SaveCloudFavoriteData("alice", r => r.JsonData = "[\"cloud/plan.docx\"]");
    Console.WriteLine($"local {recentFiles.GetLocalRecentData("alice")}, cloud {recentFiles.GetCloudRecentData("alice")}, favorites {recentFiles.GetCloudFavoriteData("alice")}");
    Console.WriteLine("GetAllData: " + recentFiles.GetAllData("alice"));
}

// Telemetry
using (var process = Process.GetCurrentProcess())
{
    // Prints the result of sending with sample rate 1.
    Console.WriteLine("TrySend: " + TelemetryMiniDumpSender.TrySend(process, "example", SeverityLevel.Information, 1));
    try
    {
        // Sample rate 2 is expected to throw ArgumentException, whose message the catch prints.
        TelemetryMiniDumpSender.TrySend(process, "example", SeverityLevel.Information, 2);
    }
    catch (ArgumentException e)
    {
        Console.WriteLine("sampleRate 2: " + e.Message);
    }
}

return 0;

// Reads every property through the getters. A null UserName prints "(none)" and a null Zoom prints
// "null".
static string Describe(IAppSettings s) =>
    $"UserName {s.UserName ?? "(none)"}, FontSize {s.FontSize}, Theme {s.Theme}, Zoom {s.Zoom?.ToString() ?? "null"}, AutoSave {s.AutoSave}, " +
    $"Window.Width {s.Window.Width}, RecentFolders [{string.Join(", ", s.RecentFolders)}], Servers [{string.Join(", ", s.Servers.Select(x => x.Address))}]";
