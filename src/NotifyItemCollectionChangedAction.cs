/*
 * What a CollectionChanged event of IItemCollection reports: an item added or removed.
 */
namespace QuareFen.Configuration
{
    public enum NotifyItemCollectionChangedAction
    {
        Add,
        Remove
    }
}
