/*
 * Creates proxy instances for interface and collection types, each backed by a freshly initialized
 * tree node with a random Guid name and no parent, and later maps an instance back to its node.
 * The link from instance to node lives in a ConditionalWeakTable, so a node stays reachable only
 * while its instance is, and Remove breaks the link early.
 */
using System;
using QuareFen.Configuration.Core;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuareFen.Configuration
{
    /// <summary>
    /// An object livetime is bound to at least one active reference (variable of parent collection/object).
    /// It also allows object to be garbage collected and freed so it doesn't bloat the memory when it is not used.
    /// </summary>
    class DetachedEntities : IProxyFactory, IProxyRepository
    {
        readonly IProxyGenerator proxyGenerator;
        readonly ITypeInfoProvider typeInfoProvider;
        /// <summary>
        /// Keys are held weakly, and ConditionalWeakTable.Add throws ArgumentException if an
        /// instance is already a key.
        /// </summary>
        readonly ConditionalWeakTable<object, TreeNode> weakDictionary = new ConditionalWeakTable<object, TreeNode>();

        public DetachedEntities(IProxyGenerator proxyGenerator, ITypeInfoProvider typeInfoProvider)
        {
            this.proxyGenerator = proxyGenerator;
            this.typeInfoProvider = typeInfoProvider;
        }

        public T Create<T>() where T : class
        {
            var typeInfo = this.typeInfoProvider.GetTypeInfo(typeof(T));

            TreeNode treeNode = null;

            var name = Guid.NewGuid().ToString();

            // The collection check runs first, so a type reported as both a collection and an
            // interface gets a collection node; any other type is rejected.
            if (typeInfo.IsCollection)
            {
                var node = new CollectionTreeNode(name, null, typeInfo.Type, typeInfo.CollectionItemType, proxyGenerator, this, typeInfoProvider);
                node.Initialize();
                treeNode = node;
            }
            else if (typeInfo.IsInterface)
            {
                var node = new ObjectTreeNode(name, null, typeInfo.Type, proxyGenerator, this);
                node.Initialize();
                treeNode = node;
            }
            else
            {
                throw new NotSupportedException("Only interfaces are supported");
            }

            this.weakDictionary.Add(treeNode.Instance, treeNode);

            return (T)treeNode.Instance;
        }

        public TreeNode FindBox(object instance)
        {
            // Yields null when the instance was never registered here or has been removed.
            this.weakDictionary.TryGetValue(instance, out var boxObject);

            return boxObject;
        }

        public bool Remove(object instance)
        {
            return this.weakDictionary.Remove(instance);
        }
    }
}
