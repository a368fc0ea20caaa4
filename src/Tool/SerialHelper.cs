/*
 * Finds serial devices through WMI and reads buffered serial data. GetSerialList queries Plug and
 * Play device names matching a fixed pattern. GetPortNameList and FillPortNameToCombox cut the
 * port name out of each of those names, and ReadAllBytes returns whatever a port has already
 * received.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;

namespace Tool
{
    public static class SerialHelper
    {
        /// <summary>
        /// 获取含有“CH340”的所有字符创，有 CH340 的设备一般是连接到电脑的控制器
        /// </summary>
        /// <returns></returns>
        public static List<string> GetSerialList()
        {
            List<string> list = new List<string>();
            // Only entries with a non-null Name are kept, and the full display name is returned,
            // not the port name.
            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("select * from Win32_PnPEntity where Name like '%CH340%'"))
            {
                foreach (ManagementBaseObject managementBaseObject in managementObjectSearcher.Get())
                {
                    if (managementBaseObject.Properties["Name"].Value != null)
                    {
                        string item = managementBaseObject.Properties["Name"].Value.ToString();
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 获取控制器可能的端口名
        /// </summary>
        /// <returns></returns>
        public static List<string> GetPortNameList()
        {
            List<string> serialList = SerialHelper.GetSerialList();
            List<string> list = new List<string>();
            foreach (string str in serialList)
            {
                // Takes the text from "COM" up to the first ")"; e.g. "USB-SERIAL (COM3)" gives
                // "COM3".
                int num = str.IndexOf("COM");
                int num2 = str.IndexOf(")");
                string item = str.Substring(num, num2 - num);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// 把 comboBox 的选项设置为可能的控制器连接端口号
        /// </summary>
        /// <param name="comboBox"></param>
        public static void FillPortNameToCombox(ComboBox comboBox)
        {
            // Uses the same extraction as GetPortNameList. The box is cleared first, and its first
            // entry is selected when there is any.
            List<string> serialList = SerialHelper.GetSerialList();
            comboBox.Items.Clear();
            foreach (string str in serialList)
            {
                int num = str.IndexOf("COM");
                int num2 = str.IndexOf(")");
                string item = str.Substring(num, num2 - num);
                comboBox.Items.Add(item);
            }
            if (comboBox.Items.Count != 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns an empty array when nothing is buffered. Otherwise it reads up to the count seen
        /// and trims the array to the number of bytes Read reports.
        /// </summary>
        public static byte[] ReadAllBytes(this SerialPort serial)//扩展方法
        {
            if (serial.BytesToRead == 0)
            {
                return new byte[0];
            }
            byte[] array = new byte[serial.BytesToRead];
            System.Array.Resize(ref array, serial.Read(array, 0, array.Length));
            return array;
        }
    }
}
