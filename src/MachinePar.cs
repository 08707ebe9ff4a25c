/*
 * Holds the controller and PC endpoints and a wait time in one lazily created instance. Load reads
 * them from the "Setting" section of the ini file whose path SocketBus.Instance holds, and Save
 * writes them back there.
 */
namespace EsUpgrade {
    internal class MachinePar {
        static MachinePar _Instance = null;

        internal string SocketBusIP;
        internal int SocketBusPort;
        internal string PcIP;
        internal int PcPort;
        internal double waite_time;
        private MachinePar() {
        }
        internal static MachinePar Instance {
            get {
                if (_Instance == null) {
                    _Instance = new MachinePar();
                }
                return _Instance;
            }
        }
        internal void Load() {
            // SocketBus.FileName is assigned only in SocketBus.Open, so that call must come first
            // for Load or Save to reach the ini file.
            var socketBus = SocketBus.Instance;
            var iniFile = new IniFile();
            iniFile.FileName = socketBus.FileName;
            iniFile.Section = "Setting";
            SocketBusIP = iniFile.Read<string>("SocketBusIP", "10.0.0.3");
            SocketBusPort = iniFile.Read<int>("SocketBusPort", 60000);
            PcIP = iniFile.Read<string>("PcIP", "10.0.0.2");
            // These keys match Save's strings exactly, so a saved value is read back under the
            // same name.
            PcPort = iniFile.Read<int>(" PcPort", 60001);
            waite_time = iniFile.Read<double>(" waite_time", 30);
        }
        internal void Save() {
            var socketBus = SocketBus.Instance;
            var iniFile = new IniFile() { FileName = socketBus.FileName, Section = "Setting" };

            iniFile.Delete();
            iniFile.Write<string>("SocketBusIP", SocketBusIP);
            iniFile.Write<int>("SocketBusPort", SocketBusPort);
            iniFile.Write<string>("PcIP", PcIP);
            iniFile.Write<int>(" PcPort", PcPort);
            iniFile.Write<double>(" waite_time", waite_time);
        }
    }
}
