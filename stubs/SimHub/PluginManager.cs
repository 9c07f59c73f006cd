// Stand-in for the host's PluginManager: holds the properties a plug-in registers with
// AddProperty and publishes with SetPropertyValue. A value set under a name that was never added
// is dropped, as nothing could read it.
using System;
using System.Collections.Generic;

namespace SimHub.Plugins
{
    public class PluginManager
    {
        private readonly SortedDictionary<string, object> properties = new SortedDictionary<string, object>(StringComparer.Ordinal);

        public void AddProperty(string name, Type pluginType, object defaultValue)
        {
            lock (properties)
            {
                properties[name] = defaultValue;
            }
        }

        public void SetPropertyValue(string name, Type pluginType, object value)
        {
            lock (properties)
            {
                if (properties.ContainsKey(name))
                {
                    properties[name] = value;
                }
            }
        }

        /// <summary>
        /// Every registered property with its current value, sorted by name.
        /// </summary>
        public IDictionary<string, object> GetProperties()
        {
            lock (properties)
            {
                return new SortedDictionary<string, object>(properties, StringComparer.Ordinal);
            }
        }
    }
}
