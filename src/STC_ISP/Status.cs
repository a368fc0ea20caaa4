namespace STC_ISP
{
    public enum Status
    {
        idle,
        detecting,
        atisp
    }

    public enum IspResult
    {
        success,
        failed
    }

    public enum FailReason
    {
        NULL,
        openPortFailed,
        portCloseAtDeceting,
        ispTimeOut
    }
}
