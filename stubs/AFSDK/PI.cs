// Stand-in for the AF SDK's PI types: only the members that Module1 calls, and the way a point is made here.
using System;
using System.Collections.Generic;

namespace OSIsoft.AF.PI
{
    public class PIServer
    {
    }

    public class PIPointList : List<PIPoint>
    {
    }

    /// <summary>A point of a PI server, with its name and its attribute table.</summary>
    public class PIPoint
    {
        private readonly Dictionary<string, object> attributes;
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PIPoint(PIServer server, string name, IDictionary<string, object> attributes)
        {
            Server = server;
            Name = name;
            this.attributes = new Dictionary<string, object>(attributes, StringComparer.OrdinalIgnoreCase);
        }

        public PIServer Server { get; }

        public string Name { get; }

        public void LoadAttributes(params string[] names)
        {
            foreach (string name in names)
            {
                if (attributes.TryGetValue(name, out object value))
                {
                    loaded[name] = value;
                }
            }
        }

        /// <summary>A loaded attribute's value, or null where the point has no such attribute loaded.</summary>
        public object GetAttribute(string name)
        {
            return loaded.TryGetValue(name, out object value) ? value : null;
        }

        public void UnloadAttributes(params string[] names)
        {
            foreach (string name in names)
            {
                loaded.Remove(name);
            }
        }
    }
}
