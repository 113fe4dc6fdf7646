using CALTADEX.CALVORIX.VersionControl;
using Xunit;

namespace CALTADEX.Tests.Client
{
    public class DSFileTests
    {
        // New project uploads a DS set with its image paths reduced to bare names; nothing else changes.
        [Fact]
        public void imagePathsAreRewrittenAndTheRestKept()
        {
            var text = "[DS]\r\nUNSEP_CHANNEL = C:\\scans\\red.tif\r\nGAIN=2\r\nSEP_CHANNEL=  D:\\b\\green.tif \r\nSEP_CHANNEL\r\n";
            var ds = new DSFile(text);
            Assert.Equal(2, ds.numImages);
            Assert.Equal("C:\\scans\\red.tif", ds[0]);
            for (var i = 0; i < ds.numImages; i++)
            {
                ds[i] = System.IO.Path.GetFileName(ds[i].Replace('\\', '/'));
            }
            Assert.Equal("[DS]\r\nUNSEP_CHANNEL = red.tif\r\nGAIN=2\r\nSEP_CHANNEL=  green.tif \r\nSEP_CHANNEL\r\n", ds.ToString());
        }
    }
}
