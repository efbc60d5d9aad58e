/*
 * Reads a node's value, its collection length or an item uid.
 */
namespace QuareFen.Configuration.Core
{
    internal interface IDynamicReader
    {
        object Read(TreeNode treeNode);

        int ReadLength(TreeNode treeNode);

        string ReadUid(TreeNode treeNode, int index);
    }
}
