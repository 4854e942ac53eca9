namespace ClientRuntime
{
    /// <summary>
    /// Communication methodes available to send Json request
    /// </summary>
    public enum TelnevanCommunicationPocessType
    {
        TCP ,
        PIPE , 
        /// <summary>
        /// No transport handles this value; SendRequest throws for it.
        /// </summary>
        UNKNOWN 
    }
}
