using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using BRALADEX;
using Devices;
using Xunit;

public class DeviceTests
{
    private static async Task<(bool, string, string, Device, List<Device.ConnectEvent>)> Detect(string port)
    {
        List<Device.ConnectEvent> events = new List<Device.ConnectEvent>();
        var (success, message, detail, device) = await Device.DetecDevice(port, true, null, events.Add);
        return (success, message, detail, device, events);
    }

    [Theory]
    [InlineData("DetectNew", Model.MASTER_2, false, "BRALADEX MASTER 2", 1, 7, 3, 2)]
    [InlineData("DetectOlder", Model.MASTER_1, true, "BRALADEX MASTER 1", 1, 7, 0, 0)]
    [InlineData("DetectNoVersions", Model.NOR_OLD, false, "BRALADEX KZ", 1, 0, 0, 0)]
    public async Task DetectsController(string port, Model model, bool older, string name, int control, int firmware, int lite, int pcb)
    {
        using Controller controller = new Controller(port, (byte)model, 1, 7, 3, 2, older);
        var (success, message, _, device, events) = await Detect(port);
        Assert.True(success, message);
        Assert.Equal((model, name), (device.model, device.name));
        Assert.Equal((control, firmware, lite, pcb), (device.controlVersion, device.firmwareVersion, device.liteVersion, device.pcbVersion));
        Assert.Equal(new[] { Device.ConnectEvent.OpenPortSuccess, Device.ConnectEvent.VerifySuccess }, events);
    }

    [Fact]
    public async Task KeepsPortOpenWhenAsked()
    {
        using Controller controller = new Controller("DetectKeep", (byte)Model.MASTER_OLD, 1, 9, 0, 0, false);
        using SerialPort serial = new SerialPort();
        var (success, _, _, device) = await Device.DetecDevice("DetectKeep", false, serial);
        Assert.True(success);
        Assert.Equal(9, device.firmwareVersion);
        Assert.True(serial.IsOpen);
        (success, _, _, _) = await Device.DetecDevice("DetectKeep", false, serial);
        Assert.True(success);
    }

    [Theory]
    [InlineData("", "No response data from device.", "")]
    [InlineData("FF 03 05 01", "Wrong response data.", "FF 03 05 01")]
    [InlineData("FF 02 63 01 01 06 00 00", "Unsupported device, please update your software.", "response:FF 02 63 01 01 06 00 00")]
    [InlineData("FF 02 05 01", "Second respons error.", "FF 02 05 01")]
    [InlineData("FF 02 05 01 01 06", "Unsupport response data, please update your software.", "response:FF 02 05 01 01 06")]
    [InlineData("FF 02 05 01 02 06 00 00", "Unsupport response data, please update your software.", "response:FF 02 05 01 02 06 00 00")]
    [InlineData("FF 02 05 02 01 06 00 00", "Unsupport response data(control version not support), please update your software.", "response:FF 02 05 02 01 06 00 00")]
    public async Task RejectsReply(string reply, string expectedMessage, string expectedDetail)
    {
        string port = "Reply" + reply.Replace(" ", "");
        byte[] bytes = Convert.FromHexString(reply.Replace(" ", ""));
        Pty pty = null;
        using (pty = new Pty(port, _ => { if (bytes.Length > 0) pty.Write(bytes); }))
        {
            var (success, message, detail, device, events) = await Detect(port);
            Assert.False(success);
            Assert.Equal((expectedMessage, expectedDetail), (message, detail));
            Assert.Null(device);
            Assert.Equal(new[] { Device.ConnectEvent.OpenPortSuccess, Device.ConnectEvent.VerifyFailed }, events);
        }
    }

    [Fact]
    public async Task FailsOnMissingPort()
    {
        var (success, message, _, _, events) = await Detect("NoSuchPort");
        Assert.False(success);
        Assert.StartsWith("Open port failed.", message);
        Assert.Equal(new[] { Device.ConnectEvent.OpenPortFailed }, events);
    }

    [Fact]
    public void NamesModelsAndProfiles()
    {
        Assert.Equal("BRALADEX MASTER 2 Plus", new Device(Model.MASTER_2_Plus, 1, 2, 3, 4).name);
        Assert.Equal("BRALADEX FKZ", new Device(Model.LIT_OLD, 1, 0, 0, 0).name);
        Assert.Throws<Exception>(() => new Device((Model)99, 1, 0, 0, 0));
        Device virtualDevice = Device.CreatVirtualDevice();
        Assert.Equal((Model.MASTER_2, "BRALADEX MASTER 2"), (virtualDevice.model, virtualDevice.name));
        Assert.Equal(virtualDevice.maxWidth * virtualDevice.mmPerPixel, virtualDevice.maxWorkSize.Width, 3);
        Assert.Equal(new Size(2300, 2300), virtualDevice.maxPixelSize);
        Setting setting = new Setting { carvingTime = 30, pwmValue = 200, weakLevel = 1, senseLevel = 2, motorSpeed = 3, previewSpeed = 4 };
        Assert.Equal("carvingTime:30\r\npwmValue:200\r\nweakLevel:1\r\nsenseLevel:2\r\nmotorSpeed:3\r\npreviewSpeed:4", setting.ToString());
    }
}
