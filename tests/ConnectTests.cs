using EzConnectMobile.Stubs;
using EzConnectMobileForms;
using Xunit;

namespace EzConnectMobile.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ScanAndConnectLoadsThePanelsSettings()
        {
            var t = new TestApp();
            t.Connect(0, "123456");
            var status = t.Tab<StatusPageTablet>();
            Assert.Equal("1001", TestApp.Text(status, "labelControlBoardID"));
            Assert.Equal("1.05", TestApp.Text(status, "labelPanelRelease"));
            Assert.Equal("15 in", TestApp.Text(status, "labelLevelHeight"));
        }
    }
}
