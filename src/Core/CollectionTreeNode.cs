/*
 * Presents a list in configuration storage as a collection, through a proxy that Initialize
 * creates with this node as its backing. Elements are addressed by a uid that the reader returns
 * for each index. Child nodes are created on first sight and cached in TreeNodeMap, both by uid
 * and by proxy instance. Elements of types that Utils.IsSupportedType accepts are written as plain
 * values under a new GUID uid. Other elements must be detached proxies known to the proxy
 * repository, and are attached here. Every add or remove increments versionId, so live enumerators
 * fail fast.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace QuareFen.Configuration.Core
{
    /// Value stored as list on configuration storage but be read and write as collection
    internal class CollectionTreeNode : TreeNode, IInitializable
    {
        private readonly Type elementType;
        private readonly IProxyGenerator proxyGenerator;
        private readonly IProxyRepository proxyRepository;
        private readonly ITypeInfoProvider typeInfoProvider;
        /// <summary>
        /// Set only in Initialize; CreateTreeNode passes it to the factory, so nodes made before
        /// initialization receive whatever value it holds then.
        /// </summary>
        private TypeInfo elementTypeInfo;
        /// <summary>
        /// Cache of element nodes already seen. Initialize and RemoveAllItems replace it with empty
        /// maps.
        /// </summary>
        private readonly TreeNodeMap treeNodeMap = new TreeNodeMap();
        private int versionId; //increment whenever list is modified

        public CollectionTreeNode(string name, TreeNode parent, Type type, Type elementType,
            IProxyGenerator proxyGenerator, IProxyRepository proxyRepository, ITypeInfoProvider typeInfoProvider)
            : base(name, parent, type)
        {
            this.elementType = elementType;
            this.proxyGenerator = proxyGenerator;
            this.proxyRepository = proxyRepository;
            this.typeInfoProvider = typeInfoProvider;
        }

        public bool IsInitialized { get; private set; }

        public override SchemaPropertyType Type
        {
            get { return SchemaPropertyType.Array; }
        }

        public void Initialize()
        {
            // Re-initializing drops every cached element node, so later lookups rebuild them from
            // storage.
            ClearTreeNodeMap();
            Instance = proxyGenerator.CreateProxy(this, proxyRepository);
            elementTypeInfo = typeInfoProvider.GetTypeInfo(elementType);
            IsInitialized = true;
        }

        private void ClearTreeNodeMap()
        {
            treeNodeMap.Clear();
        }

        /// <summary>
        /// The reader is found through the parent chain, so this throws once the collection is
        /// detached and no node above it holds a reader.
        /// </summary>
        public int ReadLength()
        {
            return Reader.ReadLength(this);
        }

        /// <summary>
        /// Registering the node after reading lets later uid or instance lookups find it; the map
        /// ignores duplicates.
        /// </summary>
        private object Read(TreeNode treeNode)
        {
            var value = Reader.Read(treeNode);

            treeNodeMap.Add(treeNode);

            return value;
        }

        /// <summary>
        /// The uid must already be cached, since the dictionary indexer throws KeyNotFoundException
        /// for an unknown key.
        /// </summary>
        private object Find(string uid)
        {
            TreeNode treeNode = treeNodeMap[uid];
            return Read(treeNode);
        }

        /// <summary>
        /// Unlike the indexer, this returns null for an unknown uid instead of throwing.
        /// </summary>
        public TreeNode FindElement(string uid)
        {
            if (treeNodeMap.ContainsUid(uid))
            {
                return treeNodeMap[uid];
            }

            return null;
        }

        private TreeNode CreateTreeNode(string uid)
        {
            TreeNode treeNode = TreeNodeFactory.CreateNode(uid, this, elementTypeInfo, proxyGenerator, proxyRepository, typeInfoProvider);
            treeNodeMap.Add(treeNode);
            return treeNode;
        }

        /// <summary>
        /// Reads the uid stored at the index and creates the node only the first time that uid
        /// appears. For example, if index 2 holds uid "a" and "a" is not cached, a node named "a"
        /// is created, cached and returned.
        /// </summary>
        private TreeNode TreeNodeAt(int index)
        {
            var uid = Reader.ReadUid(this, index);
            if (!treeNodeMap.ContainsUid(uid)) CreateTreeNode(uid);
            return treeNodeMap[uid];
        }

        /// <summary>
        /// Value elements are matched by scanning storage and comparing read values with Equals.
        /// Entity elements are matched by looking up their proxy instance in the cache. Returns
        /// false when nothing matches.
        /// </summary>
        public bool Remove(object item)
        {
            var result = false;
            if (Utils.IsSupportedType(elementType))
            {
                var treeNode = Find(item);
                if (treeNode != null)
                {
                    result = true;
                    Remove(treeNode);
                }
            }
            else
            {
                // Only an entity whose node was cached by an earlier read or add can be found
                // here.
                result = treeNodeMap.TryGetInstance(item, out var treeNode);
                if (result)
                {
                    Remove(treeNode);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first match. The length is read again on each pass.
        /// </summary>
        private TreeNode Find(object value)
        {
            TreeNode itemTreeNode = null;
            for (var i = 0; i < ReadLength(); i++)
            {
                itemTreeNode = TreeNodeAt(i);
                if (Equals(Reader.Read(itemTreeNode), value))
                    return itemTreeNode;
            }

            return null;
        }

        /// <summary>
        /// Writes the removal marker, drops the node from both indexes and detaches it, so later
        /// reads or writes through that node throw unless it holds its own reader or writer.
        /// </summary>
        private void Remove(TreeNode treeNode)
        {
            Writer.Write(treeNode, SpecialValue.RemoveItem);
            treeNodeMap.Remove(treeNode);
            treeNode.Detach();
            versionId++;
        }

        private object ReadAt(int index)
        {
            var treeNode = TreeNodeAt(index);
            return Read(treeNode);
        }

        /// <summary>
        /// Walking from the last index down means that, if storage shifts later items after a
        /// removal, no item still to be visited changes its index. The version is bumped once, and
        /// the cache is cleared at the end instead of once per item.
        /// </summary>
        public void RemoveAllItems()
        {
            TreeNode treeNode = null;
            for (int i = ReadLength() - 1; i >= 0; i--)
            {
                treeNode = TreeNodeAt(i);
                Writer.Write(treeNode, SpecialValue.RemoveItem);
                treeNode.Detach();
            }

            versionId++;
            ClearTreeNodeMap();
        }

        /// <summary>
        /// A value element gets a new node with a fresh GUID uid and is written directly. An entity
        /// must be a detached proxy the repository can box. It is attached under this node, cached,
        /// removed from the repository's detached set and then written.
        /// </summary>
        public void AddItem(object item)
        {
            TreeNode treeNode = null;
            if (Utils.IsSupportedType(elementType))
            {
                treeNode = CreateTreeNode(Guid.NewGuid().ToString());
                Writer.Write(treeNode, item);
            }
            else
            {
                treeNode = proxyRepository.FindBox(item);
                if (treeNode == null)
                {
                    throw new InvalidOperationException("You can only add detached entities");
                }

                treeNode.Attach(this);
                treeNodeMap.Add(treeNode);
                proxyRepository.Remove(item);
                Writer.Write(treeNode, 0);
            }

            versionId++;
        }

        /// <summary>
        /// Built by reflection because the element type is known only at run time. The length is
        /// read once here, so the enumerator's count stays fixed.
        /// </summary>
        public object CreateDynamicEnumerator()
        {
            var enumeratorType = typeof(DynamicEnumerator<>).MakeGenericType(elementType);
            var length = ReadLength();
            var enumerator = Activator.CreateInstance(enumeratorType, length, this, versionId);
            return enumerator;
        }

        /// <summary>
        /// The store argument is not used; the first call initializes the node, and every call
        /// returns the same proxy.
        /// </summary>
        public override object Read(IConfigStore configStore)
        {
            if (!IsInitialized)
                Initialize();
            return Instance;
        }

        /// <summary>
        /// Two indexes over the same nodes: uid to node, and proxy instance to node.
        /// </summary>
        private class TreeNodeMap
        {
            private Dictionary<string, TreeNode> treeNodeUidMap = new Dictionary<string, TreeNode>();
            private Dictionary<object, TreeNode> treeNodeInstanceMap = new Dictionary<object, TreeNode>();

            public bool ContainsInstance(object instance)
            {
                return treeNodeInstanceMap.ContainsKey(instance);
            }

            public bool ContainsUid(string uid)
            {
                return treeNodeUidMap.ContainsKey(uid);
            }

            /// <summary>
            /// The first registration of a uid or instance wins, and later duplicates are ignored.
            /// Nodes without an instance are indexed by uid only.
            /// </summary>
            public void Add(TreeNode treeNode)
            {
                if (treeNode?.Instance != null)
                {
                    if (!treeNodeInstanceMap.ContainsKey(treeNode.Instance))
                        treeNodeInstanceMap.Add(treeNode.Instance, treeNode);
                }
                
                if (!treeNodeUidMap.ContainsKey(treeNode.Name))
                    treeNodeUidMap.Add(treeNode.Name, treeNode);
            }

            public void Remove(TreeNode treeNode)
            {
                if (treeNode?.Instance != null)
                    treeNodeInstanceMap.Remove(treeNode.Instance);
                treeNodeUidMap.Remove(treeNode.Name);
            }

            public TreeNode this[string uid] => treeNodeUidMap[uid];

            public bool TryGetInstance(object instance, out TreeNode treeNode)
            {
                return treeNodeInstanceMap.TryGetValue(instance, out treeNode);
            }

            /// <summary>
            /// Replaces both dictionaries with new empty ones.
            /// </summary>
            public void Clear()
            {
                treeNodeUidMap = new Dictionary<string, TreeNode>();
                treeNodeInstanceMap = new Dictionary<object, TreeNode>();
            }
        }

        /// <summary>
        /// Reads each element lazily through ReadAt, which caches element nodes as it goes. The
        /// count and the version are captured at creation. After any add or remove through the
        /// parent, the next MoveNext throws.
        /// </summary>
        private class DynamicEnumerator<T> : IEnumerator<T>
        {
            private readonly int count;
            private readonly CollectionTreeNode parent;
            private readonly int versionId;
            private int index = -1;

            public DynamicEnumerator(int count, CollectionTreeNode parent, int versionId)
            {
                this.count = count;
                this.parent = parent;
                this.versionId = versionId;
            }

            public T Current { get; private set; }

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }

            private void VerifyVersionId()
            {
                if (versionId != parent.versionId)
                {
                    throw new InvalidOperationException("Collection was modified; enumeration operation may not execute");
                }
            }

            /// <summary>
            /// The version check runs before every step, including the one past the end. With a
            /// count of 2, calls read indexes 0 and 1, the third returns false without reading, and
            /// Current keeps the last element.
            /// </summary>
            public bool MoveNext()
            {
                VerifyVersionId();
                index++;
                if (index < count)
                    Current = (T) parent.ReadAt(index);
                return index < count;
            }

            /// <summary>
            /// Only rewinds the index; the count and the captured version are not refreshed.
            /// </summary>
            public void Reset()
            {
                index = -1;
            }
        }
    }
}
