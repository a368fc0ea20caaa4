// Stand-in for the controller's STC microcontroller in its serial bootloader: parses the host's
// 46 B9 6A frames, answers in 46 B9 68 frames, keeps a 64 KB flash and option bytes, and
// tunes its clock by a simple oscillator model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Devices
{
    public class Chip : IDisposable
    {
        /// <summary>The oscillator: parameter p (0..255) and step s (0..3) give
        /// StartHz + (p + s / 4) * StepHz.</summary>
        private const double StartHz = 12000000, StepHz = 140625;
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 65536).ToArray();
        /// <summary>The end of the highest block written since the last erase.</summary>
        private int used;
        public byte[] Options;
        private double clockHz = 24019200;
        private bool helloSent;
        private readonly string imagePath;
        private readonly List<byte> received = new List<byte>();
        private readonly Pty pty;

        /// <summary>imagePath, when given, receives the used flash at each boot.</summary>
        public Chip(string portName, string imagePath = null)
        {
            this.imagePath = imagePath;
            this.pty = new Pty(portName, this.OnData);
        }

        private static double Oscillator(int p, int s) => StartHz + (p + s / 4.0) * StepHz;

        private void OnData(byte[] data)
        {
            this.received.AddRange(data);
            while (this.received.Count > 0)
            {
                if (this.received[0] != 0x46)
                {
                    // A probe between frames: the first 0x7F of a session gets the handshake.
                    if (this.received[0] == 0x7F && !this.helloSent)
                    {
                        this.helloSent = true;
                        byte[] hello = new byte[42];
                        hello[0] = 0x50;
                        int count = (int)Math.Round(this.clockHz / 57600);
                        (hello[13], hello[14]) = ((byte)(count >> 8), (byte)count);
                        this.Send(hello);
                    }
                    this.received.RemoveAt(0);
                    continue;
                }
                if (this.received.Count < 5 || this.received.Count < this.received[4] + 2)
                {
                    return;
                }
                byte[] frame = this.received.Take(this.received[4] + 2).ToArray();
                int sum = frame.Skip(2).Take(frame.Length - 5).Sum(b => b);
                if (frame[1] != 0xB9 || frame[2] != 0x6A || frame[^1] != 0x16 || frame[^3] * 256 + frame[^2] != (sum & 0xFFFF))
                {
                    this.received.RemoveAt(0);
                    continue;
                }
                this.received.RemoveRange(0, frame.Length);
                this.Handle(frame[5..^3]);
            }
        }

        private void Handle(byte[] p)
        {
            switch (p[0])
            {
                case 0x00 when p[1] == 0x02:
                    this.Send(new byte[] { 0x00, 0x02 }.Concat(Count(Oscillator(0, 0))).Concat(Count(Oscillator(128, 0))).ToArray());
                    break;
                case 0x00 when p[1] == 0x0C:
                    IEnumerable<byte> counts = Enumerable.Range(0, 12).SelectMany(i => Count(Oscillator(p[2 + 2 * i], p[3 + 2 * i])));
                    this.Send(new byte[] { 0x00, 0x0C }.Concat(counts).ToArray());
                    break;
                case 0x01:
                case 0x05:
                    this.Send(new byte[] { p[0] });
                    break;
                case 0x03:
                    Array.Fill(this.Flash, (byte)0xFF);
                    this.used = 0;
                    this.Send(new byte[8] { 0x03, 0, 0, 0, 0, 0, 0, 0 });
                    break;
                case 0x26:
                case 0x06:
                    this.Send(new byte[] { 0x06, 0x54 });
                    break;
                case 0x22:
                case 0x02:
                case 0xA2:
                case 0x82:
                    int address = p[1] * 256 + p[2];
                    Array.Copy(p, 5, this.Flash, address, 128);
                    this.used = Math.Max(this.used, address + 128);
                    this.Send(new byte[] { 0x02, 0x54 });
                    break;
                case 0x04:
                    this.Options = p;
                    this.clockHz = Oscillator(p[33], p[34]);
                    this.Send(new byte[] { 0x04, 0x54 });
                    break;
                case 0xFF:
                    this.helloSent = false;
                    if (this.imagePath != null)
                    {
                        File.WriteAllBytes(this.imagePath, this.Flash[..this.used]);
                    }
                    break;
            }
        }

        /// <summary>A clock as the bootloader counts it against the host's 57600 baud: Hz / 28800.</summary>
        private static byte[] Count(double hz)
        {
            int count = (int)Math.Round(hz / 28800);
            return new[] { (byte)(count >> 8), (byte)count };
        }

        /// <summary>46 B9 68 00, length (total minus 2), payload, 16-bit sum from byte 2, 16.</summary>
        private void Send(byte[] payload)
        {
            List<byte> frame = new List<byte> { 0x46, 0xB9, 0x68, 0x00, (byte)(payload.Length + 6) };
            frame.AddRange(payload);
            int sum = frame.Skip(2).Sum(b => b);
            frame.AddRange(new[] { (byte)(sum >> 8), (byte)sum, (byte)0x16 });
            this.pty.Write(frame.ToArray());
        }

        public void Dispose()
        {
            this.pty.Dispose();
        }
    }
}
