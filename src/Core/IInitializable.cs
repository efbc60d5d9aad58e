/*
 * Pairs an Initialize call with an IsInitialized flag.
 */
namespace QuareFen.Configuration.Core
{
    internal interface IInitializable
    {
        bool IsInitialized { get; }

        void Initialize();
    }
}
