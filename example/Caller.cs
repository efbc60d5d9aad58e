// The caller's part, in its smallest form: what generated code and a desktop program hand to the
// library. The tests compile this file too.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuareFen.Configuration.Core.Box;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.LocalStorage;
using TypeInfo = QuareFen.Configuration.Core.TypeInfo;
using PropertyInfo = QuareFen.Configuration.Core.Box.PropertyInfo;

namespace QuareFen.Configuration.Example
{
    public enum Theme { Light, Dark }

    /// <summary>
    /// The root settings interface. AppSettingsFile gives it AppSettingsProxy as its proxy, and its
    /// properties become child nodes of the root node.
    /// </summary>
    public interface IAppSettings : INotifyPropertyChanged
    {
        string UserName { get; set; }
        int FontSize { get; set; }
        Theme Theme { get; set; }
        double? Zoom { get; set; }
        /// <summary>
        /// The JSON name is given a second time as the jsonName argument in
        /// AppSettingsProxy.GetPropertyInfo. That list is what InterfaceInterceptor copies into the
        /// node's JsonName, and ChangeEvents matches change paths by JsonName before Name.
        /// </summary>
        [PropertyName("auto_save")]
        bool AutoSave { get; set; }
        /// <summary>
        /// Get-only, because the nested object is reached through its node and changed through its
        /// own properties inside Open.
        /// </summary>
        IWindowSettings Window { get; }
        /// <summary>
        /// Get-only, so the list is changed only through Add, Remove and Clear, each of which the
        /// interceptor checks with VerifyIsOpen.
        /// </summary>
        IItemCollection<string> RecentFolders { get; }
        IItemCollection<IServerSettings> Servers { get; }
    }

    public interface IWindowSettings : INotifyPropertyChanged
    {
        int Width { get; set; }
    }

    public interface IServerSettings : INotifyPropertyChanged
    {
        string Address { get; set; }
    }

    /// <summary>
    /// Each member forwards to InterfaceProxyBase with its nameof name and declaring interface. The
    /// name must equal a Name in GetPropertyInfo, because InterfaceInterceptor.GetChildNode finds
    /// the property with First, and First throws when nothing matches.
    /// </summary>
    public sealed class AppSettingsProxy : InterfaceProxyBase, IAppSettings
    {
        public AppSettingsProxy(InterfaceInterceptor interceptor) : base(interceptor) { }

        public string UserName { get => (string)InvokePropertyGetter(nameof(UserName), typeof(IAppSettings)); set => InvokePropertySetter(nameof(UserName), value, typeof(IAppSettings)); }
        public int FontSize { get => (int)InvokePropertyGetter(nameof(FontSize), typeof(IAppSettings)); set => InvokePropertySetter(nameof(FontSize), value, typeof(IAppSettings)); }
        public Theme Theme { get => (Theme)InvokePropertyGetter(nameof(Theme), typeof(IAppSettings)); set => InvokePropertySetter(nameof(Theme), value, typeof(IAppSettings)); }
        /// <summary>
        /// The nullable cast lets the getter return null, which Program uses to toggle Zoom between
        /// null and 1.5.
        /// </summary>
        public double? Zoom { get => (double?)InvokePropertyGetter(nameof(Zoom), typeof(IAppSettings)); set => InvokePropertySetter(nameof(Zoom), value, typeof(IAppSettings)); }
        public bool AutoSave { get => (bool)InvokePropertyGetter(nameof(AutoSave), typeof(IAppSettings)); set => InvokePropertySetter(nameof(AutoSave), value, typeof(IAppSettings)); }
        public IWindowSettings Window => (IWindowSettings)InvokePropertyGetter(nameof(Window), typeof(IAppSettings));
        public IItemCollection<string> RecentFolders => (IItemCollection<string>)InvokePropertyGetter(nameof(RecentFolders), typeof(IAppSettings));
        public IItemCollection<IServerSettings> Servers => (IItemCollection<IServerSettings>)InvokePropertyGetter(nameof(Servers), typeof(IAppSettings));

        /// <summary>
        /// Handlers are passed with INotifyPropertyChanged as the declaring type. The interceptor
        /// keeps them in ChangeEvents under the event name "PropertyChanged".
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add => InvokeEventAdd(nameof(PropertyChanged), value, typeof(INotifyPropertyChanged));
            remove => InvokeEventRemove(nameof(PropertyChanged), value, typeof(INotifyPropertyChanged));
        }

        /// <summary>
        /// AppSettingsFile.GetPropertyInfo returns this list for IAppSettings. FontSize's
        /// defaultValue 12 becomes the node's DefaultValueOverride, and AutoSave's "auto_save"
        /// becomes its JsonName.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetPropertyInfo() => new[]
        {
            new PropertyInfo(nameof(UserName), typeof(string)),
            new PropertyInfo(nameof(FontSize), typeof(int), defaultValue: 12),
            new PropertyInfo(nameof(Theme), typeof(Theme)),
            new PropertyInfo(nameof(Zoom), typeof(double?)),
            new PropertyInfo(nameof(AutoSave), typeof(bool), "auto_save"),
            new PropertyInfo(nameof(Window), typeof(IWindowSettings)),
            new PropertyInfo(nameof(RecentFolders), typeof(IItemCollection<string>)),
            new PropertyInfo(nameof(Servers), typeof(IItemCollection<IServerSettings>)),
        };
    }

    /// <summary>
    /// Follows the same pattern for the nested Window object. Width's listed default is 800.
    /// </summary>
    public sealed class WindowSettingsProxy : InterfaceProxyBase, IWindowSettings
    {
        public WindowSettingsProxy(InterfaceInterceptor interceptor) : base(interceptor) { }

        public int Width { get => (int)InvokePropertyGetter(nameof(Width), typeof(IWindowSettings)); set => InvokePropertySetter(nameof(Width), value, typeof(IWindowSettings)); }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add => InvokeEventAdd(nameof(PropertyChanged), value, typeof(INotifyPropertyChanged));
            remove => InvokeEventRemove(nameof(PropertyChanged), value, typeof(INotifyPropertyChanged));
        }

        public static IEnumerable<PropertyInfo> GetPropertyInfo() => new[] { new PropertyInfo(nameof(Width), typeof(int), defaultValue: 800) };
    }

    /// <summary>
    /// The proxy for the items of Servers. Address lists no default, so its PropertyInfo carries
    /// null.
    /// </summary>
    public sealed class ServerSettingsProxy : InterfaceProxyBase, IServerSettings
    {
        public ServerSettingsProxy(InterfaceInterceptor interceptor) : base(interceptor) { }

        public string Address { get => (string)InvokePropertyGetter(nameof(Address), typeof(IServerSettings)); set => InvokePropertySetter(nameof(Address), value, typeof(IServerSettings)); }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add => InvokeEventAdd(nameof(PropertyChanged), value, typeof(INotifyPropertyChanged));
            remove => InvokeEventRemove(nameof(PropertyChanged), value, typeof(INotifyPropertyChanged));
        }

        public static IEnumerable<PropertyInfo> GetPropertyInfo() => new[] { new PropertyInfo(nameof(Address), typeof(string)) };
    }

    /// <summary>
    /// The settings file of the program, as generated code would write it.
    /// </summary>
    public class AppSettingsFile : JsonSettings<IAppSettings>
    {
        public AppSettingsFile(ILogger logger, string fileName) : base(logger, fileName) { }

        /// <summary>
        /// Maps each interface the tree can reach to a new proxy that wraps the given interceptor.
        /// Both collection types get IItemCollectionImpl, and any other type throws
        /// NotSupportedException with the type's name.
        /// </summary>
        protected override object CreateInterfaceProxy(Type type, InterfaceInterceptor interfaceInterceptor)
        {
            if (type == typeof(IAppSettings)) return new AppSettingsProxy(interfaceInterceptor);
            if (type == typeof(IWindowSettings)) return new WindowSettingsProxy(interfaceInterceptor);
            if (type == typeof(IServerSettings)) return new ServerSettingsProxy(interfaceInterceptor);
            if (type == typeof(IItemCollection<string>)) return new IItemCollectionImpl<string>(interfaceInterceptor);
            if (type == typeof(IItemCollection<IServerSettings>)) return new IItemCollectionImpl<IServerSettings>(interfaceInterceptor);
            throw new NotSupportedException(type.Name);
        }

        /// <summary>
        /// Example: IItemCollection&lt;IServerSettings&gt; gives (interface, collection, element
        /// IServerSettings). Example: string gives (not interface, not collection, null), since the
        /// element type is looked up only for IItemCollection&lt;&gt;.
        /// </summary>
        protected override TypeInfo CreateTypeInfo(Type type)
        {
            bool isCollection = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IItemCollection<>);
            return new TypeInfo(type, type.IsInterface, isCollection, isCollection ? type.GetGenericArguments()[0] : null);
        }

        /// <summary>
        /// Any type other than the three settings interfaces falls back to
        /// IItemCollectionImpl&lt;string&gt;'s list. This includes
        /// IItemCollection&lt;IServerSettings&gt;.
        /// </summary>
        protected override IEnumerable<PropertyInfo> GetPropertyInfo(Type type)
        {
            if (type == typeof(IAppSettings)) return AppSettingsProxy.GetPropertyInfo();
            if (type == typeof(IWindowSettings)) return WindowSettingsProxy.GetPropertyInfo();
            if (type == typeof(IServerSettings)) return ServerSettingsProxy.GetPropertyInfo();
            return IItemCollectionImpl<string>.GetPropertyInfo();
        }
    }

    /// <summary>
    /// Typed settings in the local store, as generated code would write them.
    /// </summary>
    public sealed class LocalSettings : Settings
    {
        /// <summary>
        /// All three keys share this category. Program also uses it for the "last-run" key and for
        /// change subscriptions.
        /// </summary>
        public const string Category = "Example";

        /// <summary>
        /// Keyed by property name. A lookup of "User" gives "guest", and any other key falls
        /// through to default(T), for example 0 for Runs.
        /// </summary>
        private static readonly Dictionary<string, object> defaults = new Dictionary<string, object> { [nameof(User)] = "guest" };

        /// <summary>
        /// GetKey reads this attribute by reflection, so the stored key is "user" in category
        /// "Example".
        /// </summary>
        [KeyName("user")]
        public string User { get => GetProperty<string>(); set => SetProperty(value); }

        [KeyName("runs")]
        public int Runs { get => GetProperty<int>(); set => SetProperty(value); }

        [KeyName("theme")]
        public Theme Theme { get => GetProperty<Theme>(); set => SetProperty(value); }

        /// <summary>
        /// Each property name passed must exist on LocalSettings and carry [KeyName]; otherwise the
        /// reflection chain has nothing to read.
        /// </summary>
        protected override Key GetKey(string propertyName) =>
            new Key(typeof(LocalSettings).GetProperty(propertyName).GetCustomAttribute<KeyNameAttribute>().KeyName, Category);

        /// <summary>
        /// Builds the three keys through GetKey, in the order User, Runs, Theme.
        /// </summary>
        protected override IReadOnlyCollection<Key> GetKeys() => new[] { nameof(User), nameof(Runs), nameof(Theme) }.Select(GetKey).ToArray();

        /// <summary>
        /// The cast unboxes the stored default, so an entry must be of exactly type T.
        /// </summary>
        protected override T GetDefaultValue<T>(string key) => defaults.TryGetValue(key, out var value) ? (T)value : default;
    }

    public sealed class ConsoleLogger : ILogger
    {
        public void LogError(string message, Exception exception) => Console.Error.WriteLine($"error: {message} {exception.Message}");
    }

    /// <summary>
    /// The desktop program's message loop: posts are queued and run on the owner thread while it
    /// pumps.
    /// </summary>
    public sealed class OwnerThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Post adds to this queue from any thread, and only PumpUntil takes from it. Send is not
        /// overridden, so it keeps the base behaviour of running the callback on the caller's
        /// thread.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback callback, object state)> posts = new BlockingCollection<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => posts.Add((d, state));

        /// <summary>
        /// Runs the posts until done() is true; false when the timeout passes first.
        /// </summary>
        public bool PumpUntil(Func<bool> done, TimeSpan timeout)
        {
            // The deadline is fixed once, so time spent running callbacks counts against the same
            // timeout. With 10 s and callbacks taking 3 s, TryTake waits at most the remaining 7
            // s.
            var deadline = DateTime.UtcNow + timeout;
            // done() is checked before each wait and after each callback. When it is already true,
            // the method returns true without running any post.
            while (!done())
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return false;
                // A callback runs on the thread that calls PumpUntil, and an exception from it
                // leaves PumpUntil. A timed-out TryTake loops back so the next pass can return
                // false.
                if (posts.TryTake(out var post, left))
                    post.callback(post.state);
            }

            return true;
        }
    }
}
