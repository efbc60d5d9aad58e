/*
 * The name, JSON name, schema type and parent a store entry is addressed by.
 */
namespace QuareFen.Configuration.Core
{
    internal interface IDynamicProperty
    {
        string Name { get; }

        string JsonName { get; }

        SchemaPropertyType Type { get; }

        IDynamicProperty Parent { get; }
    }
}
