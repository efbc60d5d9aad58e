namespace QuareFen.Configuration.Core
{
    /// <summary>
    /// The tree nodes of detached proxies, found by the proxy.
    /// </summary>
    internal interface IProxyRepository
    {
        TreeNode FindBox(object instance);

        bool Remove(object instance);
    }
}
