// Stand-in for Prism.Common (Prism is not served): the key/value parameters that navigation and
// dialogs pass.
using System.Collections;
using System.Collections.Generic;

namespace Prism.Common
{
    /// <summary>Parameters by key, in the order they were added; adding a key again replaces its value.</summary>
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        public int Count => entries.Count;

        /// <summary>The value of the key, or null when there is none.</summary>
        public object this[string key] => entries.Find(e => e.Key == key).Value;

        public void Add(string key, object value)
        {
            var index = entries.FindIndex(e => e.Key == key);
            var entry = new KeyValuePair<string, object>(key, value);
            if (index < 0)
            {
                entries.Add(entry);
            }
            else
            {
                entries[index] = entry;
            }
        }

        public bool ContainsKey(string key) => entries.Exists(e => e.Key == key);

        /// <summary>The value of the key as a T, or T's default when there is none.</summary>
        public T GetValue<T>(string key) => ContainsKey(key) ? (T)this[key] : default;

        public bool TryGetValue<T>(string key, out T value)
        {
            if (this[key] is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
