/*
 * Base for nodes that mirror the hierarchy of a configuration store. Each node holds its name,
 * declared and underlying types, a default override, a proxy instance and a parent link. A reader
 * and writer are set on some node and resolved by walking up the parent links. Descendants
 * therefore share them, and a node cut loose by Detach with none of its own throws on access.
 * Subclasses supply Read and the schema Type.
 */
using System;

namespace QuareFen.Configuration.Core
{
    /// Each TreeNode represents entry of configuration store somehow (leaf, table)
    /// 
    /// Configuration Store
    ///  - TreeNode
    ///    - TreeNode
    ///      - TreeNode
    ///    - TreeNode
    /// 
    /// Because store is hierarchical data structure where all internals linked to up, each Node linked to down
    internal abstract class TreeNode : IDynamicProperty
    {
        private IDynamicReader reader;
        private IDynamicWriter writer;

        protected TreeNode(string name, TreeNode parent, Type resultType)
        {
            ResultType = resultType;
            // Strips Nullable<T>: int? gives int, while string or int stay as they are.
            ResultBaseType = Nullable.GetUnderlyingType(resultType) ?? resultType;
            Name = name;
            Parent = parent;
        }

        public bool IsNullable { get; protected set; }
        public string Name { get; }
        public string JsonName { get; set; }
        public Type ResultType { get; }
        public Type ResultBaseType { get; }
        public object DefaultValueOverride { get; set; }
        public object Instance { get; internal set; }
        public TreeNode Parent { get; private set; }
        IDynamicProperty IDynamicProperty.Parent => Parent;

        /// <summary>
        /// Returns the nearest reader on the path from this node to the root. The exception marks a
        /// node whose chain holds no reader.
        /// </summary>
        public IDynamicReader Reader
        {
            get
            {
                for (var treeNode = this; treeNode != null; treeNode = treeNode.Parent)
                {
                    if (treeNode.reader != null)
                        return treeNode.reader;
                }

                throw new InvalidOperationException("You can't read detached proxy");
            }
            set => reader = value;
        }

        /// <summary>
        /// Resolved the same way as Reader: the nearest writer on the path to the root.
        /// </summary>
        public IDynamicWriter Writer
        {
            get
            {
                for (var treeNode = this; treeNode != null; treeNode = treeNode.Parent)
                {
                    if (treeNode.writer != null)
                        return treeNode.writer;
                }

                throw new InvalidOperationException("You can't write detached proxy");
            }
            set => writer = value;
        }

        public abstract object Read(IConfigStore configStore);
        public abstract SchemaPropertyType Type { get; }

        /// <summary>
        /// Attach and Detach only change Parent, but that decides which reader and writer the node
        /// and its descendants resolve.
        /// </summary>
        public void Attach(TreeNode parent)
        {
            Parent = parent;
        }

        public void Detach()
        {
            Parent = null;
        }
    }
}
