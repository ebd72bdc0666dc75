/*
 * Stores preferences as text in a dictionary mirrored to preferences.json. The constructor loads
 * the file. Set and Remove change the dictionary and rewrite the whole file under the same lock.
 * Get converts the stored text back using the invariant culture.
 */
using System.Globalization;
using System.Text.Json;

using BusXplorer.Constant;

namespace BusXplorer.Core.Internal
{
    /// <summary>
    /// Key/value texts kept as a JSON file in AppEnv.AppDataDir; read once when built, written on
    /// every change.
    /// </summary>
    internal class UnpackagedPreferencesImplementation
    {
        private readonly string filePath = Path.Combine(AppEnv.AppDataDir, "preferences.json");
        private readonly Dictionary<string, string> values;

        public UnpackagedPreferencesImplementation()
        {
            // A missing file, or a file that holds JSON null, starts empty; malformed JSON makes
            // the constructor throw.
            values = File.Exists(filePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath)) ?? new()
                : new();
        }

        public bool ContainsKey(string key)
        {
            lock (values)
            {
                return values.ContainsKey(key);
            }
        }

        public T Get<T>(string key, T defaultValue)
        {
            string? text;
            lock (values)
            {
                if (!values.TryGetValue(key, out text))
                {
                    return defaultValue;
                }
            }

            // Conversion runs outside the lock on the text already read, and a nullable target
            // converts to its underlying type. For example, with "42" stored, Get<int?>("k", null)
            // gives 42. Text that cannot be converted throws.
            return (T)Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            // For a non-nullable value type this test is always false, so only null references and
            // empty nullables remove a key.
            if (value == null)
            {
                Remove(key);
                return;
            }

            lock (values)
            {
                // The invariant culture stores 1.5 as "1.5" whatever the current culture is, so
                // Get reads it back to the same value.
                values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                // Saving inside the lock keeps the file writes in the same order as the changes.
                Save();
            }
        }

        public void Remove(string key)
        {
            lock (values)
            {
                if (values.Remove(key))
                {
                    Save();
                }
            }
        }

        private void Save() => File.WriteAllText(filePath, JsonSerializer.Serialize(values));
    }
}
