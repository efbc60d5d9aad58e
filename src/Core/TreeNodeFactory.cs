/*
 * Picks the tree node class for one settings member from its TypeInfo. Collections are tested
 * before interfaces, so a type flagged as both becomes a CollectionTreeNode.
 */
using System;

namespace QuareFen.Configuration.Core
{
    internal static class TreeNodeFactory
    {
        public static TreeNode CreateNode(string name, TreeNode parent, TypeInfo typeInfo, IProxyGenerator proxyGenerator,
            IProxyRepository proxyRepository, ITypeInfoProvider typeInfoProvider)
        {
            if (typeInfo.IsCollection)
                return new CollectionTreeNode(name, parent, typeInfo.Type, typeInfo.CollectionItemType, proxyGenerator, proxyRepository, typeInfoProvider);

            if (typeInfo.IsInterface)
                return new ObjectTreeNode(name, parent, typeInfo.Type, proxyGenerator, proxyRepository);

            // Anything else becomes a value leaf; the last argument is true only for Nullable<T>,
            // so double? gives true and string gives false.
            return new PropertyTreeNode(name, parent, typeInfo.Type, Nullable.GetUnderlyingType(typeInfo.Type) != null);
        }
    }
}
