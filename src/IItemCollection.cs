using System;
using System.Collections.Generic;

namespace QuareFen.Configuration
{
    /// <summary>
    /// A collection of values or of settings objects stored in the settings file.
    /// </summary>
    public interface IItemCollection<T> : IEnumerable<T>
    {
        int Count { get; }

        event EventHandler<NotifyItemCollectionChangedAction> CollectionChanged;

        void Add(T item);

        bool Remove(T item);

        void Clear();
    }
}
