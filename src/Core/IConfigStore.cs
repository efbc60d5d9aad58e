/*
 * The memory store, addressed by IDynamicProperty: reads, writes, collection lengths, item uids by
 * index, and transactions.
 */
namespace QuareFen.Configuration.Core
{
    internal interface IConfigStore
    {
        bool CanRead { get; }

        bool CanWrite { get; }

        ITransaction BeginTransaction();

        int ReadLength(IDynamicProperty dynamicProperty);

        bool TryRead(IDynamicProperty dynamicProperty, out object value);

        bool TryReadUid(IDynamicProperty dynamicProperty, int index, out string value);

        void Write(IDynamicProperty dynamicProperty, object value, bool isNullable);
    }
}
