/*
 * Gets ImageData for an account by name, and saves ImageData.
 */
namespace QuareFen.Configuration.LocalStorageSettings
{
    public interface IImageRepository
    {
        ImageData GetImage(string account);

        void SaveImage(ImageData data);
    }
}
