/*
 * Writes a value to a tree node in the store.
 */
namespace QuareFen.Configuration.Core
{
    internal interface IDynamicWriter
    {
        void Write(TreeNode treeNode, object value);
    }
}
