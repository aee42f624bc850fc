using System;
using System.IO;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;

namespace Aldabex.PollStudio.Helpers
{
    /// <summary>
    /// Folders under the BASE_DIR setting, and saving uploaded files into them.
    /// </summary>
    public static class FileUtil
    {
        public static string BaseDir
        {
            get { return AppSettingDAL.BaseDir; }
        }

        public static string JoinPaths(params string[] paths)
        {
            return Path.Combine(paths);
        }

        /// <summary>
        /// "a.xlsx" gives "a_20240131154501123.xlsx".
        /// </summary>
        public static string AppendTimeStamp(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(fileName);
        }

        /// <summary>
        /// Saves into dir, a full folder or one under BaseDir such as "Temp", made when missing;
        /// returns the file's path.
        /// </summary>
        public static string SaveFile(byte[] bytes, string fileName, string dir)
        {
            var folder = Path.IsPathRooted(dir) ? dir : JoinPaths(BaseDir, dir);
            Directory.CreateDirectory(folder);
            var path = JoinPaths(folder, fileName);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Takes plain base64 or a data URL ("data:...;base64,...").
        /// </summary>
        public static byte[] Base64ToBytesArray(string src)
        {
            return Convert.FromBase64String(src.Substring(src.IndexOf(',') + 1));
        }

        public static string GetProjectDir(string surveyCode)
        {
            return JoinPaths(BaseDir, DirConst.PROJECT_FILES, surveyCode);
        }

        public static string GetProjectAssetsDir(string surveyCode)
        {
            return GetProjectDir(surveyCode);
        }

        public static string GetInterviewFilesDir(string surveyCode)
        {
            return JoinPaths(BaseDir, DirConst.RESPONSE_FILES, surveyCode);
        }
    }
}
