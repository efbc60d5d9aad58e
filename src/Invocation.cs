/*
 * Immutable record of one intercepted call, built by the proxy base and passed to the interceptor;
 * ReturnValue is its only writable part.
 */
using System;

namespace QuareFen.Configuration
{
    class Invocation : IInvocation
    {
        public Invocation(InvocationType invocationType, object[] arguments, string methodName, object proxy, Type declaringType)
        {
            Guard.ArgumentIsNotNull(arguments);
            Guard.ArgumentIsNotNull(methodName);
            Guard.ArgumentIsNotNull(proxy);
            Guard.ArgumentIsNotNull(declaringType);

            this.InvocationType = invocationType;
            this.Arguments = arguments;
            this.MethodName = methodName;
            this.DeclaringType = declaringType;
            this.Proxy = proxy;
        }

        /// <summary>
        /// Stays null until the interceptor sets it; proxy getters and methods return this value.
        /// </summary>
        public object ReturnValue { get; set; }

        public InvocationType InvocationType { get; }

        public object[] Arguments { get; }

        public string MethodName { get; }

        public Type DeclaringType { get; }

        public object Proxy { get; }
    }
}
