/*
 * Describes a connected engraver and finds one on a serial port. DetecDevice opens the port at
 * 57600 baud and writes a fixed probe. It reads the reply after 50 ms and, for one reply layout,
 * sends a second query before building a Device from the model and version bytes; the constructor
 * then picks the display name. Every outcome comes back as a tuple of success flag, user message,
 * detail text and device, and the optional callback hears a port event first and then a verify
 * event. CreatVirtualDevice builds a device with fixed limits and capabilities without touching
 * any port.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using Tool;

namespace BRALADEX
{

    /// <summary>
    /// Six one-byte values held as a value type, so each copy of a Setting is independent of the
    /// others.
    /// </summary>
    public struct Setting
    {
        public byte motorSpeed;
        public byte previewSpeed;
        public byte weakLevel;
        public byte senseLevel;
        public byte carvingTime;
        public byte pwmValue;

        /// <summary>
        /// Lists the fields one per line as name:value joined by CR LF, in a different order from
        /// the declarations; e.g. carvingTime 10 makes the first line "carvingTime:10".
        /// </summary>
        public override string ToString()
        {
            return "carvingTime:" + this.carvingTime.ToString() + "\r\npwmValue:" + this.pwmValue.ToString() + "\r\nweakLevel:" + this.weakLevel.ToString() + "\r\nsenseLevel:" + this.senseLevel.ToString() + "\r\nmotorSpeed:" + this.motorSpeed.ToString() + "\r\npreviewSpeed:" + this.previewSpeed.ToString();
        }
    }

    public class Device
    {
        /// <summary>
        /// Stores the four version numbers as given and sets name from the model. MASTER_1 and
        /// MASTER_OLD share one display name. A model with no case here throws, so DetecDevice also
        /// fails with that exception if the device reports such a model.
        /// </summary>
        public Device(Model model, int controlVersion, int firmwareVersion, int liteVersion, int pcbVersion)
        {
            this.model = model;
            this.pcbVersion = pcbVersion;
            this.controlVersion = controlVersion;
            this.firmwareVersion = firmwareVersion;
            this.liteVersion = liteVersion;
            switch (model)
            {
                case Model.NOR_2019:
                    this.name = "BRALADEX KZ 2019";
                    return;
                case Model.BLE_2019:
                    this.name = "BRALADEX BL 2019";
                    return;
                case Model.MASTER_1:
                    this.name = "BRALADEX MASTER 1";
                    return;
                case Model.MASTER_2_Mini:
                    this.name = "BRALADEX MASTER 2 Mini";
                    return;
                case Model.MASTER_2_Max:
                    this.name = "BRALADEX MASTER 2 Max";
                    return;
                case Model.MASTER_2_Plus:
                    this.name = "BRALADEX MASTER 2 Plus";
                    return;
                case Model.MASTER_2:
                    this.name = "BRALADEX MASTER 2";
                    return;
                case Model.MASTER_OLD:
                    this.name = "BRALADEX MASTER 1";
                    return;
                case Model.NOR_OLD:
                    this.name = "BRALADEX KZ";
                    return;
                case Model.LIT_OLD:
                    this.name = "BRALADEX FKZ";
                    return;
                case Model.BLE_OLD:
                    this.name = "BRALADEX BL";
                    return;
                default:
                    throw new Exception("new device model, name it.");
            }
        }

        /// <summary>
        /// Builds a device with no port behind it, using control version 1, firmware 6, lite 0 and
        /// pcb 0. Its limits agree with each other: 2300 pixels × 0.075 mm and 6900 steps × 0.025
        /// mm both give the 172.5 mm work size, and maxPixelSize repeats maxWidth and maxHight.
        /// </summary>
        public static Device CreatVirtualDevice()
        {
            Device device = new Device(Model.MASTER_2,1,6,0,0);
                device.maxWidth = 2300;
                device.maxHight = 2300;
                device.maxStepX = 6900;
                device.maxStepY = 6900;
                device.mmPerPixel = 0.075f;
                device.mmPerStep = 0.025f;
                device.supportCNC = true;
                device.supportBattery = false;
                device.supportAccSense = true;
                device.supportHeartBeat = false;
                device.supportWeakLeavelAdjust = true;
                device.supportMotorSpeedAdjust = true;
                device.supportpreviewSpeedAdjust = true;
                device.supportLaserTempMeasure = true;
                device.supportLaserPwm = true;
                device.maxPixelSize = new Size(2300, 2300);
                device.maxWorkSize = new SizeF(172.500f, 172.500f);
            return device;
        }

        public Model model;

        public string name;

        public int controlVersion;

        public int firmwareVersion;

        public int liteVersion;

        public int pcbVersion;

        public int maxWidth;

        public int maxHight;

        public int maxStepX;

        public int maxStepY;

        public float mmPerStep;

        public float mmPerPixel;

        public int roomSize;

        public bool supportCNC;

        public bool supportBattery;

        public bool supportAccSense;

        public bool supportHeartBeat;

        public bool supportWeakLeavelAdjust;

        public bool supportMotorSpeedAdjust;

        public bool supportpreviewSpeedAdjust;

        public bool supportLaserTempMeasure;

        public bool supportLaserPwm;

        public Setting setting;

        public Size maxPixelSize;

        public SizeF maxWorkSize;

        public byte battery;

        /// <summary>
        /// Returns (success, message for the user, detail, device), where detail is empty on
        /// success and otherwise the exception text or a hex dump of the reply, and device is null
        /// on failure. A port passed in is reused and reconfigured. After any failure that follows
        /// a successful open, the port is closed; on success it stays open unless
        /// closePortWhenSuccess is set.
        /// </summary>
        public static async Task<ValueTuple<bool, string, string, Device>> DetecDevice(string portName, bool closePortWhenSuccess, SerialPort serial = null, Action<Device.ConnectEvent> action = null)
        {
            if (serial == null)
            {
                serial = new SerialPort();
            }
            serial.DtrEnable = true;
            serial.BaudRate = 57600;
            // Close comes before PortName because SerialPort throws when the name of an open port
            // is changed; this also lets a port that is already open be probed again.
            serial.Close();
            serial.PortName = portName;
            try
            {
                serial.Open();
            }
            catch (Exception ex)
            {
                if (action != null)
                {
                    action(Device.ConnectEvent.OpenPortFailed);
                }
                return new ValueTuple<bool, string, string, Device>(false, "Open port failed. Please close other controll software.", ex.ToString(), null);
            }
            if (action != null)
            {
                action(Device.ConnectEvent.OpenPortSuccess);
            }
            // Fixed probe. The reply must arrive within the 50 ms wait below, because ReadAllBytes
            // takes only what is already buffered.
            serial.Write(new byte[]
            {
                byte.MaxValue,
                9,
                90,
                165
            }, 0, 4);
            await Task.Delay(50);
            byte[] data = serial.ReadAllBytes();
            // A valid reply has at least four bytes and starts with 255, 2. Byte 2 is the model
            // code and byte 3 carries a version.
            if (data.Length < 4 || data[0] != byte.MaxValue || data[1] != 2)
            {
                serial.Close();
                if (action != null)
                {
                    action(Device.ConnectEvent.VerifyFailed);
                }
                return new ValueTuple<bool, string, string, Device>(false, (data.Length == 0) ? "No response data from device." : "Wrong response data.", ToStringHelper.ToString(data, ToStringHelper.DispType.Hex, " "), null);
            }
            // A model byte outside the Model enum falls through to the final "Unsupported device"
            // result.
            if (Enum.IsDefined(typeof(Model), data[2]))
            {
                // Models 1, 11 and 13 accept a four-byte reply as it is and report control version
                // 1, with the other versions 0.
                if (data[2] == 1 || data[2] == 11 || data[2] == 13)
                {
                    if (closePortWhenSuccess)
                    {
                        serial.Close();
                    }
                    if (action != null)
                    {
                        action(Device.ConnectEvent.VerifySuccess);
                    }
                    return new ValueTuple<bool, string, string, Device>(true, "", "", new Device((Model)data[2], 1, 0, 0, 0));
                }
                // Model 14 takes its firmware version from byte 3 of the first reply.
                if (data[2] == 14)
                {
                    if (closePortWhenSuccess)
                    {
                        serial.Close();
                    }
                    if (action != null)
                    {
                        action(Device.ConnectEvent.VerifySuccess);
                    }
                    return new ValueTuple<bool, string, string, Device>(true, "", "", new Device((Model)data[2], 1, (int)data[3], 0, 0));
                }
                // For other models, an exactly four-byte reply needs a second query. Its reply
                // must have more than eight bytes, start with 255 and have 1 at index 3. Control
                // version then comes from byte 3 of the first reply and firmware from byte 7 of
                // the second.
                if (data.Length == 4)
                {
                    serial.Write(new byte[]
                    {
                        byte.MaxValue,
                        170,
                        8,
                        1,
                        1,
                        90,
                        165,
                        85
                    }, 0, 8);
                    await Task.Delay(50);
                    byte[] secondReply = serial.ReadAllBytes();
                    if (secondReply.Length > 8 && secondReply[0] == byte.MaxValue && secondReply[3] == 1)
                    {
                        if (closePortWhenSuccess)
                        {
                            serial.Close();
                        }
                        if (action != null)
                        {
                            action(Device.ConnectEvent.VerifySuccess);
                        }
                        return new ValueTuple<bool, string, string, Device>(true, "", "", new Device((Model)data[2], data[3], secondReply[7], 0, 0));
                    }
                    serial.Close();
                    if (action != null)
                    {
                        action(Device.ConnectEvent.VerifyFailed);
                    }
                    return new ValueTuple<bool, string, string, Device>(false, "Second respons error.", ToStringHelper.ToString(secondReply, ToStringHelper.DispType.Hex, " "), null);
                }
                // A reply shorter than 8 bytes carries no versions and is unsupported.
                if (data[3] == 1)
                {
                    // Longer replies carry the control version at index 3 (only 1 is accepted) and
                    // a marker at index 4 that must be 1. Firmware, lite and pcb versions follow
                    // at indexes 5 to 7.
                    if (data.Length >= 8 && data[4] == 1)
                    {
                        if (closePortWhenSuccess)
                        {
                            serial.Close();
                        }
                        if (action != null)
                        {
                            action(Device.ConnectEvent.VerifySuccess);
                        }
                        // A lite version above 20 is stored as 0; e.g. a byte of 35 becomes 0,
                        // while 12 is kept.
                        data[6] = ((data[6] > 20) ? (byte)0 : data[6]);
                        return new ValueTuple<bool, string, string, Device>(true, "", "", new Device((Model)data[2], (int)data[3], (int)data[5], (int)data[6], (int)data[7]));
                    }
                    serial.Close();
                    if (action != null)
                    {
                        action(Device.ConnectEvent.VerifyFailed);
                    }
                    return new ValueTuple<bool, string, string, Device>(false, "Unsupport response data, please update your software.", "response:" + ToStringHelper.ToString(data, ToStringHelper.DispType.Hex, " "), null);
                }
                else
                {
                    serial.Close();
                    if (action != null)
                    {
                        action(Device.ConnectEvent.VerifyFailed);
                    }
                    return new ValueTuple<bool, string, string, Device>(false, "Unsupport response data(control version not support), please update your software.", "response:" + ToStringHelper.ToString(data, ToStringHelper.DispType.Hex, " "), null);
                }
            }
            // Reached only when the model byte is not a Model value.
            serial.Close();
            if (action != null)
            {
                action(Device.ConnectEvent.VerifyFailed);
            }
            return new ValueTuple<bool, string, string, Device>(false, "Unsupported device, please update your software.", "response:" + ToStringHelper.ToString(data, ToStringHelper.DispType.Hex, " "), null);
        }

        /// <summary>
        /// Passed to DetecDevice's callback. One port event comes first; if the port opened,
        /// exactly one verify event follows.
        /// </summary>
        public enum ConnectEvent
        {
            OpenPortSuccess,
            OpenPortFailed,
            VerifySuccess,
            VerifyFailed
        }
    }
}
