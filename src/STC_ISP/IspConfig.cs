namespace STC_ISP
{
    public class IspConfig
    {
        public string portName;
        public int baudRate;
        /// <summary>Sent once without parity before the probes, or null.</summary>
        public byte[] prefix;
        public bool deceteMcuOnly;
        /// <summary>256 bytes, or null for none.</summary>
        public byte[] key;
        public byte[] code;
        public bool isBinEncryped;
        public byte[] eeprom;
        public int eepromStartAddress;
    }
}
