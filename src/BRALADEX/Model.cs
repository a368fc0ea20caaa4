namespace BRALADEX
{
    /// <summary>
    /// Controller model as reported in byte 2 of the detect reply. Byte-backed, because
    /// DetecDevice checks it with Enum.IsDefined on that byte.
    /// </summary>
    public enum Model : byte
    {
        NOR_OLD = 1,
        NOR_2019 = 2,
        BLE_2019 = 3,
        MASTER_1 = 4,
        MASTER_2 = 5,
        MASTER_2_Mini = 6,
        MASTER_2_Max = 7,
        MASTER_2_Plus = 8,
        LIT_OLD = 11,
        BLE_OLD = 13,
        MASTER_OLD = 14
    }
}
