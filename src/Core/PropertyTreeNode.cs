/*
 * Reads one scalar value from the config store and converts it to the declared type. When the
 * value is missing, cannot be converted, or is an enum value with no defined name, the node falls
 * back to a default. That default is the override if one is set, null for Nullable<T>, and
 * otherwise the base type's default.
 */
using System;

namespace QuareFen.Configuration.Core
{
    /// Node represents primitive types like string, int, etc
    internal class PropertyTreeNode : TreeNode
    {
        public override SchemaPropertyType Type => SchemaPropertyType.Value;

        public PropertyTreeNode(string name, TreeNode parent, Type resultType, bool isNullable) : 
            base(name, parent, resultType)
        {
            IsNullable = isNullable;
        }

        public override object Read(IConfigStore configStore)
        {
            object result;

            // A missing entry skips conversion and goes straight to the default.
            if (configStore.TryRead(this, out var value))
            {
                try
                {
                    // enum values that have no defined name fall back to the default value
                    if (ResultBaseType.IsEnum)
                    {
                        // For example, an enum that defines only 0 and 1 with a stored 5 converts,
                        // fails the IsEnumDefined check and yields the default.
                        result = Enum.ToObject(ResultBaseType, value);

                        if (!ResultBaseType.IsEnumDefined(result))
                        {
                            result = GetDefaultValue();
                        }
                    }
                    else
                    {
                        // A null value for a node that is not nullable goes to Convert.ChangeType.
                        // If that throws, the catch below turns it into the default.
                        result = value == null && IsNullable ? null : Convert.ChangeType(value, ResultBaseType);
                    }
                }
                catch (Exception)
                {
                    // Any conversion failure, such as a format or overflow error, yields the
                    // default instead of propagating.
                    result = GetDefaultValue();
                }
            }
            else
            {
                result = GetDefaultValue();
            }
            return result;
        }

        /// <summary>
        /// A non-null DefaultValueOverride takes priority. For int? with no override the result is
        /// null; for int it is the base type's default.
        /// </summary>
        private object GetDefaultValue()
        {
            var defaultValue = DefaultValueOverride;
            if (defaultValue == null)
            {
                if (Nullable.GetUnderlyingType(ResultType) != null)
                    defaultValue = null;
                else
                    defaultValue = ResultBaseType.GetDefaultValue();
            }

            return defaultValue;
        }
    }
}
