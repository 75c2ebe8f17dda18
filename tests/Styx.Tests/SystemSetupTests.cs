/*
 * Checks that the system report keeps a header line for each section even when it is built without
 * WMI or registry data.
 */
using Com.Torbevex.Styx;
using Xunit;

namespace Styx.Tests
{
    public class SystemSetupTests
    {
        [Fact]
        public void ReportKeepsEachSectionWithoutWmiOrRegistry()
        {
            SystemSetup.PrepareSystemSetup();
            var report = SystemSetup.GetSystemSetup();
            foreach (var section in new[] { "Win32_ComputerSystem", "Win32_Processor", "Win32_OperatingSystem", "Win32_VideoController", "Win32_NetworkAdapter", "Win32_SoundDevice" })
            {
                // Each section header appears as " = name = " followed by a newline, even when the
                // section has no data.
                Assert.Contains(" = " + section + " = \n", report);
            }
        }
    }
}
