using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class CooperationTests
    {
        /// <summary>
        /// The companion program's heartbeat: alive at offset 12, its time in Unix milliseconds at
        /// offset 16 of the shared state.
        /// </summary>
        private static void WriteCompanionHeartbeat(long unixMs)
        {
            using (MemoryMappedFile map = MemoryMappedFile.OpenExisting(@"Local\SyvatiaLink_SimhubPlugin_SwitchSharedMemory"))
            using (MemoryMappedViewAccessor view = map.CreateViewAccessor(0, 24))
            {
                view.Write(12, 1);
                view.Write(16, unixMs);
            }
        }

        private static SyvatiaSimhubPluginCooperation.SwitchState ReadNano(SyvatiaSimhubPluginCooperation cooperation)
        {
            return cooperation.ReadCsdNanoSwitches().Single(item => item.DeviceId == "nano-0042");
        }

        [Fact]
        public void RegisteredNanoIsReadBackSwitchedAndOwnedByTheHeartbeatRule()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SyvatiaSimhubPluginCooperation plugin = new SyvatiaSimhubPluginCooperation();
            SyvatiaSimhubPluginCooperation reader = new SyvatiaSimhubPluginCooperation();
            Assert.True(plugin.Open());
            Assert.True(reader.Open());
            MmfJpegUsbDevice.ConnectedDeviceInfo[] nano = { new MmfJpegUsbDevice.ConnectedDeviceInfo { DeviceId = "nano-0042", DeviceName = "CSD Nano" } };
            // A device registered and never switched goes offline once it leaves the list.
            Assert.True(plugin.RegisterCsdNanoDevices(nano));
            Assert.True(plugin.RegisterCsdNanoDevices(new MmfJpegUsbDevice.ConnectedDeviceInfo[0]));
            Assert.False(ReadNano(plugin).IsOnline);
            Assert.True(plugin.RegisterCsdNanoDevices(nano));

            SyvatiaSimhubPluginCooperation.SwitchState registered = ReadNano(plugin);
            Assert.True(registered.IsOnline);
            Assert.False(registered.IsEnabled);
            Assert.Equal("CSD Nano", registered.DeviceName);
            Assert.False(plugin.SetCsdNanoSwitchState("nano-0043", 1, false));
            // Ids compare trimmed and upper-cased.
            Assert.True(plugin.SetCsdNanoSwitchState(" NANO-0042 ", 1, false));
            Assert.Equal(1, ReadNano(plugin).UiState);
            Assert.Equal(SyvatiaSimhubPluginCooperation.AppSimhubPlugin, ReadNano(plugin).WriterId);

            // A live plug-in heartbeat wins over the companion's.
            WriteCompanionHeartbeat(now);
            plugin.UpdateSimhubHeartbeat();
            Assert.Equal(SyvatiaSimhubPluginCooperation.AppSimhubPlugin, ReadNano(plugin).Owner);
            // Disposing zeroes the plug-in heartbeat, so the companion owns the switch.
            plugin.Dispose();
            Assert.Equal(SyvatiaSimhubPluginCooperation.AppSyvatiaLink, ReadNano(reader).Owner);
            // A heartbeat 1500 ms old is dead, and a switch turned off has no owner either.
            WriteCompanionHeartbeat(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1500);
            Assert.Equal(SyvatiaSimhubPluginCooperation.AppNone, ReadNano(reader).Owner);
            WriteCompanionHeartbeat(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Assert.True(reader.SetCsdNanoSwitchState("nano-0042", 0, false));
            Assert.Equal(SyvatiaSimhubPluginCooperation.AppNone, ReadNano(reader).Owner);

            // Without it in the list, the device the plug-in registered goes offline.
            Assert.True(reader.RegisterCsdNanoDevices(new MmfJpegUsbDevice.ConnectedDeviceInfo[0]));
            Assert.False(ReadNano(reader).IsOnline);
            WriteCompanionHeartbeat(0);
            reader.Dispose();
        }
    }
}
