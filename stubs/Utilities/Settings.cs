// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): settings provider and application info.
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces
{
    public interface ISettingsProvider
    {
        void Initialize(string applicationName);
        void AddSupportedSetting(string key, object? defaultValue);
        /// <summary>The stored value, else the registered default, else default(T).</summary>
        T? GetValue<T>(string key);
        void SetValue<T>(string key, T value);
        void DeleteValue(string key);
    }
}

namespace FenleNex.Win.SharedDependencies.Utilities.Settings
{
    using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;

    /// <summary>
    /// Keeps the settings in settings.json in the application's folder under the user's application data
    /// folder (in place of the Windows registry). Every instance initialized with the same name shares one store.
    /// </summary>
    public class RegistrySettings : ISettingsProvider
    {
        private static readonly Dictionary<string, Store> Stores = [];
        private Store? _store;

        public RegistrySettings() { }

        private Store CurrentStore => _store ?? throw new InvalidOperationException("Initialize has not been called.");

        public void Initialize(string applicationName)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), applicationName, "settings.json");
            lock (Stores)
            {
                if (!Stores.TryGetValue(path, out _store)) Stores[path] = _store = new Store(path);
            }
        }

        public void AddSupportedSetting(string key, object? defaultValue)
        {
            lock (CurrentStore) CurrentStore.Defaults[key] = defaultValue;
        }

        public T? GetValue<T>(string key)
        {
            var store = CurrentStore;
            lock (store)
            {
                return store.Values.TryGetValue(key, out var value) || store.Defaults.TryGetValue(key, out value)
                    ? ConvertTo<T>(value)
                    : default;
            }
        }

        public void SetValue<T>(string key, T value)
        {
            var store = CurrentStore;
            lock (store)
            {
                store.Values[key] = value is Enum ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : value;
                store.Save();
            }
        }

        public void DeleteValue(string key)
        {
            var store = CurrentStore;
            lock (store)
            {
                if (store.Values.Remove(key)) store.Save();
            }
        }

        private static T? ConvertTo<T>(object? value)
        {
            if (value is null) return default;
            if (value is T typed) return typed;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
                return (T)(value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture)));
            if (value is Enum && target != typeof(string)) value = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private sealed class Store
        {
            private readonly string _path;
            public readonly Dictionary<string, object?> Values = [];
            public readonly Dictionary<string, object?> Defaults = [];

            public Store(string path)
            {
                _path = path;
                // As a registry key is created when the application opens it, the file is made at once.
                if (!File.Exists(path)) { Save(); return; }
                foreach (var (key, element) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? [])
                {
                    Values[key] = element.ValueKind switch
                    {
                        JsonValueKind.String => element.GetString(),
                        JsonValueKind.True or JsonValueKind.False => element.GetBoolean(),
                        JsonValueKind.Number => element.TryGetInt64(out var number) ? number : element.GetDouble(),
                        JsonValueKind.Null => null,
                        _ => element.GetRawText()
                    };
                }
            }

            /// <summary>Writes the whole store, through a temporary file so a crash never leaves half a file.</summary>
            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temporary = _path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, _path, true);
            }
        }
    }

    public static class ApplicationInfo
    {
        public static Version? ApplicationVersion => Assembly.GetEntryAssembly()?.GetName().Version;

        /// <summary>Path of the entry assembly; in a single-file bundle, a path inside the application's folder.</summary>
        public static string EntryAssemblyLocation => LocationOf(Assembly.GetEntryAssembly());

        public static string ExecutingAssemblyLocation => LocationOf(typeof(ApplicationInfo).Assembly);

        private static string LocationOf(Assembly? assembly) =>
            string.IsNullOrEmpty(assembly?.Location) ? AppContext.BaseDirectory : assembly.Location;
    }
}
