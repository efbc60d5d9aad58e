/*
 * Base for interface proxies. Each property get or set, event add or remove, and method call
 * becomes an Invocation that carries the kind, name, arguments, declaring type and the proxy
 * itself, and is handed to the interceptor. Getters and methods return whatever the interceptor
 * stored in ReturnValue during Intercept, and null if it stored nothing. Change notifications
 * raised through INotifyChangedPropagator take the same route as ordinary method calls.
 */
using System;
using QuareFen.Configuration.Core;
using QuareFen.Configuration.Core.Box;

namespace QuareFen.Configuration
{
    public abstract class InterfaceProxyBase : INotifyChangedPropagator
    {
        static readonly Type notifyChangedPropagatorType = typeof(INotifyChangedPropagator);
        /// <summary>
        /// One empty array is reused for every call without arguments, so no array is allocated per
        /// such invocation.
        /// </summary>
        static readonly object[] noArguments = new object[0];

        readonly InterfaceInterceptor interfaceInterceptor;

        protected InterfaceProxyBase(InterfaceInterceptor interfaceInterceptor)
        {
            this.interfaceInterceptor = interfaceInterceptor;
        }

        protected void InvokePropertySetter(string methodName, object value, Type declaringType)
        {
            var invocation = new Invocation(InvocationType.PropertySet, new object[] { value }, methodName, this, declaringType);
            this.interfaceInterceptor.Intercept(invocation);
        }

        protected object InvokePropertyGetter(string methodName, Type declaringType)
        {
            var invocation = new Invocation(InvocationType.PropertyGet, noArguments, methodName, this, declaringType);
            this.interfaceInterceptor.Intercept(invocation);

            return invocation.ReturnValue;
        }

        protected void InvokeEventAdd(string methodName, object value, Type declaringType)
        {
            this.InvokeEvent(methodName, value, declaringType, InvocationType.EventAdd);
        }

        protected void InvokeEventRemove(string methodName, object value, Type declaringType)
        {
            this.InvokeEvent(methodName, value, declaringType, InvocationType.EventRemove);
        }

        protected object InvokeMethod(string methodName, object[] arguments, Type declaringType)
        {
            Guard.ArgumentIsNotNull(declaringType);

            // Invocation checks its argument array for null, so callers such as Clear or
            // GetEnumerator that pass null get the shared empty array instead.
            if (arguments == null)
            {
                arguments = noArguments;
            }

            var invocation = new Invocation(InvocationType.Method, arguments, methodName, this, declaringType);

            this.interfaceInterceptor.Intercept(invocation);

            return invocation.ReturnValue;
        }

        void InvokeEvent(string methodName, object value, Type declaringType, InvocationType invocationType)
        {
            // Add and remove both pass the handler as the single argument; only the invocation
            // kind tells them apart.
            var invocation = new Invocation(invocationType, new object[] { value }, methodName, this, declaringType);
            this.interfaceInterceptor.Intercept(invocation);
        }

        void INotifyChangedPropagator.RaisePropertyChanged(NotifyChangedEventArgs args)
        {
            // instead of constructing a reflected MethodInfo and caching it to invoke it on this instance, use our proxy infrastructure

            var invocation = new Invocation(InvocationType.Method, new object[] { args }, nameof(INotifyChangedPropagator.RaisePropertyChanged), this, notifyChangedPropagatorType);
            this.interfaceInterceptor.Intercept(invocation);
        }
    }
}
