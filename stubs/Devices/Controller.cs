// Stand-in for an engraver controller: answers the detect query FF 09 5A A5 from its model byte
// and versions, the way Device.DetecDevice reads the reply.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Devices
{
    public class Controller : IDisposable
    {
        private static readonly byte[] Query = { 0xFF, 0x09, 0x5A, 0xA5 };
        private static readonly byte[] SecondQuery = { 0xFF, 0xAA, 0x08, 0x01, 0x01, 0x5A, 0xA5, 0x55 };
        private readonly byte model, control, firmware, lite, pcb;
        /// <summary>An older controller answers in 4 bytes and tells its firmware on a second query.</summary>
        private readonly bool older;
        private readonly List<byte> received = new List<byte>();
        private readonly Pty pty;

        public Controller(string portName, byte model, byte control, byte firmware, byte lite, byte pcb, bool older)
        {
            (this.model, this.control, this.firmware, this.lite, this.pcb, this.older) = (model, control, firmware, lite, pcb, older);
            this.pty = new Pty(portName, this.OnData);
        }

        private void OnData(byte[] data)
        {
            this.received.AddRange(data);
            if (this.Take(SecondQuery))
            {
                this.pty.Write(new byte[] { 0xFF, 0xAA, 0x09, 0x01, this.control, 0x5A, 0xA5, this.firmware, 0x55 });
            }
            if (!this.Take(Query))
            {
                return;
            }
            if (this.model == 1 || this.model == 11 || this.model == 13)
            {
                this.pty.Write(new byte[] { 0xFF, 0x02, this.model, 0x00 });
            }
            else if (this.model == 14)
            {
                this.pty.Write(new byte[] { 0xFF, 0x02, this.model, this.firmware });
            }
            else if (this.older)
            {
                this.pty.Write(new byte[] { 0xFF, 0x02, this.model, this.control });
            }
            else
            {
                this.pty.Write(new byte[] { 0xFF, 0x02, this.model, this.control, 0x01, this.firmware, this.lite, this.pcb });
            }
        }

        /// <summary>Whether the bytes received end with the command; if so they are consumed.</summary>
        private bool Take(byte[] command)
        {
            if (this.received.Count < command.Length || !this.received.Skip(this.received.Count - command.Length).SequenceEqual(command))
            {
                return false;
            }
            this.received.Clear();
            return true;
        }

        public void Dispose()
        {
            this.pty.Dispose();
        }
    }
}
