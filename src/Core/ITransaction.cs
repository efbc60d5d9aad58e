/*
 * A disposable store transaction that can be committed, reporting a bool, or rolled back.
 */
using System;

namespace QuareFen.Configuration.Core
{
    internal interface ITransaction : IDisposable
    {
        bool Commit();

        void Rollback();
    }
}
