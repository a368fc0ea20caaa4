// The library's start: ports | detect PORT | flash PORT FILE [BAUD]
using System;
using System.Threading;
using BRALADEX;
using STC_ISP;
using Tool;

switch (args.Length > 0 ? args[0] : "")
{
    case "ports":
        SerialHelper.GetPortNameList().ForEach(Console.WriteLine);
        return 0;
    case "detect" when args.Length == 2:
        var (success, message, detail, device) = Device.DetecDevice(args[1], true, null, e => Console.WriteLine("event: " + e)).Result;
        Console.WriteLine("success: " + success + "\nmessage: " + message + "\ndetail: " + detail);
        if (device != null)
        {
            Console.WriteLine($"device: {device.name} ({device.model}) control {device.controlVersion} firmware {device.firmwareVersion} lite {device.liteVersion} pcb {device.pcbVersion}");
        }
        return success ? 0 : 1;
    case "flash" when args.Length >= 3:
        byte[] code = FileHelper.GetFileExtensionName(args[2]) == ".hex" ? ISP.LoadHexFile(args[2]) : ISP.LoadBinFile(args[2]);
        PrintingEvents events = new PrintingEvents();
        ISP isp = ISP.GetInstance();
        isp.Load(new IspConfig { portName = args[1], baudRate = args.Length > 3 ? int.Parse(args[3]) : 57600, code = code }, events);
        isp.Start();
        events.Done.Wait();
        return events.Result == IspResult.success ? 0 : 1;
    default:
        Console.Error.WriteLine("usage: ports | detect PORT | flash PORT FILE [BAUD]");
        return 2;
}

class PrintingEvents : Events
{
    public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
    public IspResult Result;

    public void OnInfoChange(string info) => Console.Write(info);

    public void OnProgressChange(int progress) => Console.WriteLine("progress: " + progress);

    public void OnStatusChange(IspResult result, FailReason reason)
    {
        Console.WriteLine("status: " + result + " " + reason);
        this.Result = result;
        this.Done.Set();
    }
}
