namespace QuareFen.Configuration.Core
{
    /// <summary>
    /// Writes tree nodes to the memory store.
    /// </summary>
    internal sealed class DynamicWriter : IDynamicWriter
    {
        private readonly IConfigStore configStore;

        public DynamicWriter(IConfigStore configStore)
        {
            this.configStore = configStore;
        }

        public void Write(TreeNode treeNode, object value) => configStore.Write(treeNode, value, treeNode.IsNullable);
    }
}
