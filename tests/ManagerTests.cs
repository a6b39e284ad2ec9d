/*
 * Tests the static managers against two camera stubs that run in this process on loopback (UDP
 * 37021 and 37022, HTTP 18081 and 18082). The stubs are started by the static fields, and logs and
 * storage go to a fresh temporary folder set up in the static constructor. The discovery test
 * probes each stub by its own address; the other device tests build a PTZDevice by hand with
 * Device and call DeviceManager directly. All tests share the stubs and the folder, so values such
 * as LastCommand and the log contents are checked right after the action that sets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using CameraStub;
using Garsafen.PTZAssistant.Entities;
using Garsafen.PTZAssistant.Managers;
using Garsafen.PTZAssistant.Onvif;
using Xunit;

namespace Garsafen.PTZAssistant.Tests
{
    // i manager sono statici: una sola classe, i test girano uno alla volta
    public class ManagerTests
    {
        /// <summary>
        /// A new folder for each run, so files left by earlier runs cannot be read back, for
        /// example a settings file that would already exist.
        /// </summary>
        static readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ptz-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// Field initializers run before the static constructor body, so the stubs are listening
        /// before any test; the fixed ports have to be free.
        /// </summary>
        static readonly Camera first = new Camera(37021, 18081, "Acme", "tt:Wiper|On", "tt:IRLamp|Auto");
        static readonly Camera second = new Camera(37022, 18082, "Other", "tt:Wiper|Off");

        static ManagerTests()
        {
            LogManager.Init(folder);
            StorageManager.Init(folder);
        }

        static PTZDevice Device(int httpPort)
        {
            return new PTZDevice { IP = "127.0.0.1", Uri = "http://127.0.0.1:" + httpPort + "/onvif/device_service", ConnectorType = "Onvif" };
        }

        static string Log()
        {
            // FileShare.ReadWrite allows reading the log while LogManager may still hold it open
            // for writing.
            using (var stream = new FileStream(Path.Combine(folder, "logs.dat"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void RunDiscoversEachCameraOnce()
        {
            var discovery = new DiscoveryManager();
            int changes = 0;
            discovery.StateChanged += (s, e) => Interlocked.Increment(ref changes);
            // 37022 is probed twice: three runs must raise StateChanged three times but leave only
            // two devices. Each run waits up to 50 × 100 ms = 5 s for the counter to rise by one;
            // Interlocked is used because the handler may run on the listening thread.
            foreach (int port in new[] { 37021, 37022, 37022 })
            {
                int expected = changes + 1;
                OnvifConnector.DiscoveryAddress = "127.0.0.1:" + port;
                discovery.Run();
                for (int i = 0; i < 50 && changes < expected; i++)
                {
                    Thread.Sleep(100);
                }
            }
            Assert.Equal(3, changes);
            // Sorted, because the devices may come back in any order.
            Assert.Equal(new[] { Device(18081).Uri, Device(18082).Uri }, discovery.Devices.Select(x => x.Uri).OrderBy(x => x));
            Assert.All(discovery.Devices, x => Assert.Equal("127.0.0.1", x.IP));
        }

        [Fact]
        public void PingFillsManufacturerAndRefreshes()
        {
            var device = Device(18081);
            bool refreshed = false;
            device.Changed += (s, e) => refreshed = true;
            // The test expects Ping to set IsOn, to fill Manufacturer from GetDeviceInformation,
            // and to raise Changed.
            DeviceManager.Ping(device);
            Assert.True(device.IsOn);
            Assert.Equal("Acme", device.Manufacturer);
            Assert.True(refreshed);
        }

        [Fact]
        public void StoppedCameraPingsFalseAndFreesItsIP()
        {
            // The camera is started and then disposed, so nothing listens on 18083 any more and
            // its ping must fail without setting Manufacturer.
            new Camera(37023, 18083, "Gone").Dispose();
            var stopped = Device(18083);
            DeviceManager.Ping(stopped);
            Assert.False(stopped.IsOn);
            Assert.Null(stopped.Manufacturer);

            var running = Device(18081);
            DeviceManager.Ping(running);
            Assert.True(running.IsOn);
        }

        [Fact]
        public void GetCommandsListsTheCameraCommands()
        {
            // The expected order is the order of the stub's constructor arguments.
            Assert.Equal(new[] { "tt:Wiper|On", "tt:IRLamp|Auto" }, DeviceManager.GetCommands(Device(18081)).Select(x => x.Command));
        }

        [Fact]
        public void ExecuteSendsTheCommand()
        {
            var device = Device(18082);
            DeviceManager.Execute(device, new AuxiliaryCommand { Command = "tt:Wiper|Off" });
            // second is the stub on port 18082. The single entry expected in AuxiliaryCommands
            // matches its one command.
            Assert.Equal("tt:Wiper|Off", second.LastCommand);
            Assert.Single(device.AuxiliaryCommands);
        }

        [Fact]
        public void UnknownCommandIsLoggedNotThrown()
        {
            // The stub answers an unknown command with a Fault that echoes its arguments; Execute
            // must not throw, and that text must reach the log.
            DeviceManager.Execute(Device(18082), new AuxiliaryCommand { Command = "tt:Lamp|Blink" });
            Assert.Contains("tt:Lamp|Blink", Log());
        }

        [Fact]
        public void DevicesAreKeptEncryptedAndImported()
        {
            var device = Device(18081);
            device.IsOn = true;
            device.Manufacturer = "Acme";
            device.AuxiliaryCommands = new[] { new AuxiliaryCommand { Command = "tt:Wiper|On" } };
            StorageManager.SaveDevices(new[] { device });
            string copy = Path.Combine(folder, "import.dat");
            File.Copy(Path.Combine(folder, StorageManager.DeviceFileName), copy);
            // The name "Acme" is absent from the saved text, so the file is not plain;
            // ReadDevices(copy) checks reading from another path.
            Assert.DoesNotContain("Acme", File.ReadAllText(copy));

            foreach (var devices in new[] { StorageManager.ReadDevices(), StorageManager.ReadDevices(copy) })
            {
                var read = Assert.Single(devices);
                Assert.Equal(device.Uri, read.Uri);
                Assert.Equal("Acme", read.Manufacturer);
                // IsOn and AuxiliaryCommands come back as false and null, so the test expects them
                // not to be kept.
                Assert.False(read.IsOn);
                Assert.Null(read.AuxiliaryCommands);
            }
        }

        [Fact]
        public void SettingsAreNewWithoutFileThenSaved()
        {
            Assert.NotNull(StorageManager.ReadSettings());
            StorageManager.SaveSettings(StorageManager.ReadSettings());
            // Settings with no members are saved as "{}" once decrypted.
            Assert.Equal("{}", EncryptManager.Decrypt(File.ReadAllText(Path.Combine(folder, StorageManager.SettingsFileName))));
            Assert.NotNull(StorageManager.ReadSettings());
        }

        [Fact]
        public void EncryptRoundTripsAndRefusesForeignText()
        {
            Assert.Equal("città", EncryptManager.Decrypt(EncryptManager.Encrypt("città")));
            string own = EncryptManager.Encrypt("città", "ALTRACHIAVE");
            Assert.NotEqual(EncryptManager.Encrypt("città"), own);
            Assert.Equal("città", EncryptManager.Decrypt(own, "ALTRACHIAVE"));
            // Text that Encrypt did not produce decrypts to an empty string rather than throwing.
            Assert.Equal("", EncryptManager.Decrypt("testo in chiaro"));
            // The well-known MD5 of "abc", expected in uppercase hex.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", new EncryptManager().CalculateMD5Hash("abc"));
        }

        [Fact]
        public void WriteReachesLogFile()
        {
            LogManager.Write("prova di log");
            Assert.Contains("prova di log", Log());
        }

        [Fact]
        public void XmlIsSavedAndReadBack()
        {
            string path = Path.Combine(folder, "lista.xml");
            XmlManager.Save<List<string>>(path, new List<string> { "uno", "due" });
            Assert.Equal(new[] { "uno", "due" }, XmlManager.Get<List<string>>(path));
            // A missing file gives an empty list, not null or an exception.
            Assert.Empty(XmlManager.Get<List<string>>(Path.Combine(folder, "manca.xml")));
        }
    }
}
