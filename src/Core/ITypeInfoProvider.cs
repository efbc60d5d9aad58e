/*
 * Declares the lookup of a type's TypeInfo and of the PropertyInfo entries of its properties.
 */
using System;
using System.Collections.Generic;
using QuareFen.Configuration.Core.Box;

namespace QuareFen.Configuration.Core
{
    internal interface ITypeInfoProvider
    {
        TypeInfo GetTypeInfo(Type type);

        IEnumerable<PropertyInfo> GetPropertyInfo(Type type);
    }
}
