/*
 * Tests SocketBus, UdpSocketBus and MachinePar against a Controller stub that listens on loopback
 * port 47100 and is served from a background thread. Bus tests write a settings file that points
 * at the stub, open the bus and poll for FindDone. They then check what the bus read or what the
 * stub received. The remaining tests call OnRecv, MachinePar and CRC4_calc directly.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EsUpgrade.Stubs;
using Xunit;

// SocketBus, UdpSocketBus and MachinePar are singletons sharing one settings file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EsUpgrade.Tests {
    public class SocketBusTests {
        const int ControllerPort = 47100;
        // The file that SocketBus.Open names; the runner's start-up folder has no Machine folder of its own.
        static readonly string IniPath = Path.Combine(Directory.CreateDirectory(Application.StartupPath + "/Machine").FullName, "EsUpgrade.ini");

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every one. Removing a
        /// handler that was never added does nothing.
        /// </summary>
        public SocketBusTests() {
            // What an earlier Open left set.
            var udp = UdpSocketBus.Instance;
            udp.DataReceived -= SocketBus.Instance.OnRecv;
            udp.FindDone -= SocketBus.Instance.OnFind;
            udp.SocketBus_Ready = false;
            udp.ver_buf = new byte[200];
            SocketBus.Instance.FindDone = false;
        }

        static Controller StartController() {
            // Every identity field gets a distinct value, so each assertion can pass only from the
            // right field. The stub sends the version as Math.Round(4.5 * 10) = 45.
            var controller = new Controller() {
                Type = 'K', Version = 4.5, WorktableModel = 6, MachineNo = 78901234,
                ModelNo = 11, ModelSize = 12, PcbNo = 13, ScaleNo = new uint[] { 40000, 50000, 60000 }
            };
            controller.Open(ControllerPort);
            // The thread is a background one, so a Serve loop still running cannot keep the test
            // process alive. Close makes Receive throw, and Serve then returns.
            new Thread(controller.Serve) { IsBackground = true }.Start();
            return controller;
        }

        static void OpenBus(string waite_time = "3") {
            // The PC port is the controller port plus one, 47101. PcPort and waite_time are
            // written with a leading space, which IniFile treats as part of the key.
            File.WriteAllText(IniPath, "[Setting]\nSocketBusIP=127.0.0.1\nSocketBusPort=" + ControllerPort
                + "\nPcIP=127.0.0.1\n PcPort=" + (ControllerPort + 1) + "\n waite_time=" + waite_time + "\n");
            SocketBus.Instance.Open();
            // Allows up to 300 polls of 50 ms, 15 s in all, before the assertion fails.
            for (var i = 0; !SocketBus.Instance.FindDone && i < 300; i++) {
                Thread.Sleep(50);
            }
            Assert.True(SocketBus.Instance.FindDone);
        }

        static bool WaitReceived(Controller controller, string cmd) {
            // Polls up to 100 times at 10 ms for a command equal byte for byte to cmd. It takes
            // the lock because Serve adds to Received on its own thread.
            for (var i = 0; i < 100; i++) {
                lock (controller.Received) {
                    if (controller.Received.Any(c => c.SequenceEqual(Encoding.ASCII.GetBytes(cmd)))) {
                        return true;
                    }
                }
                Thread.Sleep(10);
            }
            return false;
        }

        [Fact]
        public void OpenFindsTheControllerAndReadsItsIdentity() {
            var controller = StartController();
            var bus = SocketBus.Instance;
            try {
                OpenBus();
                Assert.True(bus.IsReady);
                Assert.Equal('K', bus.ControllerType);
                Assert.Equal(4.5, bus.ControllerVer);
                Assert.Equal(6, bus.WorktableModel);
                Assert.Equal(78901234u, bus.MachineNo);
                Assert.Equal(new uint[] { 11, 12, 13 }, new[] { bus.ModelNo, bus.ModelSize, bus.PcbNo });
                Assert.Equal(new uint[] { 40000, 50000, 60000 }, bus.ScaleNo.Take(3));
            }
            finally {
                bus.Close();
                controller.Close();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithNoControllerFindDoneIsStillRaised(bool pcPortTaken) {
            // Binding 47101 first occupies the PC port named in the settings. Either way no stub
            // runs, so nothing answers and the search must still end.
            var taken = pcPortTaken ? new UdpClient(new IPEndPoint(IPAddress.Loopback, ControllerPort + 1)) : null;
            try {
                OpenBus("0.5");
                Assert.False(SocketBus.Instance.IsReady);
            }
            finally {
                SocketBus.Instance.Close();
                taken?.Close();
            }
        }

        [Fact]
        public void CloseSavesTheSettingsAndSendsGvc() {
            var controller = StartController();
            try {
                OpenBus();
                // The file is deleted before Close, so whatever Load reads afterwards can only
                // have been written by Close.
                File.Delete(IniPath);
                SocketBus.Instance.Close();
                Assert.True(WaitReceived(controller, "GVC"));
                MachinePar.Instance.Load();
                Assert.Equal(ControllerPort, MachinePar.Instance.SocketBusPort);
                Assert.Equal(ControllerPort + 1, MachinePar.Instance.PcPort);
                Assert.Equal(3, MachinePar.Instance.waite_time);
            }
            finally {
                controller.Close();
            }
        }

        [Fact]
        public void SendCmdWaitsForRespAndSendBufSendsOnce() {
            var controller = StartController();
            try {
                OpenBus();
                SocketBus.Instance.SendCmd(Encoding.ASCII.GetBytes("GT"));
                // This is checked as soon as SendCmd returns, so the flag must already be set by
                // then. The stub answers any command it does not know with RESP alone.
                Assert.True(UdpSocketBus.Instance.IsRecvCmdFalg);
                Assert.True(WaitReceived(controller, "GT"));
                UdpSocketBus.Instance.SendBuf(Encoding.ASCII.GetBytes("GB"));
                Assert.True(WaitReceived(controller, "GB"));
            }
            finally {
                SocketBus.Instance.Close();
                controller.Close();
            }
        }

        [Fact]
        public void OnRecvKeepsOnlyDataStrippedOfItsTag() {
            var bus = SocketBus.Instance;
            bus.OnRecv(Encoding.ASCII.GetBytes("DATAabcd"));
            bus.OnRecv(Encoding.ASCII.GetBytes("RESPwxyz"));
            bus.OnRecv(Encoding.ASCII.GetBytes("DATAw"));
            // Neither the RESP frame nor the one-byte DATA frame may change the first four bytes
            // left by the first DATA frame.
            Assert.Equal("abcd", Encoding.ASCII.GetString(bus.DataBuf, 0, 4));
        }

        [Fact]
        public void MachineParLoadAndSaveRoundTripTheSettingKeys() {
            var par = MachinePar.Instance;
            // Points at the same file as IniPath.
            SocketBus.Instance.FileName = Application.StartupPath + "\\Machine\\EsUpgrade.ini";
            // The only PcPort line sits under [Other], so the expected 60001 and 30 show that a
            // key missing from [Setting] is not read from another section.
            File.WriteAllText(IniPath, "[Other]\n PcPort=1\n[Setting]\nSocketBusIP=127.0.0.9\n");
            par.Load();
            Assert.Equal("127.0.0.9", par.SocketBusIP);
            Assert.Equal(60001, par.PcPort);
            Assert.Equal(30, par.waite_time);

            par.SocketBusPort = 47200;
            par.PcIP = "127.0.0.1";
            par.PcPort = 47201;
            par.waite_time = 2.5;
            par.Save();
            // Every field is cleared first, so the second Load proves each value came back from
            // the file.
            par.SocketBusIP = par.PcIP = null;
            par.SocketBusPort = par.PcPort = 0;
            par.waite_time = 0;
            par.Load();
            Assert.Equal(new object[] { "127.0.0.9", 47200, "127.0.0.1", 47201, 2.5 },
                new object[] { par.SocketBusIP, par.SocketBusPort, par.PcIP, par.PcPort, par.waite_time });
            // Save must keep the [Other] section at the top as it was. Carriage returns are
            // removed because WriteAllLines ends each line with Environment.NewLine.
            Assert.StartsWith("[Other]\n PcPort=1\n", File.ReadAllText(IniPath).Replace("\r", ""));
        }

        [Fact]
        public void Crc4CalcAppendsTheChecksumAndLeavesTheInput() {
            var input = new byte[] { 1, 2, 3 };
            var output = UdpSocketBus.Instance.CRC4_calc(input);
            Assert.Equal(new byte[] { 1, 2, 3 }, input);
            Assert.Equal(input, output.Take(3));
            Assert.Equal(4, output.Length);
            Assert.Equal(0x06, output[3]);
            // A frame with its checksum appended checks to zero.
            Assert.Equal(0, UdpSocketBus.Instance.CRC4_calc(output)[4]);
        }
    }
}
