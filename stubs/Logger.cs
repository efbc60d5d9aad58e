// Stand-in for QuareFen.Core.Contracts.Interfaces.ILogger, from the maker's contracts library,
// which no registry serves. The caller implements it.
using System;

namespace QuareFen.Core.Contracts.Interfaces
{
    public interface ILogger
    {
        void LogError(string message, Exception exception);
    }
}
