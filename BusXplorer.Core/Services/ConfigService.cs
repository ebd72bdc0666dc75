/*
 * Reads and writes settings in one preferences store, created on first use and shared by every
 * instance through a static field. Class types other than string go in as JSON text. Value types
 * and strings are stored as they are. Get returns default for a missing key, or for JSON that
 * fails to deserialize, which is logged. The overloads with a default value or factory fall back
 * when that result is null or the key is missing.
 */
using BusXplorer.Core.Internal;
using BusXplorer.Core.Ioc;
using BusXplorer.Utils;

using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Core.Services
{
    [Service(typeof(IConfigService), ServiceLifetime.Singleton)]
    public class ConfigService : IConfigService
    {
        private static UnpackagedPreferencesImplementation? _preferences;

        private static UnpackagedPreferencesImplementation Default => _preferences ??= new UnpackagedPreferencesImplementation();

        public T? Get<T>(string key)
        {
            if (IsNeedToJSON<T>())
            {
                string? json = Default.Get(key, string.Empty);
                try
                {
                    // An empty stored string counts as no value, and default is returned.
                    if (!string.IsNullOrEmpty(json))
                    {
                        return JSON.Deserialize<T>(json);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("无法将设置内容转为指定类型 {@type} 类型: key = {key} value = {value} Error = {@error}", typeof(T), key, json, ex);
                }
                return default;
            }
            else
            {
                // The key is checked first, so a missing key gives default without asking the
                // store for a typed value.
                if (!Default.ContainsKey(key))
                {
                    return default;
                }

                return Default.Get<T?>(key, default);
            }
        }

        public T Get<T>(string key, T defaultValue)
        {
            T? val = Get<T>(key);
            // A stored value equal to default for a value type, such as 0, is returned as is; a
            // missing key or null falls back.
            return val == null || !Default.ContainsKey(key) ? defaultValue : val;
        }

        public T Get<T>(string key, Func<T> defaultFactory)
        {
            T? val = Get<T>(key);
            // The factory runs only when the key is missing or the lookup gives null, so an
            // expensive default is built lazily.
            return val == null || !Default.ContainsKey(key) ? defaultFactory() : val;
        }

        public void Set<T>(string key, T value)
        {
            if (IsNeedToJSON<T>())
            {
                // Only a non-null class value is serialized; a null one goes to Set unchanged.
                if (value != null)
                {
                    Default.Set(key, JSON.Serialize(value));
                    return;
                }
            }
            Default.Set(key, value);
        }

        public void Remove(string key) => Default.Remove(key);

        /// <summary>
        /// Examples: List&lt;int&gt; and a model class give true; string, int and int? give false,
        /// since Nullable&lt;int&gt; is a struct.
        /// </summary>
        private static bool IsNeedToJSON<T>() =>
            typeof(T).IsClass && typeof(T) != typeof(string);
    }
}
