using System;
using System.IO;
using Tool;
using Xunit;

public class ToolTests
{
    [Fact]
    public void ChecksFiles()
    {
        Assert.True(FileHelper.CheckFileSum(new byte[] { 200, 100, 1 }, 301));
        Assert.False(FileHelper.CheckFileSum(new byte[] { 200, 100, 1 }, 45));
        Assert.Equal(".hex", FileHelper.GetFileExtensionName("FIRMWARE.HEX"));
        string path = Path.GetTempFileName();
        Assert.False(FileHelper.IsFileInUse(path));
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.True(FileHelper.IsFileInUse(path));
        }
        Assert.True(FileHelper.IsFileInUse(path + ".missing"));
    }

    [Fact]
    public void ListsControllerPorts()
    {
        Environment.SetEnvironmentVariable("PNP_ENTITIES", "USB-SERIAL CH340 (COM3);Intel(R) USB 3.0 eXtensible Host Controller;USB-SERIAL CH340 (COM12)");
        Assert.Equal(new[] { "COM3", "COM12" }, SerialHelper.GetPortNameList());
    }
}
