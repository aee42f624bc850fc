namespace Aldabex.PollStudio.Models
{
    /// <summary>
    /// Folder names under the base directory.
    /// </summary>
    public static class DirConst
    {

        public const string REPORTS = "Reports";
        public const string TEMP = "Temp";
        public const string PROJECT_FILES = "ProjectAssets";
        public const string RESPONSE_FILES = "ResponseFiles";
    }
}
