/*
 * Exercises device watching by creating and removing device folders under the bus folder while
 * recording every ElveRelStatusChanged value. One test expects autoconnect to open a newly created
 * SN1 and to report false once SN1 is removed. The other expects the notify-only setting to report
 * a new SN2 without opening it.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace VelneLin.Tests
{
    public class DeviceWatcherTests
    {
        [Fact]
        public void AutoconnectOpensAPluggedDeviceAndSeesItUnplugged()
        {
            using (Bus Bus = new Bus())
            {
                // Removing SN1 first leaves the bus empty, so creating it again counts as a plug
                // event.
                Directory.Delete(Bus.Device);
                List<bool> Changes = new List<bool>();
                Bus.ElveRel.ElveRelStatusChanged += Connected => { lock (Changes) Changes.Add(Connected); };
                Bus.ElveRel.AutoconnectElveRel = true;
                Assert.False(Bus.ElveRel.IsOpen());

                Directory.CreateDirectory(Bus.Device);
                Assert.True(Bus.Until(() => Changes.Contains(true) && Bus.ElveRel.IsOpen()));
                Assert.Equal("1.00", Bus.ElveRel.ElveRelVersionStr);

                Changes.Clear();
                Directory.Delete(Bus.Device, true);
                Assert.True(Bus.Until(() => Changes.Contains(false) && !Bus.ElveRel.IsOpen()));
            }
        }

        [Fact]
        public void NotifyAloneTellsOfAPluggedDeviceAndOpensNothing()
        {
            using (Bus Bus = new Bus())
            {
                List<bool> Changes = new List<bool>();
                Bus.ElveRel.ElveRelStatusChanged += Connected => { lock (Changes) Changes.Add(Connected); };
                Bus.ElveRel.NotifyElveRelAdded = true;
                string[] Serials, Descriptions;
                Assert.Equal(1, Bus.ElveRel.Initialize(out Serials, out Descriptions));

                // Clearing drops anything raised during Initialize, so only the arrival of SN2 can
                // satisfy the wait.
                Changes.Clear();
                Directory.CreateDirectory(Path.Combine(Bus.Folder, "SN2"));
                Assert.True(Bus.Until(() => Changes.Contains(true)));
                Assert.False(Bus.ElveRel.IsOpen());
            }
        }
    }
}
