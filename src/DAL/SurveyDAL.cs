/*
 * Reads and writes Survey records in the "Survey" MongoDB collection and pairs a looked-up survey
 * with a questionnaire parsed from a JSON file in that survey's project directory. GetList and
 * GetDetails narrow what an optional user sees by client id and by a survey code list, and
 * GetDetails throws CustomException through ValidateUserPermission when the user may not open the
 * survey. Save upserts by survey code. GetFilesInfo lists files from the project assets directory
 * or from a directory under the base directory, returning an empty list when that directory is
 * missing or lies outside the base.
 */
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Aldabex.PollStudio.Helpers;
using System.IO;
using Aldabex.Helpers;

namespace Aldabex.PollStudio.DAL
{
    public class SurveyDAL
    {
        public static readonly string CollectionName = "Survey";
        public SurveyDAL() { }
        public IMongoQueryable<Survey> GetQueryable()
        {
            var crudDAL = new CrudDAL<Survey>(CollectionName);
            var collection = crudDAL.GetQueryable();
            return collection;
        }
        /// <summary>
        /// With no user, or a user without a client id, every survey is returned. With a client id
        /// but a null or empty SurveyIds, the result is all of that client's surveys; otherwise it
        /// is only those whose Code is in SurveyIds.
        /// </summary>
        public List<Survey> GetList(AuthUser user = null)
        {
            List<Survey> result;
            if (user == null || string.IsNullOrEmpty(user.ClientId))
                result = GetQueryable().ToList();
            else if (user.SurveyIds == null || user.SurveyIds.Length == 0)
                result = GetQueryable().Where(x => x.ClientId == user.ClientId).ToList();
            else
                result = GetQueryable()
                    .Where(x => x.ClientId == user.ClientId && user.SurveyIds.Contains(x.Code))
                    .ToList();
            return result;
        }

        public Survey GetDetails(string code, AuthUser user = null)
        {
            var collection = new CrudDAL<Survey>(CollectionName).GetQueryable();
            // The code is matched case-insensitively here, and the file path is built from the
            // code as stored.
            var result = collection.FirstOrDefault(x => x.Code.ToLower() == code.ToLower());
            // An unknown code gives null rather than an exception, so callers must check for it.
            if (result == null)
            {
                return null;
            }
            if(user != null)
            {
                ValidateUserPermission(user, result);
            }
            // The questionnaire is read from disk on each call, so a missing or malformed JSON
            // file makes this call fail after the database lookup has succeeded.
            result.Questionnaire = GetQuestionnaire(result.Code);
            // The survey's stored Session overwrites whatever session value the JSON file holds.
            result.Questionnaire.Config.Session = result.Session;
            return result;
        }

        private void ValidateUserPermission(AuthUser user, Survey survey)
        {
            if (!string.IsNullOrEmpty(user.ClientId) && survey.ClientId != user.ClientId)
            {
                throw new CustomException("You don't have permission to access this survey");
            }

            // A null or empty survey list allows every survey, as in GetList, where an empty list
            // means all of the client's surveys.
            if (user.SurveyIds != null && user.SurveyIds.Length > 0 && !user.SurveyIds.Any(x => x.EqualsIgnoreCase(survey.Code)))
            {
                throw new CustomException("You don't have permission to access this survey");
            }
        }

        public Questionnaire GetQuestionnaire(string surveyCode)
        {
            var projectDir = FileUtil.GetProjectDir(surveyCode);
            var path = $"{projectDir}/{surveyCode}.json";
            var json = File.ReadAllText(path);
            var result = JsonConvert.DeserializeObject<Questionnaire>(json);
            return result;
        }

        public void Save(Survey survey)
        {
            var collection = MongoDbUtil.GetCollection<Survey>(SurveyDAL.CollectionName);
            // The survey Code is the document _id, so saving a survey with an existing code
            // replaces that record, and a new code inserts one.
            collection.ReplaceOne(Builders<Survey>.Filter.Eq("_id", survey.Code), survey, new UpdateOptions { IsUpsert = true });
        }

        public List<FileInfo> GetFilesInfo(string surveyCode, string dir = DirConst.PROJECT_FILES, string extension = null, DateTime? lastAccessTime = null)
        {
            string path = null;
            // Only directories other than the project files directory go through the containment
            // check below.
            if (dir == null || dir == DirConst.PROJECT_FILES)
                path = FileUtil.GetProjectAssetsDir(surveyCode);
            else
                path = FileUtil.JoinPaths(AppSettingDAL.BaseDir, dir);
            if (Directory.Exists(path) == false)
                return new List<FileInfo>();
            // A path such as "../other" joined to the base directory would resolve outside it and
            // is answered with an empty list.
            if (dir != null && dir != DirConst.PROJECT_FILES && !IsInsideDir(AppSettingDAL.BaseDir, path))
                return new List<FileInfo>();
            var dirInfo = new DirectoryInfo(path);
            var q = "*";
            if (extension != null)
                q = "*." + extension;
            var fileInfoList = dirInfo.GetFiles(q, SearchOption.AllDirectories).ToList();
            if (lastAccessTime != null)
                fileInfoList = fileInfoList.Where(x => x.LastWriteTime > lastAccessTime).ToList();
            return fileInfoList;
        }

        private static bool IsInsideDir(string baseDir, string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // An empty base directory is treated as the current directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            // The trailing separator added to both sides stops "/data/base" from matching
            // "/data/baseX", while "/data/base" itself still matches its own root.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        
    }
}
