// Stand-in for QuareFen.Windows.Threading.IProcessRegistry, from the maker's threading library,
// which no registry serves. src only hands it on to KeyValueService and calls none of it.
namespace QuareFen.Windows.Threading
{
    public interface IProcessRegistry
    {
    }
}
