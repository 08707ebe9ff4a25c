/*
 * Console entry point. It opens the controller bus, then loads and prints the connection settings.
 * It waits for the controller search to end, prints the controller's identity or a no-answer line,
 * and closes the bus.
 */
using System;
using System.Threading;

namespace EsUpgrade {
    static class Program {
        static void Main() {
            var socketBus = SocketBus.Instance;
            var machinePar = MachinePar.Instance;

            socketBus.Open();
            machinePar.Load();
            Console.WriteLine("Controller: {0}:{1}", machinePar.SocketBusIP, machinePar.SocketBusPort);
            Console.WriteLine("PC: {0}:{1}", machinePar.PcIP, machinePar.PcPort);
            Console.WriteLine("Wait time: {0} s", machinePar.waite_time);
            // Polls every 50 ms with no limit of its own, so the program moves on only once
            // FindDone is set.
            while (!socketBus.FindDone) {
                Thread.Sleep(50);
            }
            if (socketBus.IsReady) {
                Console.WriteLine("Controller type: {0}", socketBus.ControllerType);
                Console.WriteLine("Controller version: {0}", socketBus.ControllerVer);
                Console.WriteLine("Worktable model: {0}", socketBus.WorktableModel);
                Console.WriteLine("Machine number: {0}", socketBus.MachineNo);
                Console.WriteLine("Model number: {0}", socketBus.ModelNo);
                Console.WriteLine("Model size: {0}", socketBus.ModelSize);
                Console.WriteLine("PCB number: {0}", socketBus.PcbNo);
                // Only the first three ScaleNo entries are printed, as X, Y and Z.
                Console.WriteLine("Scale numbers X/Y/Z: {0}/{1}/{2}", socketBus.ScaleNo[0], socketBus.ScaleNo[1], socketBus.ScaleNo[2]);
            }
            else {
                Console.WriteLine("No controller answered.");
            }
            socketBus.Close();
        }
    }
}
