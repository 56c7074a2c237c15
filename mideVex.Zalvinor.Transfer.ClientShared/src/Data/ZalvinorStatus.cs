namespace mideVex.Zalvinor.Transfer.ClientShared.Data
{
    /// <summary>
    /// Overall state that the service reports to the client through UpdateStatus.
    /// </summary>
    public enum ZalvinorStatus
    {
        Ok,
        Error,
        Working,
        Configuration,

        // Names the callers use for the same four states.
        OK = Ok,
        Normal = Ok,
        Unspecified = Ok,
        SoftError = Error,
        Attention = Error,
        Configuring = Configuration,
    }
}
