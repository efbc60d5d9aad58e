/*
 * An immutable record of one pending write: the property path to write to and the value to store
 * there.
 */
namespace QuareFen.Configuration
{
    internal class WriteOperation
    {
        public WriteOperation(IReadOnlyPropertyPath propertyPath, object value)
        {
            this.PropertyPath = propertyPath;
            this.Value = value;
        }

        public IReadOnlyPropertyPath PropertyPath { get; }

        public object Value { get; }

        public bool IsNullable { get; }
    }
}
