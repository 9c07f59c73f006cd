namespace Syvatia.Plugin
{
    /// <summary>
    /// The answer of one update check. HasUpdate is true only when a newer version exists and
    /// DownloadPath names it.
    /// </summary>
    internal sealed class PluginUpdateInfo
    {
        public string Version { get; set; }
        public string Hash { get; set; }
        public string DownloadPath { get; set; }
        public bool HasUpdate { get; set; }
    }
}
