using System.IO;
using Xunit;

namespace ComboAxe.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void LoaderLoadsThePluginFolderAndEveryFeatureIsPatched()
        {
            Assert.Contains("Combo Axe 1.0.3 loaded.", Host.Log);
            Assert.DoesNotContain("Could not patch", Host.Log);
        }
    }
}
