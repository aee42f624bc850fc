/*
 * Links interview media files on disk to survey response data, and keeps a per-survey collection
 * of file records in MongoDB. UploadBase64File decodes an inline question attachment, writes it to
 * the survey's interview-files directory and upserts its record, or deletes the record when the
 * attachment is empty. RenameMediaFiles copies raw files into a RenamedFiles subfolder under names
 * built from response fields, and GetMediaFiles later parses those copied names back into records.
 * GetFileData supplies the response fields that both of these methods need, so it runs first and
 * its list is passed in.
 */
using Aldabex.Helpers;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class InterviewFileDAL
    {
        /// <summary>
        /// Collection name, resolved inside the survey-specific database by MongoDbUtil.
        /// </summary>
        public static readonly string CollectionName = "InterviewFile";

        public readonly IMongoCollection<InterviewFile> Collection;
        /// <summary>
        /// Survey code given at construction; it chooses the files directory and turns on the
        /// survey-specific naming branches below.
        /// </summary>
        private string _surveyCode;
        public InterviewFileDAL(string surveyCode)
        {
            _surveyCode = surveyCode;
            Collection = MongoDbUtil.GetCollection<InterviewFile>(CollectionName, surveyCode);
        }

        

        public IMongoQueryable<InterviewFile> GetQueryable()
        {
            return Collection.AsQueryable();
        }

        /// <summary>
        /// Upsert keyed on the file name as _id, so saving the same name twice replaces the earlier
        /// record instead of adding a second one.
        /// </summary>
        public void Save(InterviewFile file)
        {
            Collection.ReplaceOne(
            Builders<InterviewFile>.Filter.Eq("_id", file.Name),
            file,
            new UpdateOptions { IsUpsert = true }
            );
        }

        /// <summary>
        /// The attachment name has the device uId replaced by the server respId, so the stored file
        /// and its record share the server's numbering.
        /// </summary>
        public void UploadBase64File(Question quest, string uId, int respId)
        {
                var att = quest.Attachment;
                if (att != null && !string.IsNullOrEmpty(att.Src))
                {
                    att.Name = att.Name.Replace(uId, respId.ToString());
                    att.Type = "Image";
                    att.QuestCode = quest.Code;
                    att.RespId = respId;
                    att.UId = uId;
                    // A data URI carries a header up to the first comma, which is cut off here; a
                    // bare base64 string passes through unchanged.
                    if (quest.Attachment.Src.StartsWith("data:"))
                    {
                        att.Src = quest.Attachment.Src.Substring(att.Src.IndexOf(",") + 1);
                    }
                    // The name must be a bare file name with no directory parts, so the write
                    // stays inside the survey's files directory.
                    if (string.IsNullOrEmpty(att.Name) || att.Name != Path.GetFileName(att.Name) || att.Name == "." || att.Name == "..")
                    {
                        throw new ArgumentException("Invalid attachment file name.");
                    }
                    byte[] data = Convert.FromBase64String(att.Src);
                    FileUtil.SaveFile(data, att.Name, FileUtil.GetInterviewFilesDir(_surveyCode));
                    // The payload is cleared before the upsert, so the Mongo record keeps only
                    // metadata and the bytes live only on disk.
                    att.Src = null;

                    Save(att);
                }
                else
                {
                    // With no attachment, any record for this response and question is removed;
                    // the file on disk is left as it is.
                    Collection.DeleteOne(new BsonDocument
                    {
                        { "RespId", respId },
                        { "QuestCode", quest.Code }
                    });
                }
        }

        public void RenameMediaFiles(List<DataProperties> lstData)
        {                     
            // Survey codes that contain a particular marker read from a fixed local folder instead
            // of the configured one.
            string _filesDir = FileUtil.GetInterviewFilesDir(_surveyCode);
            if (_surveyCode.Contains("anubhavproject"))
            {
                _filesDir = "D:\\Raw Survey Data\\Audio Files\\"+ _surveyCode+"\\InterviewFiles";
            }
            // Only the top-level directory is listed, so files already in RenamedFiles are never
            // copied again as source files.
            var directoryFileNames = Directory.GetFiles(_filesDir).Select(Path.GetFileName);

            if (!Directory.Exists(_filesDir+ "\\RenamedFiles"))
            {
                Directory.CreateDirectory(_filesDir + "\\RenamedFiles");
            }
           
            foreach (var data in lstData)
            {
                var id = data.SysUid;
                var respId = data.SysRespId;
                var s3 = data.S3;
                var Namaxresp = data.Namaxresp;
                var S1 = data.S1;
                var S12b = data.S12b;
                var IdxRespid = data.IdxRespid;

                // A file belongs to a response when its name contains that response's SysUid; the
                // response fields are carried along so the new name can be built from them.
                var filesToReName = directoryFileNames.Where(x => x.Contains(id)).Select(x => new { id = id, fName = x, respId = respId, IdxRespid = IdxRespid, Namaxresp = Namaxresp, S1 = S1, S12b = S12b }).ToList();

                foreach(var f in filesToReName)
                {
                    string oldFile = _filesDir + "\\" + f.fName;
                    string newFile = _filesDir + "\\RenamedFiles\\" + f.fName;

                    // For this survey, only jpg copies get a new name:
                    // IdxRespid_S1_Namaxresp_S12b.jpg, with spaces trimmed from the ends of
                    // Namaxresp. Other extensions keep their original name.
                    if (_surveyCode == "eclipse2")
                    {
                        var extension = f.fName.Split(".")[1];

                        if(extension == "jpg")
                        newFile = _filesDir + "\\RenamedFiles\\" + f.fName.Replace(f.fName, f.IdxRespid.ToString() + "_" + f.S1.ToString() + "_" + f.Namaxresp.Trim(' ') + "_" + f.S12b.ToString() + "." + extension);
                    }

                    if (_surveyCode == "GleeNoodles")
                    {
                        List<NameValue> cities = new List<NameValue>()
                            {
                                new NameValue() { Name = "Delhi", Value = "1" },
                                new NameValue() { Name = "Kanpur", Value = "2" },
                                new NameValue() { Name = "Nagpur", Value = "3" },
                                new NameValue() { Name = "Kolkata", Value = "4" },
                                new NameValue() { Name = "Bangalore", Value = "5" },
                                new NameValue() { Name = "Chennai", Value = "6" },
                            };
                        // S3 holds a city code from 1 to 6. For example, with S3 = 1 the name
                        // 12_Q5_ab.m4a becomes 12_Q5_Delhi_ab.m4a, because "_Delhi" is inserted
                        // before the last underscore.
                        var city = cities.Where(x => x.Value == s3.ToString()).Select(x => x.Name).FirstOrDefault();

                        if (!string.IsNullOrEmpty(city))
                        {
                            newFile = newFile.Insert(newFile.LastIndexOf("_"), "_" + city);
                        }                            
                        else
                            newFile = null;
                    }

                    // File.Copy does not overwrite, so a target that already exists throws. The
                    // error is logged and the loop moves on, which makes a rerun skip files
                    // already copied.
                    try
                    {
                        if(newFile!=null)
                            File.Copy(oldFile, newFile);
                    }
                    catch(Exception ex) {
                        Logger.LogDebug(ex.Message + " OldFile=" + oldFile + ", NewFile=" + newFile);
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the RenamedFiles subfolder, so RenameMediaFiles has to run first. Each name
        /// is parsed as respId_questCode_rest.ext.
        /// </summary>
        public List<InterviewFile> GetMediaFiles(List<DataProperties> lstData, string filters = null)
        {
            var filterDict = Util.GetFilters(filters);
            List<InterviewFile> files = new List<InterviewFile>();
            string _filesDir = FileUtil.GetInterviewFilesDir(_surveyCode);
            if (_surveyCode.Contains("anubhavproject"))
            {
                _filesDir = "D:\\Raw Survey Data\\Audio Files\\" + _surveyCode + "\\InterviewFiles";
            }
            var directoryFileNames = Directory
                .GetFiles(_filesDir + "\\RenamedFiles")
                .Select(Path.GetFileName).ToList();

            List<FileType> lstFileType = new List<FileType>();
            lstFileType.Add(new FileType() { Name = "Audio", Extension = "m4a" });
            lstFileType.Add(new FileType() { Name = "Video", Extension = "m4v" });
            lstFileType.Add(new FileType() { Name = "Image", Extension = "jpg" });

            for (var i = 0; i < directoryFileNames.Count; i++)
            {
                var fileName = directoryFileNames[i];
                // A name needs a resp id and a question code, each followed by "_", to be listed.
                if (fileName.IndexOf("_") == fileName.LastIndexOf("_"))
                    continue;
                var respId = fileName.Substring(0, fileName.IndexOf("_"));
                if (!Regex.IsMatch(respId, @"^\d+$"))
                    continue;

                // The question code is the text between the first and last underscore. For
                // 12_Q5_ab.m4a, start is 3 and the length is 5 − 3 = 2, which gives "Q5".
                var start = fileName.IndexOf("_") + 1;
                var end = fileName.LastIndexOf("_") - start;
                var questId = fileName.Substring(start, end);
                var sysUid = lstData.Where(x => x.SysRespId == Convert.ToInt32(respId)).Select(x => x.SysUid).FirstOrDefault();
                var syncedDate = lstData.Where(x => x.SysRespId == Convert.ToInt32(respId)).Select(x => x.SyncedDate).FirstOrDefault();

                // The extension, without its dot, maps to Audio, Video or Image; any other
                // extension leaves the type null.
                var type = lstFileType.Where(x => x.Extension == Path.GetExtension(fileName).Substring(1)).Select(x => x.Name).FirstOrDefault();

                if (_surveyCode == "eclipse2")
                {
                    // Renamed jpgs in this survey start with IdxRespid rather than the response
                    // id, so the owner is looked up by that field instead.
                    sysUid = lstData.Where(x => Convert.ToInt32(x.IdxRespid) == Convert.ToInt32(respId)).Select(x => x.SysUid).FirstOrDefault();
                }


                if (_surveyCode == "GleeNoodles")
                {
                    List<NameValue> cities = new List<NameValue>()
                            {
                                new NameValue() { Name = "Delhi", Value = "1" },
                                new NameValue() { Name = "Kanpur", Value = "2" },
                                new NameValue() { Name = "Nagpur", Value = "3" },
                                new NameValue() { Name = "Kolkata", Value = "4" },
                                new NameValue() { Name = "Bangalore", Value = "5" },
                                new NameValue() { Name = "Chennai", Value = "6" },
                            };
                    // This undoes the city insertion made during renaming. "Q5_Delhi" goes back to
                    // "Q5".
                    cities.ForEach(x =>
                    {
                        questId = questId.Replace("_" + x.Name, "");
                    });
                }

                // Files whose leading number matches no response are dropped. This also covers the
                // case where syncedDate falls back to its default.
                if (!string.IsNullOrEmpty(sysUid))
                    files.Add(new InterviewFile()
                    {
                        Name = fileName,
                        RespId = Convert.ToInt32(respId),
                        Type = type,
                        UId = sysUid,
                        QuestCode = questId,
                        SyncedDate = syncedDate,
                        SyncedDateDisplay = syncedDate.ToString("dd-MM-yyyy HH:mm:ss")
                    });
            }

            // Each filter present narrows the list in turn. The response-id and date bounds
            // include their endpoints, and the file type must match exactly.
            if (filterDict.ContainsKey("respIdFrom"))
                files = files.Where(x => x.RespId >= Convert.ToInt32(filterDict["respIdFrom"])).ToList();

            if (filterDict.ContainsKey("respIdTo"))
                files = files.Where(x => x.RespId <= Convert.ToInt32(filterDict["respIdTo"])).ToList();

            if (filterDict.ContainsKey("selectedFileType"))
                files = files.Where(x => x.Type == filterDict["selectedFileType"]).ToList();

            if (filterDict.ContainsKey("dateFrom"))
                files = files.Where(x => x.SyncedDate >= Convert.ToDateTime(filterDict["dateFrom"])).ToList();

            if (filterDict.ContainsKey("dateTo"))
                files = files.Where(x => x.SyncedDate <= Convert.ToDateTime(filterDict["dateTo"])).ToList();


            return files;
        }

        /// <summary>
        /// Reads from the given surveyCode's data collection, which does not have to be the code
        /// this instance was built with.
        /// </summary>
        public List<DataProperties> GetFileData(string surveyCode, string filters = null)
        {
            DataDAL dataDAL = new DataDAL(surveyCode, null);

            // The filters string is parsed as a BSON/JSON document and used as a $match stage;
            // when it is null, every response is read.
            BsonDocument matchFilter = filters == null ? null : BsonSerializer.Deserialize<BsonDocument>(filters);
            // The projection keeps only the fields used for naming and matching. MongoDB also
            // returns _id unless it is excluded.
            BsonDocument projectFilter = new BsonDocument
                {
                    { "sys_resp_id", 1 },
                    { "sys_uid", 1 },
                    { "S3", 1 },
                    { "sys_synced_server", 1 },
                    { "IdxRespid", 1 },
                    { "S1", 1 },
                    { "S12b", 1 },
                    { "Namaxresp", 1 }
                };
            var projectString = projectFilter.ToString();

            var res = new List<BsonDocument>();
            if (matchFilter != null)
                res = dataDAL.Collection.Aggregate().Match(matchFilter)
                    .Project(projectString).ToList();
            else
                res = dataDAL.Collection.Aggregate()
                    .Project(projectString).ToList();

            // sys_resp_id is read with .Value, so every projected response must have it. The sync
            // time is stored as a string and parsed into a DateTime here.
            var final = res.Select(x => new DataProperties()
            {
                SysRespId = x.GetIntOrNull("sys_resp_id").Value,
                SysUid = x.GetString("sys_uid"),
                S3 = x.GetIntOrNull("S3"),
                SyncedDate = Convert.ToDateTime(x.GetString("sys_synced_server")),
                IdxRespid = x.GetString("IdxRespid"),
                S1 = x.GetIntOrNull("S1"),
                S12b = x.GetIntOrNull("S12b"),
                Namaxresp = x.GetString("Namaxresp")
            }).ToList();

            return final;
        }
    }
}
