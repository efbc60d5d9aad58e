namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// Represents a thin data transfer object, grouping the cloud account, the local and the cloud recent files as a JSON string that contains the information see <see cref="RecentSettings.JsonData"/>.
    /// </summary>
    public record RecentData(string LocalRecents, string CloudRecents, string CloudFavorites);
}
