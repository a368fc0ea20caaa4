// Stand-in plumbing for a device on a serial port: a pseudo-terminal whose slave is linked
// under the port name in the working directory (./COM3), since SerialPort opens its PortName
// as a path on Linux. The master side is the device; the slave is kept open here, so the link
// outlives the program under test closing its port.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Devices
{
    public class Pty : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private readonly int master, slave;
        private readonly string link;
        private readonly Thread reader;
        private volatile bool stopped;

        /// <summary>Calls onData with each run of bytes the port's user writes.</summary>
        public Pty(string portName, Action<byte[]> onData)
        {
            this.master = posix_openpt(O_RDWR | O_NOCTTY);
            if (this.master < 0 || grantpt(this.master) != 0 || unlockpt(this.master) != 0)
            {
                throw new IOException("no pseudo-terminal: " + Marshal.GetLastPInvokeErrorMessage());
            }
            string slavePath = Marshal.PtrToStringAnsi(ptsname(this.master));
            this.slave = open(slavePath, O_RDWR | O_NOCTTY);
            this.link = Path.GetFullPath(portName);
            File.Delete(this.link);
            File.CreateSymbolicLink(this.link, slavePath);
            this.reader = new Thread(() => this.Read(onData)) { IsBackground = true };
            this.reader.Start();
        }

        public void Write(byte[] data)
        {
            for (int done = 0; done < data.Length;)
            {
                int n = write(this.master, data[done..], data.Length - done);
                if (n < 0)
                {
                    throw new IOException("write failed: " + Marshal.GetLastPInvokeErrorMessage());
                }
                done += n;
            }
        }

        private void Read(Action<byte[]> onData)
        {
            byte[] buffer = new byte[4096];
            PollFd fd = new PollFd { fd = this.master, events = 1 };
            while (!this.stopped)
            {
                if (poll(ref fd, 1, 50) <= 0)
                {
                    continue;
                }
                int n = read(this.master, buffer, buffer.Length);
                if (n > 0)
                {
                    onData(buffer[..n]);
                }
            }
        }

        public void Dispose()
        {
            this.stopped = true;
            this.reader.Join();
            File.Delete(this.link);
            close(this.slave);
            close(this.master);
        }

        private struct PollFd
        {
            public int fd;
            public short events, revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
