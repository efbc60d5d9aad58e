using System;

namespace QuareFen.Configuration.Core.Box
{
    /// <summary>
    /// One property of a proxied interface, as its proxy's static GetPropertyInfo lists it: the name
    /// that the proxy passes, its type, its JSON name from [PropertyName] and its default value.
    /// </summary>
    public class PropertyInfo
    {
        public PropertyInfo(string name, Type type, string jsonName = null, object defaultValue = null)
        {
            Name = name;
            Type = type;
            JsonName = jsonName;
            DefaultValue = defaultValue;
        }

        public string Name { get; }

        public Type Type { get; }

        public string JsonName { get; }

        public object DefaultValue { get; }
    }
}
