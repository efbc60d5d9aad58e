namespace QuareFen.Configuration.Core
{
    /// <summary>
    /// How a settings property is stored: a JSON value, an object, or an object marked "$array".
    /// </summary>
    public enum SchemaPropertyType
    {
        Value,
        Object,
        Array
    }
}
