using System;

namespace QuareFen.Configuration.Core
{
    /// <summary>
    /// What the settings tree needs to know of a type: a settings interface, an
    /// IItemCollection&lt;T&gt; of CollectionItemType, or else a value.
    /// </summary>
    public class TypeInfo
    {
        public TypeInfo(Type type, bool isInterface, bool isCollection, Type collectionItemType)
        {
            Type = type;
            IsInterface = isInterface;
            IsCollection = isCollection;
            CollectionItemType = collectionItemType;
        }

        public Type Type { get; }

        public bool IsInterface { get; }

        public bool IsCollection { get; }

        public Type CollectionItemType { get; }
    }
}
