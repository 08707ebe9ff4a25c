/*
 * Finds a controller over UDP and reads its identity data. SocketBus.Open loads endpoints from the
 * ini file, attaches its handlers to UdpSocketBus events and starts that transport. The transport
 * runs a receive loop, a discovery loop of broadcast SEIP packets and unicast GVMK requests, and a
 * watcher that raises FindDone once a VERS reply arrives or the wait time runs out. OnFind then
 * sends request-reply queries one at a time, matching each reply by polling DataBuf, which OnRecv
 * fills from DATA packets. Every outgoing packet carries a trailing check byte from CRC4_calc.
 */
using System;
using System.Threading.Tasks;

using System.Net;
using System.Net.Sockets;

using System.Windows.Forms;

using System.Threading;

namespace EsUpgrade {
    internal class SocketBus {
        internal string FileName;
        /// <summary>
        /// Reply mailbox shared across threads: OnRecv writes DATA payloads here from the receive
        /// task, the query methods poll its leading bytes for their echoed command header, and
        /// SendCmd zeroes the first 160 bytes first so an older reply cannot satisfy a new query.
        /// </summary>
        internal byte[] DataBuf = new byte[500];
        internal bool FindDone;
        internal static SocketBus _Instance = null;
        internal bool IsReady = false;
        internal char ControllerType;
        internal double ControllerVer;
        internal int WorktableModel = 0;
        internal uint MachineNo;
        internal uint ModelNo;
        internal uint ModelSize;
        internal uint PcbNo;
        internal uint[] ScaleNo = new uint[5];

        internal string SocketBusIP;
        internal int SocketBusPort;
        internal string PcIP;
        internal int PcPort;
        internal double waite_time;

        internal static SocketBus Instance {
            get {
                if (_Instance == null) {
                    _Instance = new SocketBus();
                }
                return _Instance;
            }
        }
        private SocketBus() {
        }
        internal void Open() {
            // Load must run before the transport opens because the endpoints come from the fields
            // it sets. The handlers are attached before Open so the FindDone raised by the started
            // tasks reaches OnFind. PcIP becomes the local bind address and SocketBusIP the remote
            // one.
            FileName = Application.StartupPath + "\\Machine\\EsUpgrade.ini";

            var DataTransPort = UdpSocketBus.Instance;

            Load();
            DataTransPort.DataReceived += OnRecv;
            DataTransPort.FindDone += OnFind;
            DataTransPort.Open(new IPEndPoint(IPAddress.Parse(PcIP), PcPort)
                , new IPEndPoint(IPAddress.Parse(SocketBusIP), SocketBusPort), waite_time);
        }
        internal void Close() {
            var DataTransPort = UdpSocketBus._Instance;

            // Settings are written before the transport closes; UdpSocketBus._Instance is used
            // directly, so Open must have run earlier.
            Save();
            DataTransPort.Close();
        }
        internal void OnFind() {
            var VerBuf = UdpSocketBus._Instance.VerBuf;

            // Runs on the watcher task after discovery ends, whether or not a device answered. A
            // usable reply needs at least 15 bytes starting VERS; byte 4 is the type and bytes 5-6
            // a version in tenths, e.g. 0x7B 0x00 on a little-endian host gives 123 / 10.0 = 12.3.
            IsReady = false;
            if (VerBuf.Length >= 15) {
                if (VerBuf[0] == (byte)'V' && VerBuf[1] == (byte)'E'
                    && VerBuf[2] == (byte)'R' && VerBuf[3] == (byte)'S') {
                    this.IsReady = true;

                    this.ControllerVer = BitConverter.ToUInt16(VerBuf, 5) / 10.0;
                    this.ControllerType = (char)VerBuf[4];
                }
            }
            // The queries run one after another because each reuses DataBuf; FindDone is set only
            // after they return, and also when no device was found.
            if (IsReady) {
                ReadParameters();
                GetMachineNo();
                GetNo(0);
                GetNo(1);
                GetNo(2);
            }
            FindDone = true;
        }
        internal void OnRecv(byte[] buf) {
            int len = buf.Length;

            // Only DATA packets of 6 or more bytes are kept and the 4-byte tag is dropped, so a
            // 10-byte packet fills DataBuf[0..5] and leaves the bytes after it untouched.
            if (len >= 6) {
                if (buf[0] == (byte)'D' && buf[1] == (byte)'A'
                    && buf[2] == (byte)'T' && buf[3] == (byte)'A') {
                    Array.Copy(buf, 4, DataBuf, 0, Math.Min(len - 4, DataBuf.Length));
                }
            }
        }
        internal void SendCmd(byte[] buf) {
            var DataTransPort = UdpSocketBus._Instance;

            // Clears the reply area, then blocks inside UdpSocketBus.SendCmd until its send task
            // reports done or about 500 ms pass.
            Array.Clear(DataBuf, 0, 160);
            DataTransPort.SendCmd(buf);
        }
        /* 读取机器编号 */
        private void GetMachineNo() {
            byte[] cmd = new byte[3];

            MachineNo = 0;
            ModelNo = 0;
            ModelSize = 0;
            PcbNo = 0;

            cmd[0] = (byte)'G'; cmd[1] = 22;
            cmd[2] = (byte)'a';
            // The reply echoes G, 22, a; bytes 3-6 hold the machine number and bytes 7, 8 and 9
            // the model, size and PCB values. Polling lasts 10 × 5 ms, so after about 50 ms with
            // no match all four stay 0.
            SendCmd(cmd);
            var done = false;
            for (int k = 0; !done && k < 10; k++) {
                Thread.Sleep(5);
                if (DataBuf[0] == (byte)'G' && DataBuf[1] == 22 && DataBuf[2] == (byte)'a') {
                    MachineNo = BitConverter.ToUInt32(DataBuf, 3);
                    ModelNo = DataBuf[7];
                    ModelSize = DataBuf[8];
                    PcbNo = DataBuf[9];
                    done = true;
                }
            }
        }
        private void GetNo(int axis) {
            byte[] cmd = new byte[4];
            // axis must be 0-3, as axisNames has four entries; ScaleNo[4] is never filled here.
            char[] axisNames = new char[] { 'X', 'Y', 'Z', 'I' };

            ScaleNo[axis] = 0;

            cmd[0] = (byte)'G'; cmd[1] = 200;
            cmd[2] = (byte)axisNames[axis];
            cmd[3] = (byte)'n';
            // The reply echoes the four command bytes and carries the value in bytes 4-7; on a 50
            // ms timeout ScaleNo[axis] stays 0.
            SendCmd(cmd);
            var done = false;
            for (int k = 0; !done && k < 10; k++) {
                Thread.Sleep(5);
                if (DataBuf[0] == (byte)'G' && DataBuf[1] == 200
                    && DataBuf[2] == (byte)axisNames[axis] && DataBuf[3] == (byte)'n') {
                    done = true;
                    ScaleNo[axis] = BitConverter.ToUInt32(DataBuf, 4);
                }
            }
        }
        private void ReadParameters() {
            var done = false;

            // Up to 3 attempts, each polling 200 × 50 ms, so a silent device holds this call for
            // about 30 s.
            for (int i = 0; !done && i < 3; i++) {
                // 读取参数
                var cmd = new byte[] { (byte)'p', (byte)'a', (byte)'r', (byte)'a' };
                SendCmd(cmd);

                done = false;
                for (int j = 0; !done && j < 200; j++) {
                    Thread.Sleep(50);
                    if (DataBuf[0] == (byte)'p' && DataBuf[1] == (byte)'a'
                        && DataBuf[2] == (byte)'r' && DataBuf[3] == (byte)'a') {
                        done = true;
                    }
                }
            }
            if (!done) {
                return;
            }
            // 开始解析参数
            // Only payload byte 5 is used. With no reply, WorktableModel keeps its previous value.
            WorktableModel = DataBuf[5];
        }
        private void Load() {
            var iniFile = new IniFile();
            iniFile.FileName = FileName;
            iniFile.Section = "Setting";
            // These fallback addresses differ from MachinePar.Load, and Save writes these fields
            // back on Close.
            SocketBusIP = iniFile.Read<string>("SocketBusIP", "192.168.0.55");
            SocketBusPort = iniFile.Read<int>("SocketBusPort", 60000);
            PcIP = iniFile.Read<string>("PcIP", "192.168.0.65");
            PcPort = iniFile.Read<int>(" PcPort", 60001);
            waite_time = iniFile.Read<double>(" waite_time", 30);
        }
        private void Save() {
            var iniFile = new IniFile() { FileName = FileName, Section = "Setting" };

            iniFile.Delete();
            iniFile.Write<string>("SocketBusIP", SocketBusIP);
            iniFile.Write<int>("SocketBusPort", SocketBusPort);
            iniFile.Write<string>("PcIP", PcIP);
            iniFile.Write<int>(" PcPort", PcPort);
            iniFile.Write<double>(" waite_time", waite_time);
        }
    }

    /// <summary>
    /// Owns the UDP socket and the flags through which its tasks and callers hand off state;
    /// SendCmd, Send and Recv coordinate only through these fields and sleep-polling.
    /// </summary>
    internal class UdpSocketBus {
        internal UdpClient udpSocket;
        internal IPEndPoint RemotePoint;
        internal IPEndPoint LocalPoint;
        internal double waite_time;
        internal bool IsRun;

        /// <summary>
        /// Set by Recv on the first VERS reply; it gates SendCmd and ends FindDoneThread's wait.
        /// Neither Open nor Close clears it, so later VERS replies are not copied into ver_buf.
        /// </summary>
        internal bool SocketBus_Ready = false;
        internal byte[] ver_buf = new byte[200];   // SocketBus返回的版本信息

        internal bool IsSendOk = false;
        internal bool IsRecvCmdFalg = false;
        internal bool IsVersOk = false;
        internal byte[] send_buf = new byte[200];
        internal int send_len = 0;

        internal static UdpSocketBus _Instance = null;

        internal event Action<byte[]> DataReceived;
        internal event Action FindDone;

        internal byte[] VerBuf {
            get {
                return ver_buf;
            }
        }

        internal static UdpSocketBus Instance {
            get {
                if (_Instance == null) {
                    _Instance = new UdpSocketBus();
                }
                return _Instance;
            }
        }

        private UdpSocketBus() {
            udpSocket = null;
        }
        internal void Open(IPEndPoint LocalPoint, IPEndPoint RemotePoint, double waite_time) {
            IsVersOk = false;

            this.LocalPoint = LocalPoint;
            this.RemotePoint = RemotePoint;
            this.waite_time = waite_time;

            try {
                // If binding fails, udpSocket stays null and only FindDoneThread starts; it skips
                // its wait and raises FindDone at once, so OnFind still runs and reports not
                // ready.
                if (udpSocket != null) {
                    udpSocket.Close();
                    udpSocket = null;
                }
            }
            catch {
            }

            try {
                udpSocket = new UdpClient(LocalPoint);
            }
            catch {
            }
            IsRun = true;
            Task.Run(FindDoneThread);
            if (udpSocket != null) {
                Task.Run(Recv);
                Task.Run(FindDevice);
            }
        }
        internal void Close() {
            IsVersOk = false;

            if (udpSocket != null) {
                // GVC goes out while IsRun is still true, since SendCmd sends only when IsRun and
                // SocketBus_Ready both hold; clearing IsRun afterwards ends the Recv loop.
                byte[] cmd = new byte[3] { (byte)'G', (byte)'V', (byte)'C' };

                SendCmd(cmd);
                udpSocket.Close();
            }
            IsRun = false;
            udpSocket = null;
        }
        internal void SendCmd(byte[] buf) {
            // Commands are dropped silently unless the transport runs and a device has answered.
            // Otherwise the Send task starts and this thread waits up to 100 × 5 ms for IsSendOk.
            buf = CRC4_calc(buf);

            if (IsRun) {
                if (SocketBus_Ready) {
                    IsSendOk = false;
                    IsRecvCmdFalg = false;
                    send_len = buf.Length;
                    Array.Copy(buf, 0, send_buf, 0, send_len);
                    Task.Run(Send);
                    for (int i = 0; !IsSendOk && i < 100 && IsRun; i++) {
                        Thread.Sleep(5);
                    }
                    IsSendOk = false;
                }
            }
        }
        internal void SendBuf(byte[] buf) {
            buf = CRC4_calc(buf);
            try {
                udpSocket.Send(buf, buf.Length, RemotePoint);
            }
            catch {
            }
        }
        internal void FindDevice() {
            // One round per 200 ms of wait time, rounded: 30 gives 30000 / 200 + 0.5 → 150 rounds.
            // Each round also sleeps 200 ms inside FindDeviceRun, so 150 rounds span about 60 s.
            int count = (int)(waite_time * 1000 / 200 + 0.5);

            if (count <= 0) {
                count = 1;
            }
            for (int i = 0; IsRun && !IsVersOk && i < count; i++) {
                FindDeviceRun();
                Thread.Sleep(200);
            }
        }
        internal void FindDeviceRun() {
            var buf = new byte[26];
            var IP = new byte[4];
            var pcIP = new byte[4];
            string[] strIP;

            IPEndPoint broadcast_point = new IPEndPoint(IPAddress.Parse("255.255.255.255"), RemotePoint.Port);

            /* 二进制解释
             * SEIP + 控制器IP + 控制器Port + PC机IP + PC机Port
             * + 标识(10字节) + 校验(1字节)
             */
            strIP = RemotePoint.Address.ToString().Split('.');
            if (strIP.Length == 4) {
                byte.TryParse(strIP[0], out IP[0]);
                byte.TryParse(strIP[1], out IP[1]);
                byte.TryParse(strIP[2], out IP[2]);
                byte.TryParse(strIP[3], out IP[3]);
            }
            strIP = LocalPoint.Address.ToString().Split('.');
            if (strIP.Length == 4) {
                // The PC address fills bytes 10-13; an unparsable part stays 0.
                byte.TryParse(strIP[0], out pcIP[0]);
                byte.TryParse(strIP[1], out pcIP[1]);
                byte.TryParse(strIP[2], out pcIP[2]);
                byte.TryParse(strIP[3], out pcIP[3]);
            }
            buf[0] = (byte)'S'; buf[1] = (byte)'E';
            buf[2] = (byte)'I'; buf[3] = (byte)'P';
            buf[4] = IP[0]; buf[5] = IP[1];
            buf[6] = IP[2]; buf[7] = IP[3];
            // Ports go low byte first: 60000 is 0xEA60, giving 0x60 then 0xEA.
            buf[8] = (byte)RemotePoint.Port;   // 采用小头模式发送数据
            buf[9] = (byte)(RemotePoint.Port >> 8);

            buf[10] = pcIP[0]; buf[11] = pcIP[1];
            buf[12] = pcIP[2]; buf[13] = pcIP[3];
            buf[14] = (byte)LocalPoint.Port;
            buf[15] = (byte)(LocalPoint.Port >> 8);

            buf[16] = (byte)'*'; buf[17] = (byte)'E';
            buf[18] = (byte)'a'; buf[19] = (byte)'s';
            buf[20] = (byte)'s'; buf[21] = (byte)'o';
            buf[22] = (byte)'n'; buf[23] = (byte)'%';
            buf[24] = (byte)'?'; buf[25] = (byte)'/';
            // 广播
            try {
                buf = CRC4_calc(buf);
                udpSocket.Send(buf, buf.Length, broadcast_point);
            }
            catch {
            }
            // After the broadcast, GVMK goes straight to the configured controller endpoint; send
            // errors are ignored and the next round retries.
            Thread.Sleep(100);
            try {
                buf = new byte[] { (byte)'G', (byte)'V', (byte)'M', (byte)'K' };
                buf = CRC4_calc(buf);
                udpSocket.Send(buf, buf.Length, RemotePoint);
            }
            catch {
            }
            Thread.Sleep(100);
        }
        internal void FindDoneThread() {
            int timeCount;
            int pollInterval = 10;
            // Waits up to waite_time × 1000 + 10 ms in 10 ms steps, so 30 gives 30010 ms. Once
            // ready it sleeps 300 ms more. FindDone is raised on readiness, timeout, Close or a
            // null socket alike.
            double time = waite_time * 1000 + pollInterval;

            if (udpSocket != null) {
                for (timeCount = (int)time; timeCount >= 0; timeCount -= pollInterval) {
                    Thread.Sleep(pollInterval);
                    if (!IsRun) {
                        break;
                    }
                    if (SocketBus_Ready) {
                        Thread.Sleep(300);
                        break;
                    }
                }
            }
            FindDone();
        }
        internal void Send() {
            // Resends every 5 ms, at most 20 times, until Recv sees RESP; IsSendOk is set even
            // when no acknowledgement came.
            for (int i = 0; !IsRecvCmdFalg && i < 20 && IsRun; i++) {
                try {
                    udpSocket.Send(send_buf, send_len, RemotePoint);
                }
                catch {
                }
                Thread.Sleep(5);
            }
            IsSendOk = true;
        }
        internal void Recv() {
            IPEndPoint remote_point = null;
            byte[] recvbuf = null;
            int recv_len = 0;

            while (IsRun) {
                try {
                    // Receive blocks; any exception, including the one from a closed socket,
                    // restarts the loop, which ends once IsRun is false.
                    recvbuf = udpSocket.Receive(ref remote_point);
                }
                catch {
                    continue;
                }
                recv_len = recvbuf == null ? 0 : recvbuf.Length;

                // Only packets of 4 or more bytes from exactly RemotePoint (address and port) are
                // handled. DataReceived gets every such packet, VERS and RESP included, after the
                // flags are updated.
                if (remote_point != null && remote_point.Equals(RemotePoint) && recv_len >= 4) {
                    // 接收到 RESP 命令应答
                    if (recv_len >= 4 && recvbuf[0] == (byte)'R' && recvbuf[1] == (byte)'E'
                        && recvbuf[2] == (byte)'S' && recvbuf[3] == (byte)'P') {
                        IsRecvCmdFalg = true;
                    }

                    // 接收到 VERS 版本信息
                    if (!SocketBus_Ready && recv_len >= 4 && recvbuf[0] == (byte)'V' && recvbuf[1] == (byte)'E'
                        && recvbuf[2] == (byte)'R' && recvbuf[3] == (byte)'S') {
                        IsVersOk = true;
                        SocketBus_Ready = true;
                        ver_buf = new byte[recv_len];
                        Array.Copy(recvbuf, 0, ver_buf, 0, recv_len);
                    }
                    DataReceived(recvbuf);
                }
            }
        }
        internal byte[] CRC4_calc(byte[] buf) {
            // Appends one check byte computed LSB first: start at 0xFF, xor in each byte, then per
            // bit shift right and xor 0x15 when a 1 fell out. An empty buffer yields just 0xFF,
            // the single byte 0x01 gives 0x1C, and any non-empty input gives a value below 0x20.
            var ret = new byte[buf.Length + 1];
            byte InputByte = 0xFF;

            Array.Copy(buf, 0, ret, 0, buf.Length);
            for (int j = 0; j < buf.Length; j++) {
                InputByte ^= buf[j];
                for (int i = 0; i < 8; i++) {
                    byte Flag = (byte)(InputByte & 0x01);
                    InputByte >>= 1;
                    if (Flag != 0)
                        InputByte ^= 0x15;
                }
            }
            ret[buf.Length] = InputByte;
            return ret;
        }
    }
}
