/*
 * Data shapes with no behavior: synced interview file metadata, upload payloads, per-language
 * interface texts, sessions of concepts, skip, loop and function definitions, FTP credentials and
 * a 2D point. Only InterviewFile carries a MongoDB key attribute. The other classes are plain
 * property bags that other code fills and reads. PageDataWithCount pairs one page of results with
 * a total count and a list of type names.
 */
using System;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
    using MongoDB.Bson.Serialization.Attributes;
    using PollStudio.Models.Basic;
    using System;

    public class InterviewFile
    {
        /// <summary>
        /// The file name is the MongoDB _id, so two files with the same name map to one document.
        /// </summary>
        [BsonId]
        public string Name { get; set; }
        public DateTime SyncedDate { get; set; }
        /// <summary>
        /// Kept beside SyncedDate as a separate string, and nothing here derives one from the
        /// other.
        /// </summary>
        public string SyncedDateDisplay { get; set; }
        public string QuestCode { get; set; }
        public int RespId { get; set; }
        public string UId { get; set; }
        public string Type { get; set; }
        public string ContentType { get; set; }
        public string Src { get; set; }

    }

    public class FileType
    {
        public string Name { get; set; }
        public string Extension { get; set; }
    }

    public class DataProperties
    {
        public Nullable<int> SysRespId { get; set; }
        public Nullable<int> S3 { get; set; }
        public string SysUid { get; set; }
        public DateTime SyncedDate { get; set; }

        public string IdxRespid { get; set; }
        public Nullable<int> S1 { get; set; }
        public Nullable<int> S12b { get; set; }
        public string Namaxresp { get; set; }
      
    }

    public class PageDataWithCount
    {
        /// <summary>
        /// Typed as object so any page payload fits, and Count is set separately rather than
        /// computed from Data.
        /// </summary>
        public object Data { get; set; }
        public int Count { get; set; }
        public List<NameValue> Types { get; set; }
    }


    public class FileToUpload
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string Src { get; set; }
    }
     public class Function
    {
        public string Code { get; set; }
        public string Exp { get; set; }
    }

   public class Language
    {
        public string Name { get; set; }
        /// <summary>
        /// Defaults to en-US when a language is built without setting a locale.
        /// </summary>
        public string Locale { get; set; } = "en-US";
        public bool Rtl { get; set; }
        public string WelcomeMessage { get; set; }
        public string RepeatedWelcomeMessage { get; set; }
        public string SurveyYetToStartMessage { get; set; }
        public string NoSurveyPendingMessage { get; set; }
        public string ThanksMessage { get; set; }
        public string TerminationMessage { get; set; }
        public string StartButtonText { get; set; }
        public string NextButtonText { get; set; }
        public string OtherButtonText { get; set; }
        public string PreviousButtonText { get; set; }
        public string SubmitButtonText { get; set; }       
    }

    public class Session
    {
        public string Name { get; set; }
        public List<string> Concepts { get; set; }
       
    }

    public class Skip
    {
        public string Type { get; set; }
        public string To { get; set; }
        public string Logic { get; set; }
    }

    public class FtpCredential
    {
        public string Host { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class Point
    {
        public float X { get; set; }
        public float Y { get; set; }
    }

    public class Loop
    {
        public string From { get; set; }
        public string To { get; set; }
        public string List { get; set; }
        /// <summary>
        /// Loops nest by recursion: each inner loop is itself a Loop and may hold more, and the
        /// list may be null or empty.
        /// </summary>
        public List<Loop> InnerLoops { get; set; }
    }
}
