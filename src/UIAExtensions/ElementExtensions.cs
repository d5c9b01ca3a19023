/*
 * Joins an element's runtime id with dots, so {3, 7} becomes "3.7"; an entry that is not an int
 * makes Cast throw.
 */
using System.Linq;
using Interop.UIAutomation;

namespace UIAExtensions
{
    static class ElementExtensions
    {
        public static string GetRuntimeIDAsString(this IUIAutomationElement element)
        {
            return string.Join(".", element.GetRuntimeId().Cast<int>());
        }
    }
}
