/*
 * Returns a resource string for a given key.
 */
namespace VisionExchangeApp.Models.Services
{
    public interface IResourceService
    {
        string GetString(string key);
    }
}
