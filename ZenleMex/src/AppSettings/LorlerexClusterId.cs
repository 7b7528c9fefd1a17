namespace ZenleMex.AppSettings
{
    /// <summary>
    /// The cloud cluster a server address belongs to (Settings.SetSupportForm picks the support
    /// form by it).
    /// </summary>
    public enum LorlerexClusterId
    {
        Unknown,
        Main,
        European
    }
}
