/*
 * Caches application settings from the AppSetting collection in one process-wide dictionary and
 * exposes typed accessors over it. GetValue fills the cache on first use by calling GetAllSettings
 * when the dictionary is empty, then reads it under a lock; GetString, GetInt, GetBoolean and
 * GetFloat convert that raw value, and the directory and time-zone properties build on GetString
 * with fallbacks. GetDetails and Save go straight to the collection and leave the cache untouched,
 * so a value saved after the cache is filled is not seen by the accessors in the same process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using Aldabex.PollStudio.Models;
using Aldabex.PollStudio.Helpers;
using System.Data;
using Aldabex.Helpers;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using MongoDB.Bson;

namespace Aldabex.PollStudio.DAL
{
    public static class AppSettingDAL
    {
        public static readonly string CollectionName = "AppSetting";
        /// <summary>
        /// Shared cache keyed by setting name; it also serves as the lock object in GetAllSettings
        /// and GetValue.
        /// </summary>
        public static Dictionary<string, string> settings = new Dictionary<string, string>();

       
        /// <summary>
        /// Reads every stored setting and adds only names not already cached, so an existing entry
        /// wins and a name stored twice keeps its first value; returns the shared dictionary itself
        /// rather than a copy.
        /// </summary>
        public static Dictionary<string, string> GetAllSettings()
        {
            CrudDAL<AppSetting> crudDAL = new CrudDAL<AppSetting>(AppSettingDAL.CollectionName);
            var list = crudDAL.GetList();
            // The lock keeps requests that load the empty cache at the same time from adding
            // the same name twice.
            lock (AppSettingDAL.settings)
            {
                foreach(var appSetting in list)
                {
                    if (!AppSettingDAL.settings.ContainsKey(appSetting.Name))
                        AppSettingDAL.settings.Add(appSetting.Name, appSetting.Value);
                }
            }
            return AppSettingDAL.settings;
        }

        // GET Value
        public static object GetValue(string title)
        {
            // The emptiness check is outside the lock, and an empty collection leaves the cache
            // empty, so every call then queries the database again.
            if (AppSettingDAL.settings.Count == 0)
                AppSettingDAL.GetAllSettings();

            lock (AppSettingDAL.settings)
                return AppSettingDAL.settings.GetValue(title);
        }

        public static string GetString(string variable)
        {
            // Convert.ToString turns a null value into an empty string, so a missing setting comes
            // back as "" rather than null.
            return Convert.ToString(AppSettingDAL.GetValue(variable));

        }

        public static int? GetInt(string variable)
        {
            object val = AppSettingDAL.GetValue(variable);
            if (val == null)
                return null;
            // Unlike GetFloat, a value that is not an integer throws here: "12" gives 12, while
            // "abc" raises a FormatException.
            return Convert.ToInt32(val);
        }

        public static bool? GetBoolean(string variable)
        {
            object val = AppSettingDAL.GetValue(variable);
            if (val == null)
                return null;
            // Strings convert only when they read "True" or "False" in any case; "1" or "yes"
            // throw a FormatException.
            return Convert.ToBoolean(val);
        }

        public static float? GetFloat(string variable)
        {
            object val = AppSettingDAL.GetValue(variable);
            if (val == null)
                return null;
            var s = Convert.ToString(val);
            float f;
            // Parsing follows the current culture; "2.5" gives 2.5f under a culture using a dot,
            // and text that does not parse yields null instead of throwing.
            bool isFloat = float.TryParse(s, out f);
            if (isFloat)
                return f;
            return null;
        }

        public static TimeZoneInfo TimeZone
        {
            get
            {
                var timeZone = GetString("TIME_ZONE");
                // An unset or empty TIME_ZONE falls back to this Windows time-zone id.
                if (String.IsNullOrEmpty(timeZone))
                    timeZone = "India Standard Time";
                // Looked up on every access; an unknown id makes FindSystemTimeZoneById throw
                // TimeZoneNotFoundException.
                var tzi = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                return tzi;
            }
        }

        public static string BaseDir
        {
            get
            {
                var dir = AppSettingDAL.GetString(AppSettingConst.BASE_DIR);
                return dir;
            }
        }

        public static string FilesDir
        {
            get
            {
                var dir = AppSettingDAL.GetString("FILES_DIR");
                // With FILES_DIR unset and BASE_DIR "C:/app", this yields "C:/app/Files".
                return String.IsNullOrEmpty(dir) ? AppSettingDAL.BaseDir + "/Files" : dir;
            }
        }

        public static string TemplatesDir
        {
            get
            {
                var dir = AppSettingDAL.GetString(AppSettingConst.TEMPLATES_DIR);
                return dir;
            }
        }

        public static IMongoQueryable<AppSetting> GetQueryable()
        {
            var entities = (new CrudDAL<AppSetting>(CollectionName))
                .GetQueryable();

            return entities;
        }


        public static List<AppSetting> GetList()
        {
            var entities = (new CrudDAL<AppSetting>(CollectionName))
                .GetList();

            return entities;
        }



        public static AppSetting GetDetails(string name)
        {
            var col = MongoDbUtil.GetCollection<AppSetting>(CollectionName);

            // Looks up by the Name field, while Save below matches on _id.
            var entity = col.Find(Builders<AppSetting>.Filter.Eq("Name", name), null)
                .FirstOrDefault();

            return entity;           
        }

        public static void Save(AppSetting appSetting)
        {
            var col = MongoDbUtil.GetCollection<AppSetting>(CollectionName);

            // Upserts with _id set to the setting's Name, so a document matches only when its id
            // equals its name; otherwise a new one is inserted.
            col.ReplaceOne(Builders<AppSetting>.Filter.Eq("_id", appSetting.Name), 
                appSetting, 
                new UpdateOptions { IsUpsert = true });
        }


       

    }
}
