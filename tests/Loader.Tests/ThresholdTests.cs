/*
 * Calls the private static TryParse by reflection: a percent is divided by 100, and a plain number
 * is taken as it is.
 */
using System.Reflection;
using SolneRix.UI;
using Xunit;

namespace Loader.Tests
{
    public class ThresholdTests
    {
        [Fact]
        public void ThresholdFieldReadsAPercentAsARatio()
        {
            var tryParse = typeof(ThresholdEditorForm).GetMethod("TryParse", BindingFlags.NonPublic | BindingFlags.Static);
            // The second element is the out parameter, and Invoke writes the parsed value back
            // into it.
            var args = new object[] { "15%", 0.0 };
            Assert.True((bool)tryParse.Invoke(null, args));
            Assert.Equal(0.15, (double)args[1], 10);
            args = new object[] { "0.3", 0.0 };
            Assert.True((bool)tryParse.Invoke(null, args));
            Assert.Equal(0.3, (double)args[1], 10);
        }
    }
}
