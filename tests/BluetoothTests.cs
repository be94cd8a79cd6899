using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GestionBluetooth;
using Xunit;
using static WindowsApplication3.Tests.TestData;

namespace WindowsApplication3.Tests
{
    public class BluetoothTests
    {
        static readonly Guid Hid = new Guid("00001124-0000-1000-8000-00805F9B34FB");

        static List<BluetoothPeriph.BluetoothDeviceInfo> Search()
        {
            BluetoothPeriphListe liste = new BluetoothPeriph(IntPtr.Zero, 1).ListePeriph;
            return Enumerable.Range(0, liste.Count).Select(i => liste[i]).ToList();
        }

        [Fact]
        public void AdapterIsReadAndNoRadioGivesEmptyValues()
        {
            Devices(Radio);
            BluetoothMat mat = new BluetoothMat();
            Assert.Equal("PC-SALON", mat.SzName);
            Assert.Equal(0x001A7DDA7113UL, mat.Address);
            Assert.Equal("00-1A-7D-DA-71-13", mat.MacAdresse);
            Assert.Equal(0x20010CU, mat.UlClassOfDevice);
            Assert.Equal(10, mat.Manufacturer);
            Assert.Equal(4096, mat.LmpSubversion);
            Assert.NotEqual(IntPtr.Zero, mat.MatHandle);

            Devices("device 0019FD4A2B01 002504 - " + Wiimote);
            mat = new BluetoothMat();
            Assert.Null(mat.SzName);
            Assert.Equal(0UL, mat.Address);
            Assert.Equal(IntPtr.Zero, mat.MatHandle);
        }

        [Fact]
        public void DiscoveryListsTheDevicesInACopy()
        {
            Devices(Radio, "device 00000A1B2C3D 002504 - " + Wiimote, "device 00025B0A1B2C 240404 cra Casque audio");
            BluetoothPeriph periph = new BluetoothPeriph(new BluetoothMat().MatHandle, 10);
            BluetoothPeriphListe liste = periph.ListePeriph;

            Assert.Equal(2, liste.Count);
            Assert.Equal(Wiimote, liste[0].szName);
            Assert.Equal("00-00-0A-1B-2C-3D", liste[0].MacAdresse);
            Assert.False(liste[0].fRemembered);
            Assert.Equal("Casque audio", liste[1].szName);
            Assert.True(liste[1].fConnected && liste[1].fRemembered && liste[1].fAuthenticated);
            Assert.InRange(liste[0].StLastSeen, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            liste.Liste.Clear();
            Assert.Equal(2, periph.ListePeriph.Count);
        }

        [Fact]
        public void DatesNeverSetOrInvalidGiveTheDefaultDate()
        {
            BluetoothPeriph.BluetoothDeviceInfo info = new BluetoothPeriph.BluetoothDeviceInfo();
            info.stLastSeen = new BluetoothPeriph.SystemTime { year = 2026, month = 13, day = 1 };
            Assert.Equal(new DateTime(), info.StLastSeen);
            Assert.Equal(new DateTime(), info.StLastUsed);
        }

        [Fact]
        public void ConnectingEnablesTheServiceAndRefreshesTheEntry()
        {
            Devices(Radio, "device 0019FD4A2B01 002504 - " + Wiimote);
            BluetoothPeriph periph = new BluetoothPeriph(IntPtr.Zero, 1);
            Assert.Equal(new DateTime(), periph.ListePeriph[0].StLastUsed);

            periph.ConnecterPeripherique(IntPtr.Zero, periph.ListePeriph[0], Hid);

            Assert.True(periph.ListePeriph[0].fConnected);
            Assert.True(periph.ListePeriph[0].fRemembered);
            Assert.InRange(periph.ListePeriph[0].StLastUsed, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public void RemovingForgetsTheDeviceAndDropsIt()
        {
            Devices(Radio, "device 0017AB3C4D03 002504 ra " + Wiimote, "device 00025B0A1B2C 240404 cra Casque audio");
            BluetoothPeriph periph = new BluetoothPeriph(IntPtr.Zero, 1);

            periph.DeconnecterPeripherique(IntPtr.Zero, periph.ListePeriph[0]);

            Assert.Equal(1, periph.ListePeriph.Count);
            Assert.Equal("Casque audio", periph.ListePeriph[0].szName);
            Assert.False(Search().Single(d => d.szName == Wiimote).fRemembered);
        }

        [Fact]
        public void WiiMotesArePairedAfterTheIdleRememberedOnesAreForgotten()
        {
            Devices(Radio, "device 0019FD4A2B01 002504 - " + Wiimote, "device 0017AB3C4D03 002504 ra " + Wiimote,
                "device 0017AB3C4D04 002504 ra " + Wiimote, "device 00025B0A1B2C 240404 r Casque audio");
            WiiMoteConnection connection = new WiiMoteConnection();
            int? raised = null;
            connection.WiiMoteConnectionChanged += (sender, e) => raised = e.NbWiiMoteConnected;

            AnswerPrompt(DialogResult.OK);
            connection.Connect();

            List<BluetoothPeriph.BluetoothDeviceInfo> devices = Search();
            Assert.All(devices.Where(d => d.szName == Wiimote), d => Assert.True(d.fConnected && d.fRemembered));
            BluetoothPeriph.BluetoothDeviceInfo casque = devices.Single(d => d.szName == "Casque audio");
            Assert.True(casque.fRemembered && !casque.fConnected);
            Assert.Equal(3, raised);
        }

        [Fact]
        public void CancelledPromptConnectsNothing()
        {
            Devices(Radio, "device 0019FD4A2B01 002504 - " + Wiimote);
            WiiMoteConnection connection = new WiiMoteConnection();
            int? raised = null;
            connection.WiiMoteConnectionChanged += (sender, e) => raised = e.NbWiiMoteConnected;

            AnswerPrompt(DialogResult.Cancel);
            connection.Connect();

            Assert.False(Search().Single().fConnected);
            Assert.Equal(0, raised);
        }

        [Fact]
        public void DisconnectForgetsEveryWiiMote()
        {
            Devices(Radio, "device 0019FD4A2B01 002504 cra " + Wiimote, "device 0017AB3C4D03 002504 ra " + Wiimote,
                "device 00025B0A1B2C 240404 cra Casque audio");
            WiiMoteConnection connection = new WiiMoteConnection();
            int? raised = null;
            connection.WiiMoteConnectionChanged += (sender, e) => raised = e.NbWiiMoteConnected;

            connection.Disconnect();

            List<BluetoothPeriph.BluetoothDeviceInfo> devices = Search();
            Assert.All(devices.Where(d => d.szName == Wiimote), d => Assert.False(d.fConnected || d.fRemembered));
            Assert.True(devices.Single(d => d.szName == "Casque audio").fConnected);
            Assert.Equal(0, raised);
        }
    }
}
