using System;

namespace QuareFen.Configuration
{
    /// <summary>
    /// One call on a proxy, handed to its interceptor.
    /// </summary>
    internal interface IInvocation
    {
        object ReturnValue { get; set; }

        InvocationType InvocationType { get; }

        object[] Arguments { get; }

        string MethodName { get; }

        Type DeclaringType { get; }

        object Proxy { get; }
    }
}
