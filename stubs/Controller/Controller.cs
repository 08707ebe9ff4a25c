// Stand-in for the embedded motion controller, a device that can't be had here. It answers
// EsUpgrade's UDP commands on 127.0.0.1 with the identity given on its command line:
// port type version worktable machine model size pcb scaleX scaleY scaleZ.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EsUpgrade.Stubs {
    internal class Controller {
        internal char Type;
        internal double Version;
        internal byte WorktableModel;
        internal uint MachineNo;
        internal byte ModelNo;
        internal byte ModelSize;
        internal byte PcbNo;
        internal uint[] ScaleNo;
        // Every command received, its checksum byte dropped.
        internal List<byte[]> Received = new List<byte[]>();
        internal UdpClient udpSocket;

        static void Main(string[] args) {
            var values = args.Concat(new[] { "60000", "E", "12.3", "1", "1001", "2", "3", "4", "1000", "2000", "3000" }
                .Skip(args.Length)).ToArray();
            var controller = new Controller() {
                Type = values[1][0], Version = double.Parse(values[2], CultureInfo.InvariantCulture),
                WorktableModel = byte.Parse(values[3]), MachineNo = uint.Parse(values[4]),
                ModelNo = byte.Parse(values[5]), ModelSize = byte.Parse(values[6]), PcbNo = byte.Parse(values[7]),
                ScaleNo = new[] { uint.Parse(values[8]), uint.Parse(values[9]), uint.Parse(values[10]) }
            };

            controller.Open(int.Parse(values[0]));
            controller.Serve();
        }
        internal void Open(int port) {
            udpSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }
        internal void Close() {
            udpSocket.Close();
        }
        // Answers each datagram to where it came from, until Close.
        internal void Serve() {
            while (true) {
                IPEndPoint from = null;
                byte[] buf;

                try {
                    buf = udpSocket.Receive(ref from);
                }
                catch {
                    return;
                }
                var cmd = buf.Take(buf.Length - 1).ToArray();
                lock (Received) {
                    Received.Add(cmd);
                }
                foreach (var reply in Answer(cmd)) {
                    udpSocket.Send(reply, reply.Length, from);
                }
            }
        }
        internal IEnumerable<byte[]> Answer(byte[] cmd) {
            var tag = Encoding.ASCII.GetString(cmd, 0, Math.Min(cmd.Length, 4));

            if (tag == "SEIP") {
                yield break;
            }
            if (tag == "GVMK") {
                var vers = Tagged("VERS", new byte[11]);
                vers[4] = (byte)Type;
                BitConverter.GetBytes((ushort)Math.Round(Version * 10)).CopyTo(vers, 5);
                yield return vers;
                yield break;
            }
            yield return Encoding.ASCII.GetBytes("RESP");
            if (tag == "para") {
                yield return Tagged("DATA", cmd.Concat(new byte[] { 0, WorktableModel }).ToArray());
            }
            else if (cmd.Length == 3 && cmd[0] == 'G' && cmd[1] == 22 && cmd[2] == 'a') {
                yield return Tagged("DATA", cmd.Concat(BitConverter.GetBytes(MachineNo))
                    .Concat(new byte[] { ModelNo, ModelSize, PcbNo }).ToArray());
            }
            else if (cmd.Length == 4 && cmd[0] == 'G' && cmd[1] == 200 && cmd[3] == 'n' && "XYZ".IndexOf((char)cmd[2]) >= 0) {
                yield return Tagged("DATA", cmd.Concat(BitConverter.GetBytes(ScaleNo["XYZ".IndexOf((char)cmd[2])])).ToArray());
            }
        }
        static byte[] Tagged(string tag, byte[] payload) {
            return Encoding.ASCII.GetBytes(tag).Concat(payload).ToArray();
        }
    }
}
