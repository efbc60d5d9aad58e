/*
 * Makes the proxy object for a tree node, given the repository.
 */
namespace QuareFen.Configuration.Core
{
    internal interface IProxyGenerator
    {
        object CreateProxy(TreeNode owner, IProxyRepository proxyRepository);
    }
}
