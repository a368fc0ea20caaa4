/*
 * Drives a serial in-system programming session through a fixed chain of request and reply frames.
 * GetInstance creates the single ISP and its port, and Load cuts the key, code and EEPROM images
 * into addressed block commands. Start opens the port and repeatedly sends a detection byte until
 * the target answers. From then on, serialPort_DataReceived assembles each reply frame and hands
 * it to decode, which reports through Events, sends the next command with Send_CMD and restarts a
 * timeout. The steps run detect, frequency range, tuning, baud change, unlock, erase, key blocks,
 * code blocks, hardware options and run, and Dispose stops everything on success, failure or
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Tool;

namespace STC_ISP
{
    public class ISP
    {
        /// <summary>
        /// Moves from detecting (set by Start) to atisp (after the detection reply) and back to
        /// idle on success, failure or Dispose. The timeout fails the session only while the status
        /// is atisp.
        /// </summary>
        public Status status;
        private List<byte[]> keyData = new List<byte[]>();
        private List<byte[]> codeData = new List<byte[]>();
        private static ISP isp;
        private Events events;
        private IspConfig config;
        private SerialPort serialPort;
        private TimerTask TimerTaskTips;
        private TimerTask TimerTaskIspTimeOut;
        private KeepRunningTask runningTask0x7F;
        private KeepRunningTask runningTask0xFE;
        /// <summary>
        /// Index of the next key or code block to send. Start resets both to 0, and decode advances
        /// them as blocks go out.
        /// </summary>
        private int keyIndex1;
        private int codeIndex1;
        /// <summary>
        /// Command payloads that Send_CMD wraps in a frame. decode patches CMD_SETFREQ,
        /// CMD_HARDOPTION and CMD_REHELLO in place, and because the instance is shared, those
        /// values stay between sessions.
        /// </summary>
        private byte[] CMD_GET_START_AND_CENTER_FREQ;
        private byte[] CMD_SETFREQ;
        private byte[] CMD_REHELLO;
        private byte[] CMD_UNLOCK;
        private byte[] CMD_ERASER;
        private byte[] CMD_HARDOPTION;
        private byte[] CMD_RUN;
        /// <summary>
        /// Receive buffer that gathers bytes across DataReceived events until a whole frame is
        /// present.
        /// </summary>
        private List<byte> dataR;
        private ISP()
        {
            this.CMD_GET_START_AND_CENTER_FREQ = new byte[]
            {
            0,
            2,
            0,
            0,
            128,
            0
            };
            this.CMD_SETFREQ = new byte[]
            {
            0,
            12,
            137,
            0,
            138,
            1,
            139,
            2,
            140,
            3,
            128,
            0,
            142,
            1,
            143,
            2,
            144,
            3,
            145,
            0,
            146,
            1,
            147,
            2,
            148,
            3
            };
            this.CMD_REHELLO = new byte[]
            {
            1,
            0,
            0,
            byte.MaxValue,
            248,
            1,
            139,
            129
            };
            this.CMD_UNLOCK = new byte[]
            {
            5,
            0,
            0,
            90,
            165
            };
            this.CMD_ERASER = new byte[]
            {
            3,
            0,
            0,
            90,
            165
            };
            this.CMD_HARDOPTION = new byte[]
            {
            4,
            0,
            0,
            90,
            165,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            0,
            byte.MaxValue,
            byte.MaxValue,
            0,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            0,
            byte.MaxValue,
            61,
            9,
            0,
            0,
            143,
            1,
            1,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            byte.MaxValue,
            135,
            191,
            247,
            byte.MaxValue
            };
            this.CMD_RUN = new byte[]
            {
            byte.MaxValue
            };
            this.dataR = new List<byte>();
        }

        /// <summary>
        /// Creates the shared instance on the first call and attaches the receive handler once, so
        /// later calls return the same object and port. Even parity is set here and used for all
        /// framed traffic.
        /// </summary>
        public static ISP GetInstance()
        {
            
            if (ISP.isp == null)
            {
                ISP.isp = new ISP();
                isp.serialPort = new SerialPort();
                isp.serialPort.DataReceived += new SerialDataReceivedEventHandler(isp.serialPort_DataReceived);
                isp.serialPort.DtrEnable = true;
                isp.serialPort.Parity = Parity.Even;
            }
            return ISP.isp;
        }

        /// <summary>
        /// Rebuilds the block lists from config and must run before Start, which reads config and
        /// events. A key is cut into four 64-byte blocks, so 256 key bytes are read. Code is padded
        /// with 255 to a multiple of 512 and cut into 128-byte blocks. EEPROM blocks are appended
        /// after the code blocks, so decode sends them in the same run.
        /// </summary>
        public void Load(IspConfig config, Events events)
        {
            this.events = events;
            this.config = config;
            this.keyData.Clear();
            this.codeData.Clear();
            if (this.config.key != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    byte[] array = new byte[69];
                    // Only the first key block gets the distinct leading byte. Bytes 1 and 2 hold
                    // the block offset high and low; e.g. block 3 gives 192, sent as 0, 192.
                    array[0] = (byte)((i == 0) ? 38 : 6);
                    array[1] = (byte)(i * 64 / 256);
                    array[2] = (byte)(i * 64 % 256);
                    array[3] = 90;
                    array[4] = 165;
                    Array.Copy(this.config.key, i * 64, array, 5, 64);
                    this.keyData.Add(array);
                }
            }
            if (this.config.code != null)
            {
                if (config.code.Length % 512 != 0)
                {
                    config.code = ISP.To512Alignment(config.code);
                }
                for (int j = 0; j < config.code.Length / 128; j++)
                {
                    byte[] array2 = new byte[133];
                    // The first code block gets a different leading byte from the rest, and both
                    // values depend on isBinEncryped. Offset bytes work as for keys; e.g. block 5
                    // gives 640, sent as 2, 128.
                    array2[0] = (byte)(config.isBinEncryped ? ((j == 0) ? 162 : 130) : ((j == 0) ? 34 : 2));
                    array2[1] = (byte)(j * 128 / 256);
                    array2[2] = (byte)(j * 128 % 256);
                    array2[3] = 90;
                    array2[4] = 165;
                    Array.Copy(config.code, j * 128, array2, 5, 128);
                    this.codeData.Add(array2);
                }
            }
            if (this.config.eeprom != null)
            {
                if (config.eeprom.Length % 512 != 0)
                {
                    config.eeprom = ISP.To512Alignment(config.eeprom);
                }
                for (int k = 0; k < config.eeprom.Length / 128; k++)
                {
                    byte[] array3 = new byte[133];
                    array3[0] = 2;
                    // EEPROM blocks are addressed from eepromStartAddress; e.g. a start of 1024
                    // and block 2 give 1280, sent as 5, 0.
                    array3[1] = (byte)((k * 128 + config.eepromStartAddress) / 256);
                    array3[2] = (byte)((k * 128 + config.eepromStartAddress) % 256);
                    array3[3] = 90;
                    array3[4] = 165;
                    Array.Copy(config.eeprom, k * 128, array3, 5, 128);
                    this.codeData.Add(array3);
                }
            }
        }

        /// <summary>
        /// Resets the block indices and the receive buffer so a session can be restarted, opens the
        /// port at 57600 baud, then starts the detection loop and a one-shot hint timer. Any
        /// exception, including a failed open, reports openPortFailed and disposes.
        /// </summary>
        public void Start()
        {
            try
            {
                this.keyIndex1 = (this.codeIndex1 = 0);
                this.dataR.Clear();
                isp.serialPort.BaudRate = 57600;
                isp.serialPort.PortName = this.config.portName;
                this.serialPort.Open();
                this.events.OnInfoChange("Open Port " + this.config.portName + " success!\r\n");
                this.events.OnProgressChange(1);
                // The optional prefix is written with no parity; the port then returns to even
                // parity for the detection bytes.
                if (this.config.prefix != null)
                {
                    this.serialPort.Parity = Parity.None;
                    this.serialPort.Write(this.config.prefix, 0, this.config.prefix.Length);
                    this.serialPort.Parity = Parity.Even;
                }
                this.status = Status.detecting;
                this.events.OnInfoChange("Detecting...\r\n");
                // Writes byte 127 again and again, with 10 passed as the repeat period, until
                // decode stops it on the detection reply. A write error reports
                // portCloseAtDeceting and disposes.
                this.runningTask0x7F = new KeepRunningTask(delegate ()
                {
                    try
                    {
                        this.serialPort.Write(new byte[]
                        {
                            127
                        }, 0, 1);
                    }
                    catch
                    {
                        this.events.OnStatusChange(IspResult.failed, FailReason.portCloseAtDeceting);
                        this.Dispose();
                    }
                }, 10);
                this.runningTask0x7F.Start();
                if (this.TimerTaskTips != null)
                {
                    this.TimerTaskTips.Cancel();
                }
                // After 3000 the hints are printed, but only if detection is still running.
                this.TimerTaskTips = new TimerTask(delegate ()
                {
                    if (this.runningTask0x7F.state == KeepRunningTask.TaskState.running)
                    {
                        this.events.OnInfoChange("No response...\r\n");
                        this.events.OnInfoChange("Please try turn off power then turn on the power.\r\n");
                        this.events.OnInfoChange("NOTE: USB connection cannot be removed, just turn on/off power.\r\n");
                    }
                }, 3000, null);
            }
            catch
            {
                this.events.OnStatusChange(IspResult.failed, FailReason.openPortFailed);
                this.Dispose();
            }
        }

        /// <summary>
        /// Appends whatever arrived and drops any bytes before the first 70. A frame is complete
        /// when it starts 70, 185, its byte 4 gives a length L, and byte L+1 is 22, matching
        /// Send_CMD's layout; e.g. L = 7 needs at least 9 bytes with 22 at index 8.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] array = new byte[this.serialPort.BytesToRead];
            this.serialPort.Read(array, 0, array.Length);
            this.dataR.AddRange(array);
            if (this.dataR.Contains(70))
            {
                int num = this.dataR.IndexOf(70);
                if (num != 0)
                {
                    this.dataR.RemoveRange(0, num);
                }
                if (this.dataR.Count > 5 && this.dataR[0] == 70 && this.dataR[1] == 185 && this.dataR.Count >= (int)this.dataR[4] + 2 && this.dataR[(int)this.dataR[4] + 1] == 22)
                {
                    this.decode(this.dataR.ToArray());
                    this.dataR.Clear();
                }
            }
        }

        /// <summary>
        /// Each reply is recognised by its length byte (index 4) together with its first payload
        /// byte (index 5). Each branch sends the next command and restarts the timeout, so the
        /// session moves on one step per reply. The branches are separate ifs, but no frame matches
        /// two of them.
        /// </summary>
        private void decode(byte[] data)
        {
            if (data[4] == 48 && data[5] == 80)
            {
                if (this.runningTask0x7F != null)
                {
                    this.runningTask0x7F.Stop();
                }
                // The clock is bytes 18 and 19 read as a big-endian count, times 57600; e.g. 1,
                // 160 give 416 × 57600 = 23,961,600 Hz.
                this.events.OnInfoChange(string.Format("Target MCU Freqency: {0}Hz", ((int)data[18] * 256 + (int)data[19]) * 57600) + "\r\n");
                // With deceteMcuOnly the session ends here as a success, after detection only.
                if (this.config.deceteMcuOnly)
                {
                    this.status = Status.idle;
                    this.events.OnStatusChange(IspResult.success, FailReason.NULL);
                    this.Dispose();
                    return;
                }
                this.events.OnProgressChange(2);
                this.events.OnInfoChange("Acquire frequency range...\r\n");
                this.Send_CMD(this.CMD_GET_START_AND_CENTER_FREQ);
                this.events.OnProgressChange(3);
                // Byte 254 is written repeatedly until the 32/0 reply stops it. The timeout armed
                // below fails the session if no further reply comes within 1000 while the status
                // is atisp.
                this.runningTask0xFE = new KeepRunningTask(delegate ()
                {
                    this.serialPort.Write(new byte[]
                    {
                        254
                    }, 0, 1);
                }, 10);
                this.runningTask0xFE.Start();
                this.status = Status.atisp;
                if (this.TimerTaskIspTimeOut != null)
                {
                    this.TimerTaskIspTimeOut.Cancel();
                }
                this.TimerTaskIspTimeOut = new TimerTask(delegate ()
                {
                    if (this.status == Status.atisp)
                    {
                        this.status = Status.idle;
                        this.events.OnStatusChange(IspResult.failed, FailReason.ispTimeOut);
                        this.Dispose();
                    }
                }, 1000, null);
            }
            if (data[4] == 12 && data[5] == 0)
            {
                this.events.OnProgressChange(4);
                // Start and center frequencies are big-endian pairs times 28800, that is 57600 /
                // 2.
                int num = ((int)data[7] * 256 + (int)data[8]) * 57600 / 2;
                int num2 = ((int)data[9] * 256 + (int)data[10]) * 57600 / 2;
                this.events.OnInfoChange(string.Format("Start frequency: {0}Hz", num) + "\r\n");
                this.events.OnInfoChange(string.Format("Center frequency: {0}Hz", num2) + "\r\n");
                // One tuning step is a 128th of the span from start to center, and b is the number
                // of steps from center to 24 MHz plus 128, rounded. E.g. counts 700 and 800 give
                // 20,160,000 and 23,040,000 Hz, a step of 22,500 Hz, and 960,000 / 22,500 + 128.5
                // = 171.17, so b = 171.
                float num3 = (float)(num2 - num) / 128f;
                byte b = (byte)((float)(24000000 - num2) / num3 + 0.5 + 128.0);
                this.events.OnInfoChange("24MHz freq parameter: 0x" + ToStringHelper.ToString(b, ToStringHelper.DispType.Hex) + "\r\n");
                // Fills the twelve pairs after the first two bytes with b-1, b and b+1, each
                // paired with 0 to 3. For b = 171 that gives 170,0 170,1 170,2 170,3 171,0 and so
                // on.
                for (int i = 0; i < 12; i++)
                {
                    this.CMD_SETFREQ[2 + 2 * i] = (byte)(i / 4 - 1 + b);
                    this.CMD_SETFREQ[2 + 2 * i + 1] = (byte)(i % 4);
                }
                this.events.OnInfoChange("Regulating frequency...\r\n");
                this.Send_CMD(this.CMD_SETFREQ);
                this.events.OnProgressChange(5);
                this.TimerTaskIspTimeOut.ResetTime(1000);
            }
            if (data[4] == 32 && data[5] == 0)
            {
                this.events.OnProgressChange(6);
                if (this.runningTask0xFE != null)
                {
                    this.runningTask0xFE.Stop();
                }
                List<int> list = new List<int>();
                List<int> list2 = new List<int>();
                // Reads twelve measured frequencies from big-endian pairs at indexes 7 to 30, each
                // times 28800. The position of an entry in this list is later used to pick the
                // CMD_SETFREQ pair at the same position.
                for (int i = 7; i < 31; i += 2)
                {
                    list.Add(((int)data[i] * 256 + (int)data[i + 1]) * 57600 / 2);
                }
                foreach (int item in list)
                {
                    list2.Add(Math.Abs(24000000 - item));
                }
                // Picks the first frequency closest to 24 MHz and copies its tuning pair into
                // bytes 33 and 34 of the option command. The printed error is relative to 24 MHz;
                // e.g. 24,120,000 Hz gives 0.5%.
                int num4 = list2.IndexOf(list2.Min());
                this.events.OnInfoChange(string.Format("Set freq at: {0}Hz  error: {1}%", list[num4], (double)(list[num4] - 24000000) * 100.0 / 2.4E+07) + "\r\n");
                this.CMD_HARDOPTION[33] = this.CMD_SETFREQ[2 + 2 * num4];
                this.CMD_HARDOPTION[34] = this.CMD_SETFREQ[2 + 2 * num4 + 1];
                this.events.OnInfoChange("Use parameter：0x" + ToStringHelper.ToString(this.CMD_HARDOPTION[33], ToStringHelper.DispType.Hex) + ",0x" + ToStringHelper.ToString(this.CMD_HARDOPTION[34], ToStringHelper.DispType.Hex) + "\r\n");

                    // Only these six rates change bytes 3 and 4 of CMD_REHELLO. Any other rate
                    // leaves the bytes as they were set before, whether at construction or in an
                    // earlier session.
                    switch (this.config.baudRate)
                    {
                        case 4800:
                            this.CMD_REHELLO[3] = 251;
                            this.CMD_REHELLO[4] = 30;
                            break;
                        case 57600:
                            this.CMD_REHELLO[3] = byte.MaxValue;
                            this.CMD_REHELLO[4] = 152;
                            break;
                        case 250000:
                            this.CMD_REHELLO[3] = byte.MaxValue;
                            this.CMD_REHELLO[4] = 232;
                            break;
                        case 500000:
                            this.CMD_REHELLO[3] = byte.MaxValue;
                            this.CMD_REHELLO[4] = 244;
                            break;
                        case 750000:
                            this.CMD_REHELLO[3] = byte.MaxValue;
                            this.CMD_REHELLO[4] = 248;
                            break;
                        case 1000000:
                            this.CMD_REHELLO[3] = byte.MaxValue;
                            this.CMD_REHELLO[4] = 250;
                            break;
                    }
                    this.events.OnInfoChange("Setting Download Baud Rate: " + this.config.baudRate.ToString() + " bps...\r\n");
                    this.Send_CMD(this.CMD_REHELLO);
                    this.events.OnProgressChange(7);
                    this.TimerTaskIspTimeOut.ResetTime(1000);
            }
            if (data[4] == 7 && data[5] == 1)
            {
                this.events.OnProgressChange(8);
                // The port switches to the download rate only after the device acknowledges the
                // rate change, and every command from unlock onward uses it.
                isp.serialPort.BaudRate = this.config.baudRate;
                this.events.OnInfoChange("Unlocking...\r\n");
                this.Send_CMD(this.CMD_UNLOCK);
                this.events.OnProgressChange(9);
                this.TimerTaskIspTimeOut.ResetTime(1000);
            }
            if (data[4] == 7 && data[5] == 5)
            {
                this.events.OnProgressChange(10);
                this.events.OnInfoChange("Erasing...\r\n");
                this.Send_CMD(this.CMD_ERASER);
                this.events.OnProgressChange(11);
                // Erasing gets a longer timeout, 3000 instead of 1000.
                this.TimerTaskIspTimeOut.ResetTime(3000);
            }
            if (data[4] == 14 && data[5] == 3)
            {
                // This reply starts the block writes.
                this.events.OnProgressChange(30);
                // Keys go first; code follows when the key list is exhausted. An empty code list
                // would make codeData[codeIndex1++] throw.
                if (this.keyData.Count != 0)
                {
                    this.events.OnInfoChange("Writting Key...\r\n");
                    this.Send_CMD(this.keyData[this.keyIndex1++]);
                }
                else
                {
                    this.events.OnInfoChange("Writting Code...\r\n");
                    this.Send_CMD(this.codeData[this.codeIndex1++]);
                }
                this.TimerTaskIspTimeOut.ResetTime(1000);
            }
            // Block acknowledgements each need 84 at index 6. A 6 is followed by the next key
            // block or the first code block. A 2 is followed by the next code block or, once all
            // are sent, the option command. A 4 ends the session.
            if (data[4] == 8)
            {
                if (data[5] == 6 && data[6] == 84)
                {
                    if (this.keyIndex1 < this.keyData.Count)
                    {
                        this.Send_CMD(this.keyData[this.keyIndex1++]);
                    }
                    else
                    {
                        this.events.OnInfoChange("Writting Code...\r\n");
                        this.Send_CMD(this.codeData[this.codeIndex1++]);
                    }
                }
                if (data[5] == 2 && data[6] == 84)
                {
                    // Progress maps the share of code blocks sent onto 35 to 95; e.g. 5 of 10
                    // gives 35 + 50 × 0.6 + 0.5 = 65.5, shown as 65.
                    this.events.OnProgressChange((int)(35.0 + (double)((float)this.codeIndex1 / (float)this.codeData.Count * 100f) * 0.6 + 0.5));
                    if (this.codeIndex1 < this.codeData.Count)
                    {
                        this.Send_CMD(this.codeData[this.codeIndex1++]);
                    }
                    else
                    {
                        this.events.OnInfoChange("Final Setting...\r\n");
                        this.Send_CMD(this.CMD_HARDOPTION);
                    }
                }
                if (data[5] == 4 && data[6] == 84)
                {
                    this.events.OnProgressChange(100);
                    this.events.OnInfoChange("Booting...\r\n");
                    this.events.OnInfoChange(">>>>>>>>>>>>SUCCESS<<<<<<<<<<<<<<<\r\n");
                    // The run command is written before Dispose, which closes the port about 100
                    // ms later on another task.
                    this.Send_CMD(this.CMD_RUN);
                    this.status = Status.idle;
                    this.events.OnStatusChange(IspResult.success, FailReason.NULL);
                    this.Dispose();
                }
                this.TimerTaskIspTimeOut.ResetTime(1000);
            }
        }

        /// <summary>
        /// Builds a frame of 70, 185, 106, 0, a length byte equal to total length minus 2, the
        /// payload, a 16-bit big-endian sum of every byte from index 2 to the payload's end, and a
        /// final 22. E.g. CMD_RUN makes 9 bytes with length 7 and sum 106 + 0 + 7 + 255 = 368, sent
        /// as 1, 112. Nothing is written while the port is closed.
        /// </summary>
        private void Send_CMD(byte[] data)
        {
            if (!this.serialPort.IsOpen)
            {
                return;
            }
            byte[] array = new byte[data.Length + 8];
            array[0] = 70;
            array[1] = 185;
            array[2] = 106;
            array[3] = 0;
            array[4] = (byte)(array.Length - 2);
            for (int i = 0; i < data.Length; i++)
            {
                array[i + 5] = data[i];
            }
            int num = 0;
            for (int j = 2; j < array.Length - 3; j++)
            {
                num += (int)array[j];
            }
            array[array.Length - 3] = (byte)(num / 256);
            array[array.Length - 2] = (byte)(num % 256);
            array[array.Length - 1] = 22;
            this.serialPort.Write(array, 0, array.Length);
        }

        /// <summary>
        /// Stops both repeating senders and cancels both timers, each only if it exists, then
        /// returns at once; the port closes on another task about 100 ms later.
        /// </summary>
        public void Dispose()
        {
            this.status = Status.idle;
            this.runningTask0x7F?.Stop();
            this.runningTask0xFE?.Stop();
            this.TimerTaskTips?.Cancel();
            this.TimerTaskIspTimeOut?.Cancel();
            new Task(delegate ()
            {
                Thread.Sleep(100);
                this.serialPort.Close();
            }).Start();
        }

        /// <summary>
        /// Reads the whole file and pads it with 255 to a multiple of 512.
        /// </summary>
        public static byte[] LoadBinFile(string fileName)
        {
            return ISP.To512Alignment(File.ReadAllBytes(fileName));
        }

        /// <summary>
        /// Only record types 00 and 01 are kept. Addresses come from the unsigned 16-bit field, so
        /// extended-address records are ignored.
        /// </summary>
        public static byte[] LoadHexFile(string fileName) //Hex转Bin
        {
            byte[] array;
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                StreamReader streamReader = new StreamReader(fileStream);
                string text = "";
                string text2 = "";
                string text3 = "";
                string text4 = "";
                // From each kept record, three parallel strings are built: the data hex without
                // the trailing checksum, the four-digit address and the two-digit byte count. A
                // line with 00000001 at positions 1 to 8 ends the reading.
                for (; ;)
                {
                    text = streamReader.ReadLine();
                    if (text == null)
                    {
                        break;
                    }
                    if (text.Substring(0, 1) == ":")
                    {
                        if (text.Substring(1, 8) == "00000001")
                        {
                            break;
                        }
                        // Position 8 is the second digit of the record type.
                        if (!(text.Substring(8, 1) == "0"))
                        {
                            if (!(text.Substring(8, 1) == "1"))
                            {
                                continue;
                            }
                        }
                        text2 += text.Substring(9, text.Length - 11);
                        text3 += text.Substring(3, 4);
                        text4 += text.Substring(1, 2);
                    }
                }
                fileStream.Close();
                fileStream.Dispose();
                streamReader.Dispose();
                int num = 0;
                int length = text2.Length;
                byte[] array2 = new byte[length / 2];
                for (int i = 0; i < length; i += 2)
                {
                    array2[num] = (byte)short.Parse(text2.Substring(i, 2), NumberStyles.HexNumber);
                    num++;
                }
                num = 0;
                length = text3.Length;
                ushort[] array3 = new ushort[length / 4];
                for (int i = 0; i < length; i += 4)
                {
                    array3[num] = ushort.Parse(text3.Substring(i, 4), NumberStyles.HexNumber);
                    num++;
                }
                num = 0;
                length = text4.Length;
                byte[] array4 = new byte[length / 2];
                for (int i = 0; i < length; i += 2)
                {
                    array4[num] = (byte)short.Parse(text4.Substring(i, 2), NumberStyles.HexNumber);
                    num++;
                }
                // The image ends at the highest record address plus that record's byte count, and
                // on a tie for highest address the first record counts. E.g. records at 0 and 16
                // with 16 bytes each give 32 bytes.
                int num2 = 0;
                int num3 = 0;
                for (int j = 0; j < array3.Length; j++)
                {
                    if (num2 < (int)array3[j])
                    {
                        num2 = (int)array3[j];
                        num3 = j;
                    }
                }
                byte[] array5 = new byte[num2 + (int)array4[num3]];
                int num4 = 0;
                // Each record's data is copied to its address in file order, with num4 walking the
                // concatenated data. Gaps stay 0; only the padding added by To512Alignment is 255.
                for (int k = 0; k < array4.Length; k++)
                {
                    Array.Copy(array2, num4, array5, (int)array3[k], (int)array4[k]);
                    num4 += (int)array4[k];
                }
                array = ISP.To512Alignment(array5);
            }
            return array;
        }

        /// <summary>
        /// Returns the same array when its length is already a multiple of 512, including an empty
        /// one. Otherwise it returns a copy padded with 255; e.g. 1000 bytes become 1024, with
        /// bytes 1000 to 1023 set to 255.
        /// </summary>
        private static byte[] To512Alignment(byte[] bin)
        {
            if (bin.Length % 512 == 0)
            {
                return bin;
            }
            byte[] array = new byte[bin.Length + 512 - bin.Length % 512];
            bin.CopyTo(array, 0);
            for (int i = bin.Length; i < array.Length; i++)
            {
                array[i] = byte.MaxValue;
            }
            return array;
        }
    }
}
