/*
 * Two checks on the SSP connector. One runs the launcher under Mono and expects exit code 0. The
 * other sets buffer counts through c_SSPConnectorManagerLib's static calls and reads back the
 * maximum data and stocked-event counts, per SSP index and overall, before and after CloseSSPList.
 */
using System.IO;
using SSPConnectorManagerLib;
using Xunit;
using static SSPConnector.Tests.TestSupport;

namespace SSPConnector.Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void Launcher_exits_0_when_the_connector_library_loads()
        {
            // The launcher runs from its net48 Debug output folder under the solution root, and
            // Run fails the test if it takes longer than 60 seconds.
            var dir = Path.Combine(Root, "004_SSPConnectorLauncher", "bin", "Debug", "net48");
            Assert.Equal(0, Run("mono", "SSPConnectorLauncher.exe", dir));
        }

        [Fact]
        public void Buffer_settings_come_back_per_SSP_and_overall_until_CloseSSPList()
        {
            var settings = new[] { new c_SSPSettingInfo(800, 100, 10), new c_SSPSettingInfo(1600, 100, 10) };
            for (var i = 0; i < settings.Length; i++)
            {
                c_SSPConnectorManagerLib.SetNumInternalRawDataBuffR(i, settings[i].NumInternalRawDataBuff);
            }
            c_SSPConnectorManagerLib.SetRawDataReceivedCallbackR(settings[0].NumDataAtOnce);

            Assert.Equal(800, c_SSPConnectorManagerLib.GetCurrentMaxNumData(0));
            Assert.Equal(1600, c_SSPConnectorManagerLib.GetCurrentMaxNumData());
            Assert.Equal(8, c_SSPConnectorManagerLib.GetCurrentMaxNumStockedEvent(0));
            Assert.Equal(16, c_SSPConnectorManagerLib.GetCurrentMaxNumStockedEvent());

            // Once the list is closed, the figures drop to 0 both for an index and overall.
            c_SSPConnectorManagerLib.CloseSSPList();
            Assert.Equal(0, c_SSPConnectorManagerLib.GetCurrentMaxNumData(1));
            Assert.Equal(0, c_SSPConnectorManagerLib.GetCurrentMaxNumStockedEvent());
        }
    }
}
