/*
 * Checks CRC32.Compute on null, empty and sample strings, and History's ordering, duplicate
 * handling and capacity.
 */
using System.Linq;
using Utilities;
using Xunit;

namespace Ace.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void CRC32GivesZeroForNothingAndOneValueForEachString()
        {
            Assert.Equal(0, CRC32.Compute(null));
            Assert.Equal(0, CRC32.Compute(""));
            Assert.Equal(CRC32.Compute("42.7"), CRC32.Compute("42.7"));
            Assert.NotEqual(0, CRC32.Compute("42.7"));
            Assert.NotEqual(CRC32.Compute("42.7"), CRC32.Compute("42.8"));
        }

        [Fact]
        public void HistoryKeepsTheNewestItemsFirstWithoutDuplicates()
        {
            var history = new History<string>(3);
            foreach (string item in new[] { "a", "b", "c", "b", "d" })
            {
                history.Add(item);
            }

            // Tracing the adds with a capacity of 3: a gives [a], then b gives [b,a], then c gives
            // [c,b,a]. Adding b again moves it to the front as [b,c,a], and adding d pushes out
            // the oldest item, a, leaving [d,b,c].
            Assert.Equal(new[] { "d", "b", "c" }, history.Cast<string>());
        }
    }
}
