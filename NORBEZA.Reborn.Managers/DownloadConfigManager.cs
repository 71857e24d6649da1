namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Patch server URLs of a branch.
    /// </summary>
    internal static class DownloadConfigManager
    {
        private const string PatcherConfigFileName = "patcher_config.xml";

        /// <summary>
        /// The branch's patcher_config.xml, which has the same shape as the local file
        /// (/Versions/op/@ver).
        /// </summary>
        public static string GetPatcherConfigUrl(BranchConfig branchConfig)
        {
            return branchConfig.BaseUrl.TrimEnd('/') + "/" + PatcherConfigFileName;
        }
    }
}
