/*
 * Reads an account's local recent, cloud recent and cloud favorite data as strings, or all
 * together as RecentData; each save takes an action that changes a RecentSettings.
 */
using System;

namespace QuareFen.Configuration.LocalStorageSettings
{
    public interface IRecentFilesRepository
    {
        string GetLocalRecentData(string account);

        string GetCloudRecentData(string account);

        string GetCloudFavoriteData(string account);

        RecentData GetAllData(string account);

        void SaveLocalRecentData(string account, Action<RecentSettings> action);

        void SaveCloudRecentData(string account, Action<RecentSettings> action);

        void SaveCloudFavoriteData(string account, Action<RecentSettings> action);
    }
}
