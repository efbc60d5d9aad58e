/*
 * A mutable holder for one recent list's JSON text, which save actions edit.
 */
namespace QuareFen.Configuration.LocalStorageSettings
{
    public class RecentSettings
    {
        public string JsonData { get; set; }
    }
}
