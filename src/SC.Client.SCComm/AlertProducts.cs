namespace SC.Client.SCComm
{
    /// <summary>
    /// Products whose files, logs and dumps are collected. The names are the registry value names
    /// of the install flags and the product folders in the archive.
    /// </summary>
    public enum AlertProducts
    {
        MBAM,
        MBAE,
        CbRansomware,
        ClientCommunicator
    }
}
