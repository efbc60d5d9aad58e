using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace QuareFen.Configuration.Core.Diff
{
    /// <summary>
    /// The change handlers of one proxy, and its step of the walk that takes a change of the memory
    /// store from the root proxy down to the proxy it concerns. The path's names, outermost first,
    /// are JSON names of properties and, under a collection, item uids; it ends with the changed
    /// property, or on a collection with Schema.CollectionChangedPathItem.
    /// </summary>
    internal sealed class ChangeEvents
    {
        private readonly TreeNode owner;
        /// <summary>
        /// The child nodes made so far; a property never read has no subscribers to tell.
        /// </summary>
        private readonly IEnumerable<TreeNode> childNodes;
        private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

        public ChangeEvents(TreeNode owner, IEnumerable<TreeNode> childNodes)
        {
            this.owner = owner;
            this.childNodes = childNodes;
        }

        public void AddHandler(string eventName, Delegate handler)
        {
            handlers[eventName] = Delegate.Combine(GetHandler(eventName), handler);
        }

        public void RemoveHandler(string eventName, Delegate handler)
        {
            handlers[eventName] = Delegate.Remove(GetHandler(eventName), handler);
        }

        /// <summary>
        /// Takes the path's name at this proxy's depth: raises the event here when the path ends
        /// here, else hands the change on to the proxy that the name leads to.
        /// </summary>
        public void Raise(object proxy, NotifyChangedEventArgs args)
        {
            var path = args.Path.ToArray();
            int depth = 0;
            for (var parent = owner.Parent; parent != null; parent = parent.Parent)
                depth++;

            if (depth >= path.Length)
                return;

            var name = path[depth];
            TreeNode next;
            if (owner is CollectionTreeNode collection)
            {
                if (name == Schema.CollectionChangedPathItem)
                {
                    var collectionChanged = (EventHandler<NotifyItemCollectionChangedAction>)GetHandler(nameof(IItemCollection<object>.CollectionChanged));
                    collectionChanged?.Invoke(proxy, args.Action);
                    return;
                }

                next = collection.FindElement(name);
            }
            else
            {
                next = childNodes.FirstOrDefault(child => (child.JsonName ?? child.Name) == name);
                if (next != null && depth == path.Length - 1)
                {
                    var propertyChanged = (PropertyChangedEventHandler)GetHandler(nameof(INotifyPropertyChanged.PropertyChanged));
                    propertyChanged?.Invoke(proxy, new PropertyChangedEventArgs(next.Name));
                    return;
                }
            }

            (next?.Instance as INotifyChangedPropagator)?.RaisePropertyChanged(args);
        }

        private Delegate GetHandler(string eventName)
        {
            handlers.TryGetValue(eventName, out var handler);
            return handler;
        }
    }
}
