/*
 * Gives access to a settings object of interface T: ReadOnly reads it, and writes go through the T
 * handed to the actions of Open and OpenAsync.
 */
using System;
using System.Threading.Tasks;

namespace QuareFen.Configuration
{
    public interface IJsonSettings<T> where T : class
    {
        bool IsOpen { get; }

        T ReadOnly { get; }

        void Open(Action<IProxyFactory, T> action);

        void Open(Action<T> action);

        Task OpenAsync(Action<T> action);

        Task OpenAsync(Action<IProxyFactory, T> action);

        void VerifyAccess();

        bool CheckAccess();
    }
}
