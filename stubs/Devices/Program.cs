// Runs one device stand-in on a port name until stopped (Ctrl+C):
//   braladex PORT MODEL [FIRMWARE] [old]   an engraver controller, e.g. braladex COM3 MASTER_2
//   stc PORT IMAGE                         the STC chip; writes its flash to IMAGE at each boot
using System;
using System.Runtime.InteropServices;
using System.Threading;
using BRALADEX;
using Devices;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: braladex PORT MODEL [FIRMWARE] [old] | stc PORT IMAGE");
    return 2;
}
IDisposable device = args[0] == "stc"
    ? new Chip(args[1], args[2])
    : new Controller(args[1], (byte)Enum.Parse<Model>(args[2]), 1, args.Length > 3 && args[3] != "old" ? byte.Parse(args[3]) : (byte)6, 0, 0, args[^1] == "old");
using ManualResetEventSlim stop = new ManualResetEventSlim();
using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
Console.WriteLine(args[0] + " on ./" + args[1] + "; Ctrl+C stops it");
stop.Wait();
device.Dispose();
return 0;
