/*
 * Looks up localized strings by key in the generated Resources table.
 */
using VisionExchangeApp.Properties;

namespace VisionExchangeApp.Services
{
    using VisionExchangeApp.Models.Services;

    public class ResourceService : IResourceService
    {
        public string GetString(string key)
        {
            // A null key returns an empty string instead of reaching GetString, which rejects
            // null.
            if (key == null)
            {
                return "";
            }
            return Resources.ResourceManager.GetString(key);
        }
    }
}
