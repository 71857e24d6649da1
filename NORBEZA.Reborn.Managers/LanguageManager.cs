using NORBEZA.Reborn.Managers;

namespace NORBEZA.Reborn.UI
{
    /// <summary>
    /// Holds the launcher's current language and builds the patch server URLs of a language's
    /// files on a branch: {BaseUrl}/{code}/ and its checksum list {BaseUrl}/{code}/checksum.txt.
    /// </summary>
    public class LanguageManager
    {
        private const string ChecksumFileName = "checksum.txt";

        public string CurrentLanguage { get; set; } = "EN";

        public string GetLanguageServerUrl(string languageCode, BranchConfig branchConfig)
        {
            return branchConfig.BaseUrl.TrimEnd('/') + "/" + languageCode + "/";
        }

        public string GetLanguageChecksumUrl(string languageCode, BranchConfig branchConfig)
        {
            return GetLanguageServerUrl(languageCode, branchConfig) + ChecksumFileName;
        }
    }
}
