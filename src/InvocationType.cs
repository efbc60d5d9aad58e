/*
 * Which kind of proxy member a call reached, for IInvocation.
 */
namespace QuareFen.Configuration
{
    internal enum InvocationType
    {
        PropertyGet,
        PropertySet,
        Method,
        EventAdd,
        EventRemove
    }
}
