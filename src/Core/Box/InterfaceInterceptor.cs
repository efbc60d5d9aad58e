/*
 * Serves as the single entry point for one proxy's calls, dispatched on InvocationType. Reads go
 * to owner.Reader, or to the item count when the owner is a collection. Writes and collection
 * edits first call settingsRoot.VerifyIsOpen, and event subscriptions are kept in ChangeEvents.
 * Calls on INotifyChangedPropagator continue the change walk through ChangeEvents.Raise. Child
 * nodes are made on a property's first use and cached by name, and ChangeEvents is handed the same
 * dictionary's Values, so it sees every child added later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuareFen.Configuration.Core.Diff;

namespace QuareFen.Configuration.Core.Box
{
    /// <summary>
    /// Turns the calls on one proxy into calls on its tree node: property reads and writes on a
    /// settings object, the members of IItemCollection&lt;T&gt; on a collection, and the proxy's
    /// change events. Writes are allowed only inside Open/OpenAsync.
    /// </summary>
    public sealed class InterfaceInterceptor
    {
        /// <summary>
        /// Used both to look up the property list for child nodes and to name the interface in
        /// NotSupportedException messages.
        /// </summary>
        private readonly Type interfaceType;
        private readonly TreeNode owner;
        private readonly IProxyGenerator proxyGenerator;
        private readonly IProxyRepository proxyRepository;
        private readonly ITypeInfoProvider typeInfoProvider;
        private readonly ISettingsRoot settingsRoot;
        /// <summary>
        /// A property's node is made on its first use and kept, by the name the proxy passes.
        /// </summary>
        private readonly Dictionary<string, TreeNode> childNodes = new Dictionary<string, TreeNode>();
        private readonly ChangeEvents changeEvents;

        internal InterfaceInterceptor(Type interfaceType, TreeNode owner, IProxyGenerator proxyGenerator,
            IProxyRepository proxyRepository, ITypeInfoProvider typeInfoProvider, ISettingsRoot settingsRoot)
        {
            this.interfaceType = interfaceType;
            this.owner = owner;
            this.proxyGenerator = proxyGenerator;
            this.proxyRepository = proxyRepository;
            this.typeInfoProvider = typeInfoProvider;
            this.settingsRoot = settingsRoot;
            // Dictionary.Values is a live view, so nodes added by GetChildNode later are visible
            // to ChangeEvents without passing them again.
            this.changeEvents = new ChangeEvents(owner, childNodes.Values);
        }

        internal void Intercept(IInvocation invocation)
        {
            switch (invocation.InvocationType)
            {
                case InvocationType.PropertyGet:
                    // On a collection node any property read returns its length, which is what
                    // Count reads.
                    invocation.ReturnValue = owner is CollectionTreeNode collection
                        ? collection.ReadLength()
                        : owner.Reader.Read(GetChildNode(invocation.MethodName));
                    break;
                case InvocationType.PropertySet:
                    // Checked before writing so nothing reaches the store outside Open.
                    settingsRoot.VerifyIsOpen();
                    owner.Writer.Write(GetChildNode(invocation.MethodName), invocation.Arguments[0]);
                    break;
                case InvocationType.EventAdd:
                    changeEvents.AddHandler(invocation.MethodName, (Delegate)invocation.Arguments[0]);
                    break;
                case InvocationType.EventRemove:
                    changeEvents.RemoveHandler(invocation.MethodName, (Delegate)invocation.Arguments[0]);
                    break;
                // This guarded case must come before the general Method case. Otherwise
                // RaisePropertyChanged would be treated as a collection method and end in
                // NotSupportedException.
                case InvocationType.Method when invocation.DeclaringType == typeof(INotifyChangedPropagator):
                    changeEvents.Raise(invocation.Proxy, (NotifyChangedEventArgs)invocation.Arguments[0]);
                    break;
                case InvocationType.Method:
                    // Any other method is taken as a collection call, so the owner must be a
                    // CollectionTreeNode or the cast throws.
                    invocation.ReturnValue = InvokeCollectionMethod((CollectionTreeNode)owner, invocation);
                    break;
            }
        }

        private object InvokeCollectionMethod(CollectionTreeNode collection, IInvocation invocation)
        {
            switch (invocation.MethodName)
            {
                case nameof(IItemCollection<object>.GetEnumerator):
                    // Reading needs no open check, so enumeration works on ReadOnly too.
                    return collection.CreateDynamicEnumerator();
                case nameof(IItemCollection<object>.Add):
                    settingsRoot.VerifyIsOpen();
                    collection.AddItem(invocation.Arguments[0]);
                    return null;
                case nameof(IItemCollection<object>.Remove):
                    settingsRoot.VerifyIsOpen();
                    // The result of collection.Remove is returned as the proxy call's result.
                    return collection.Remove(invocation.Arguments[0]);
                case nameof(IItemCollection<object>.Clear):
                    settingsRoot.VerifyIsOpen();
                    collection.RemoveAllItems();
                    return null;
                default:
                    // Collection members other than GetEnumerator, Add, Remove and Clear are not
                    // handled.
                    throw new NotSupportedException($"{interfaceType.Name}.{invocation.MethodName} is not supported");
            }
        }

        private TreeNode GetChildNode(string propertyName)
        {
            if (!childNodes.TryGetValue(propertyName, out var childNode))
            {
                // First throws if the proxy passes a name its GetPropertyInfo list does not
                // contain.
                var propertyInfo = typeInfoProvider.GetPropertyInfo(interfaceType).First(p => p.Name == propertyName);
                childNode = TreeNodeFactory.CreateNode(propertyName, owner, typeInfoProvider.GetTypeInfo(propertyInfo.Type),
                    proxyGenerator, proxyRepository, typeInfoProvider);
                // The JSON name and default are copied once, when the node is created.
                childNode.JsonName = propertyInfo.JsonName;
                childNode.DefaultValueOverride = propertyInfo.DefaultValue;
                childNodes.Add(propertyName, childNode);
            }

            return childNode;
        }
    }
}
