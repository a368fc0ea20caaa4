namespace STC_ISP
{
    /// <summary>
    /// What the caller of ISP.Load is told as a session goes on.
    /// </summary>
    public interface Events
    {
        void OnInfoChange(string info);

        void OnProgressChange(int progress);

        void OnStatusChange(IspResult result, FailReason reason);
    }
}
