/*
 * Reads and writes users in the AuthUser collection. The lookups return null when nothing matches;
 * otherwise GetDetails and Find also attach the user's Role and Surveys, while FindByEmail and
 * FindUserByOTP attach only the Role. Passwords are stored and compared as hashes from
 * Util.GetHash, which Find, UpdatePassword and Import all use. Import reads an uploaded Excel
 * sheet, inserts rows whose user name is new and, when asked, replaces users that already exist.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Aldabex.Helpers;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class AuthUserDAL
    {
        public static readonly string CollectionName = "AuthUser";

        public static IMongoQueryable<AuthUser> GetQueryable()
        {
            var entities = (new CrudDAL<AuthUser>(CollectionName))
              .GetQueryable();
            return entities;
        }

        public static List<AuthUser> GetList()
        {
            var entities = (new CrudDAL<AuthUser>(CollectionName))
              .GetList();
            return entities;
        }

        public static AuthUser GetDetails(string id)
        {
            var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);

            var entity = col.Find(Builders<AuthUser>.Filter.Eq("_id", id), null)
                .FirstOrDefault();
            if (entity == null)
                return null;
            // Each successful lookup costs one more query for the role and one for the surveys.
            entity.Role = AuthRoleDAL.GetDetails(entity.RoleId);
            entity.Surveys = new SurveyDAL().GetList(entity);
            return entity;
        }

        public static AuthUser Find(string userName, string password)
        {
            var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);
            // The plain password is hashed and compared with the stored hash; the user name is
            // compared case-insensitively by lowering both sides.
            string passwordHash = Helpers.Util.GetHash(password);

            var entity = col.Find(x => x.UserName.ToLower() ==  userName.ToLower() && x.PasswordHash == passwordHash, null)
                .FirstOrDefault();

            if (entity == null)
                return null;
            entity.Role = AuthRoleDAL.GetDetails(entity.RoleId);
            entity.Surveys = new SurveyDAL().GetList(entity);

            return entity;
        }

        public static AuthUser FindByEmail(string email)
        {
            var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);

            // Email is matched exactly, so case differences find no user.
            var entity = col.Find(x => x.Email == email, null)
                .FirstOrDefault();

            if (entity == null)
                return null;
            entity.Role = AuthRoleDAL.GetDetails(entity.RoleId);

            return entity;
        }

        public static AuthUser FindUserByOTP(string id, string otp)
        {
            var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);

            // Both the id and the current OTP must match, so a wrong code returns null.
            var entity = col.Find(x => x.Id == id && x.OTP == otp, null)
                .FirstOrDefault();

            if (entity == null)
                return null;
            entity.Role = AuthRoleDAL.GetDetails(entity.RoleId);

            return entity;
        }

        /// <summary>
        /// No hashing happens here; PasswordHash is written exactly as it stands on the object.
        /// </summary>
        public static void Save(AuthUser user, Boolean passwordChanged)
        {
            // An empty id gets a fresh GUID, and the upsert then inserts the user as new.
            if (string.IsNullOrEmpty(user.Id))
                user.Id = Guid.NewGuid().ToString();

            var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);

            col.ReplaceOne(Builders<AuthUser>.Filter.Eq("_id", user.Id),
                user,
                new UpdateOptions { IsUpsert = true });
        }

        public static void UpdateOTP(string id, string otp)
        {
            var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);

            // Sets only the OTP field; an unknown id matches nothing and inserts nothing.
            col.UpdateOne(Builders<AuthUser>.Filter.Eq("_id", id),
                Builders<AuthUser>.Update.Set("OTP", otp),
                null);
        }

        public static void UpdatePassword(string id, string password)
        {
            // Same hash as Find uses, so the new password works for sign-in at once.
            var hash = Helpers.Util.GetHash(password);
            var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);

            col.UpdateOne(Builders<AuthUser>.Filter.Eq("_id", id),
                Builders<AuthUser>.Update.Set("PasswordHash", hash),
                null);
        }

        /// <summary>
        /// Expects the file's Src as base64 Excel content with columns Name, UserName, Email,
        /// Client, Role, Password and Projects; the Projects text is split by CsvToArray into
        /// SurveyIds.
        /// </summary>
        public static void Import(FileToUpload file, bool updateIfExists = false)
        {
            try
            {
                // A missing file becomes a CustomException, which the catch below rethrows.
                if (file == null)
                    throw new CustomException("Please select file to upload users");

                // An empty Src does nothing and raises no error.
                if (!string.IsNullOrEmpty(file.Src))
                {
                    var col = MongoDbUtil.GetCollection<AuthUser>(CollectionName);
                    var bytes = FileUtil.Base64ToBytesArray(file.Src);
                    var fileName = "Users_" + Guid.NewGuid().ToString() + ".xlsx";
                    // The workbook is opened from a path, so the bytes are written to a uniquely
                    // named temporary file first.
                    var filePath = FileUtil.SaveFile(bytes, fileName, DirConst.TEMP);
                    using (var wb = new Aspose.Cells.Workbook(filePath))
                    {
                        var dt = AsposeUtil.GetDataTableFromExcel(wb);
                        var oldUsers = AuthUserDAL.GetList();
                        // Rows whose UserName matches no stored user, ignoring case, become new
                        // users whose Id is the user name. Two rows with the same UserName both
                        // pass this filter and share one Id, so MongoDB's unique _id index would
                        // reject the insert.
                        List<AuthUser> newUsers = dt.Rows.Cast<DataRow>()
                            .Where(x => !oldUsers.Any(y => y.UserName.EqualsIgnoreCase(x.GetString("UserName"))))
                            .ToList()
                            .Select(x => new AuthUser
                            {
                                Name = x.GetString("Name"),
                                Id = x.GetString("UserName"),
                                UserName = x.GetString("UserName"), 
                                Email = x.GetString("Email"),
                                ClientId = x.GetString("Client"),
                                RoleId = x.GetString("Role"),
                                PasswordHash = Helpers.Util.GetHash(x.GetString("Password")),
                                SurveyIds = x.GetString("Projects").CsvToArray<string>()
                            }).ToList();
                        // Skipped when every row already exists, since there is nothing to insert.
                        if(newUsers.Count > 0)
                            col.InsertMany(newUsers);

                        if (updateIfExists)
                        {
                            // Each row for an existing user becomes a full replacement: the
                            // password is hashed again from the sheet, and stored fields not built
                            // here are not kept.
                            List<AuthUser> updateUser = dt.Rows.Cast<DataRow>()
                                .Where(x => oldUsers.Any(y => y.UserName.EqualsIgnoreCase(x.GetString("UserName"))))
                                .ToList()
                                .Select(x => new AuthUser
                                {
                                    Name = x.GetString("Name"),
                                    Id = oldUsers.First(y => y.UserName.EqualsIgnoreCase(x.GetString("UserName"))).Id,
                                    UserName = x.GetString("UserName"),
                                    Email = x.GetString("Email"),
                                    ClientId = x.GetString("Client"),
                                    RoleId = x.GetString("Role"),
                                    PasswordHash = Helpers.Util.GetHash(x.GetString("Password")),
                                    SurveyIds = x.GetString("Projects").CsvToArray<string>()
                                }).ToList();
                            // Matches on the stored user's id, which differs from the user name for
                            // users saved through Save.
                            for(int i = 0; i < updateUser.Count; i++)
                                col.ReplaceOne(Builders<AuthUser>.Filter.Eq("_id", updateUser[i].Id),
                                    updateUser[i],
                                    new UpdateOptions { IsUpsert = false });
                        }

                    }
                    // Runs only when the steps above succeed; an exception leaves the temporary
                    // file in place.
                    System.IO.File.Delete(filePath);
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows with the original stack trace.
                throw;
            }
        }
    }
}
