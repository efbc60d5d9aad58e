namespace QuareFen.Configuration.Core
{
    /// <summary>
    /// Reads tree nodes from the memory store.
    /// </summary>
    internal sealed class DynamicReader : IDynamicReader
    {
        private readonly IConfigStore configStore;

        public DynamicReader(IConfigStore configStore)
        {
            this.configStore = configStore;
        }

        public object Read(TreeNode treeNode) => treeNode.Read(configStore);

        public int ReadLength(TreeNode treeNode) => configStore.ReadLength(treeNode);

        /// <summary>
        /// Null when the node is not a collection in the store.
        /// </summary>
        public string ReadUid(TreeNode treeNode, int index)
        {
            configStore.TryReadUid(treeNode, index, out var uid);
            return uid;
        }
    }
}
