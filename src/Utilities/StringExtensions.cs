/*
 * IsEmpty is true for null and "", but false for " ".
 */
namespace Utilities
{
  static class StringExtensions
  {
    public static bool IsEmpty(this string s)
    {
      return string.IsNullOrEmpty(s);
    }
  }
}
