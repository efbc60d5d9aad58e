/*
 * Internal helpers that return a cached default value for any type and run work on a
 * SynchronizationContext, with completion or failure exposed as a Task. The attribute classes at
 * the end are declared inside System namespaces, so code can use these compiler-recognized
 * attributes where the referenced framework does not supply them.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

#pragma warning disable RECS0165 // Asynchronous methods should return a Task instead of void

internal static class Extension
{
    static ConcurrentDictionary<Type, object> typeDefaults = new ConcurrentDictionary<Type, object>();

    // http://stackoverflow.com/questions/10838172/how-to-initialize-technically-a-default-value-for-a-specific-type
    public static object GetDefaultValue(this Type type)
    {
        // Reference types default to null, so only value types reach the cache.
        if (!type.IsValueType)
        {
            return null;
        }
        // Activator.CreateInstance on a value type yields its boxed default; for example,
        // typeof(int) gives a boxed 0, and later calls return that same cached object.
        return typeDefaults.GetOrAdd(type, Activator.CreateInstance);
    }

    public static Task PostAsync(this System.Threading.SynchronizationContext synchronizationContext, Action action)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<int>();
        // The task's int result is a placeholder. The task completes once the action has run on
        // the context, or it faults with the exception the action threw.
        synchronizationContext.Post(state =>
        {
            try
            {
                action();
                tcs.TrySetResult(1);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, null);

        return tcs.Task;
    }

    public static Task PostAsync(this System.Threading.SynchronizationContext synchronizationContext, Func<Task> asyncAction)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<int>();
        // The lambda is an async void callback, hence the disabled warning. The try/catch moves
        // each failure, including a null task from asyncAction, into the returned task.
        // ConfigureAwait(false) lets completion run off the context.
        synchronizationContext.Post(async state =>
        {
            try
            {
                await asyncAction().ConfigureAwait(false);
                tcs.TrySetResult(1);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, null);

        return tcs.Task;
    }
}

#pragma warning restore RECS0165 // Asynchronous methods should return a Task instead of void

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute
    {
        public ModuleInitializerAttribute() { }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class DoesNotReturnAttribute : Attribute
    {
        public DoesNotReturnAttribute() { }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    sealed class SetsRequiredMembersAttribute : Attribute
    {
    }
}
