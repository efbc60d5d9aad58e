/*
 * The interceptor calls VerifyIsOpen before every property set and collection edit.
 */
namespace QuareFen.Configuration.Core
{
    internal interface ISettingsRoot
    {
        void VerifyIsOpen();
    }
}
