using Interop.UIAutomation;
using UIAExtensions;

namespace Ace.Extensions
{
    // this exists soley for adding properties to the cache request
    // in order to avoid needing an already addres element when requesting a cached value
    // UIAListener references this class, not the other way around, and it should remain that way 
    static class CacheRequest
    {
        public static void AddProperties(this IUIAutomationCacheRequest cacheRequest, params UIAConstants.UIAPropertyID[] properties)
        {
            foreach (var property in properties)
            {
                int propertyID = (int)property;
                cacheRequest.AddProperty(propertyID);
            }
        }
    }
}
