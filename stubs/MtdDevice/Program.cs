// Stand-in for the module (MTD), which these machines lack: it plays the module's TCP console on
// port 9101 and its UDP probe on port 55055, or its serial side, written from what the panel sends
// and expects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace MtdDevice
{
    /// <summary>
    /// MtdDevice.exe [serial] [name=value ...]: serial plays the serial side on standard input and
    /// output instead of the console and probe. Settings: address (127.0.0.1), model (the GC's name that the probe
    /// reports, 78XX GC), type (G4370A; one without 4370 plays a GC without the module), and the
    /// versions logic, ui, resource and fpga.
    /// </summary>
    static class Program
    {
        static readonly Dictionary<string, string> settings = new Dictionary<string, string>
        {
            { "address", "127.0.0.1" }, { "model", "78XX GC" }, { "type", "G4370A" },
            { "logic", "1.10" }, { "ui", "1.20" }, { "resource", "1.30" }, { "fpga", "1.40" },
        };

        public static string Setting(string name)
        {
            return settings[name];
        }

        static void Main(string[] args)
        {
            bool serial = args.Length > 0 && args[0] == "serial";
            foreach (string arg in args.Skip(serial ? 1 : 0))
            {
                string[] pair = arg.Split(new[] { '=' }, 2);
                if (pair.Length != 2 || !settings.ContainsKey(pair[0]))
                {
                    Console.Error.WriteLine("MtdDevice: unknown argument " + arg);
                    Environment.Exit(2);
                }
                settings[pair[0]] = pair[1];
            }
            if (serial)
            {
                SerialSide.Serve();
                return;
            }
            IPAddress address = IPAddress.Parse(Setting("address"));
            new Thread(() => Probe.Serve(address)) { IsBackground = true }.Start();
            ModuleConsole.Serve(address);
        }
    }
}
