namespace QuareFen.Configuration
{
    /// <summary>
    /// Makes detached settings objects that can then be added to a collection.
    /// </summary>
    public interface IProxyFactory
    {
        T Create<T>() where T : class;
    }
}
