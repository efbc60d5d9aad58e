/*
 * Implements the item collection interface as a proxy. Every member passes its name, its arguments
 * and the declaring interface type to the base class, and the interceptor supplied at construction
 * decides the behaviour and the result.
 */
using System;
using System.Linq;
using System.Collections;
using QuareFen.Configuration.Core;
using QuareFen.Configuration.Core.Box;
using System.Collections.Generic;

namespace QuareFen.Configuration
{
    public sealed class IItemCollectionImpl<T> : InterfaceProxyBase, IItemCollection<T>
    {
        public IItemCollectionImpl(InterfaceInterceptor interfaceInterceptor) : base(interfaceInterceptor) { }

        /// <summary>
        /// The unboxing cast throws if the interceptor leaves the return value null; the bool cast
        /// in Remove does the same.
        /// </summary>
        public int Count => (int)this.InvokePropertyGetter(nameof(IItemCollection<T>.Count), typeof(IItemCollection<T>));

        public event EventHandler<NotifyItemCollectionChangedAction> CollectionChanged
        {
            add => InvokeEventAdd(nameof(CollectionChanged), value, typeof(IItemCollection<T>));

            remove => InvokeEventRemove(nameof(CollectionChanged), value, typeof(IItemCollection<T>));
        }

        public void Add(T item)
        {
            InvokeMethod(nameof(IItemCollection<T>.Add), new object[] { item }, typeof(IItemCollection<T>));
        }

        public void Clear()
        {
            InvokeMethod(nameof(IItemCollection<T>.Clear), null, typeof(IItemCollection<T>));
        }

        public IEnumerator<T> GetEnumerator()
        {
            return (IEnumerator<T>)InvokeMethod(nameof(IItemCollection<T>.GetEnumerator), null, typeof(IItemCollection<T>));
        }

        public bool Remove(T item)
        {
            return (bool)InvokeMethod(nameof(IItemCollection<T>.Remove), new object[] { item }, typeof(IItemCollection<T>));
        }

        /// <summary>
        /// Delegates to the generic enumerator, so both enumeration paths reach the interceptor
        /// through the same GetEnumerator call.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Always returns an empty sequence, so no property descriptions are reported for this
        /// proxy.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetPropertyInfo()
        {
            return Enumerable.Empty<PropertyInfo>();
        }
    }
}
