namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// The branch the launcher follows: its name and the base URL of its patch files.
    /// </summary>
    public class BranchConfig
    {
        public string Name { get; set; }
        public string BaseUrl { get; set; }
    }
}
