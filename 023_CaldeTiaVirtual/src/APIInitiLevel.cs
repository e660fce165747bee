namespace CaldeTia.Virtual
{
    /// <summary>
    /// How far a virtual API provider initializes its native library: the client-only levels
    /// leave it unloaded, Normal loads it and Advanced loads it with the advanced transports.
    /// </summary>
    public enum APIInitiLevel
    {
        NotInitialized,
        None,
        Basic,
        BaseClient,
        File,
        Normal,
        Deployment,
        Advanced,
        Full
    }
}
