/*
 * MongoDB document models for OTP, SMS and email send logs, app settings, refresh tokens, roles,
 * users and error logs, plus small in-memory helpers. The Bson attributes decide what is stored:
 * the marked document classes skip unknown stored fields, and the BsonIgnore members of AuthUser
 * are never written. DTable is a table where Fields, FieldTypes and each Data row share one index
 * per column. KeyValueList is an ordered list of pairs that matches keys by their string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldabex.PollStudio.Models
{
    using Aldabex.PollStudio.Models.Basic;
    using Aldabex.Helpers;
    using MongoDB.Bson.Serialization.Attributes;
    using MongoDB.Bson.Serialization.IdGenerators;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Unknown stored fields are skipped on read, so documents written with extra fields still
    /// load.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class OtpLog
    {
        [BsonId]
        public string Id { get; set; }
        public string MobileNo { get; set; }
        public string SenderId { get; set; }
        public string SMSType { get; set; }
        public int Otp { get; set; }
        public string Message { get; set; }
        public bool? Success { get; set; }
        public string CreatedById { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Response { get; set; }
        /// <summary>
        /// The retry counter and last attempt time are plain fields, and the class itself never
        /// changes them.
        /// </summary>
        public int TrialCount { get; set; }
        public DateTime? LastTriedOn { get; set; }
    }


    [BsonIgnoreExtraElements]
    public class AppSetting
    {
        /// <summary>
        /// The setting name is the _id, so each name holds at most one stored value.
        /// </summary>
        [BsonId]
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public string LastModifiedById { get; set; }
        public DateTime? LastModifiedOn { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class AuthRefreshToken
    {
        [BsonId]
        public string Id { get; set; }
        public string UserId { get; set; }
        public string AudienceId { get; set; }
        public DateTime IssuedOn { get; set; }
        public DateTime ExpiresOn { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class AuthRole
    {
        [BsonId]
        public string Id { get; set; }

        public List<string> Permissions { get; set; }

        /// <summary>
        /// Starts with an empty list, so a new role grants no permission instead of failing on
        /// null.
        /// </summary>
        public AuthRole()
        {
            Permissions = new List<string>();
        }
    }

    [BsonIgnoreExtraElements]
    public class AuthUser
    {
        [BsonId]
        public string Id { get; set; }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string PasswordHash { get; set; }
        public string Email { get; set; }
        public string PhoneNo { get; set; }
        public string OTP { get; set; }
        public string ApiKey { get; set; }
        public string CreatedById { get; set; }
        public DateTime CreatedOn { get; set; }
        public string LastModifiedById { get; set; }
        public DateTime? LastModifiedOn { get; set; }
        public string RoleId { get; set; }
        public string ClientId { get; set; }
        public string[] SurveyIds { get; set; }

        /// <summary>
        /// Not stored: the plain password lives only in memory, while PasswordHash is a stored
        /// field.
        /// </summary>
        [BsonIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Role, Client and Surveys are not stored; only RoleId, ClientId and SurveyIds are. These
        /// objects stay null after a load until something sets them.
        /// </summary>
        [BsonIgnore]
        public AuthRole Role { get; set; }

        [BsonIgnore]
        public Client Client { get; set; }

        [BsonIgnore]
        public List<Survey> Surveys { get; set; }

        public bool Active { get; set; } = true;

        /// <summary>
        /// Needs Role to be set, because it reads Role.Permissions directly, so a null Role throws
        /// NullReferenceException. The match is exact and case-sensitive, so "Edit" does not grant
        /// "edit".
        /// </summary>
        public bool HasPermission(string permission)
        {
            return Role.Permissions.Any(y => y == permission);
        }
    }

    [BsonIgnoreExtraElements]
    public class Log
    {
        [BsonId]
        public string Id { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string SurveyCode { get; set; }
        public string UId { get; set; }
        public int? RespId { get; set; }
        public string Remarks { get; set; }
        public int Level { get; set; }       
        public string CreatedById { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? CreatedOnDevice { get; set; }
    }


    public class CustomException : Exception
    {
        /// <summary>
        /// This property hides Exception.InnerException. Both it and the base property hold the
        /// cause passed to the constructor, so code that holds the object as a plain Exception
        /// sees it too.
        /// </summary>
        public new Exception InnerException { get; set; }
        public string Reference { get; set; }

        public CustomException()
        {
            
        }
        /// <summary>
        /// Passes the message and cause to the base Exception and records the optional reference
        /// string; both optional arguments may be left out.
        /// </summary>
        public CustomException(string error, Exception ex = null, string reference = null) : base(error, ex)
        {
            InnerException = ex;
            Reference = reference;
        }
    }

    /// <summary>
    /// Fields[i] and FieldTypes[i] describe column i, and each row in Data holds that column's
    /// value at index i.
    /// </summary>
    public class DTable
    {
        public List<string> Fields { get; set; }
        public List<FieldType> FieldTypes { get; set; }
        public List<List<object>> Data { get; set; }

        public DTable()
        {
            Fields = new List<string>();
            FieldTypes = new List<FieldType>();
            Data = new List<List<object>>();
        }

        /// <summary>
        /// Returns -1 when the name is absent, and the match is exact and case-sensitive.
        /// </summary>
        public int GetFieldIndex(string fieldName)
        {
            return Fields.IndexOf(fieldName);
        }

        /// <summary>
        /// Takes one column from every row, and an unknown name gives null rather than an empty
        /// list. With Fields ["id","age"] and rows [1,30],[2,41], "age" yields [30,41].
        /// </summary>
        public List<object> GetSingleFieldData(string fieldName)
        {
            var idx = GetFieldIndex(fieldName);
            if (idx > -1)
                return Data.Select(x => x[idx]).ToList();
            else
                return null;
        }

        /// <summary>
        /// There is no range check, so an index past a row's length throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public List<object> GetSingleFieldData(int fieldIndex)
        {
            return Data.Select(x => x[fieldIndex]).ToList();
        }

        /// <summary>
        /// Like the name lookup above, but it keeps only the first occurrence of each value by
        /// default equality, so rows [1,30],[2,30] give [30].
        /// </summary>
        public List<object> GetDistinct(string fieldName)
        {
            var idx = GetFieldIndex(fieldName);
            if (idx > -1)
                return Data.Select(x => x[idx]).Distinct().ToList();
            else
                return null;
        }
        /// <summary>
        /// Builds a dictionary in which each distinct column value is both key and value, and an
        /// unknown name gives null.
        /// </summary>
        public Dictionary<object, object> GetDistinctDict(string fieldName)
        {
            var dict = new Dictionary<object, object>();
            var idx = GetFieldIndex(fieldName);
            if (idx > -1)
            {
                // Distinct runs first so Add never meets a duplicate key, but a null cell value
                // still makes Dictionary.Add throw.
                Data.Select(x => x[idx]).Distinct().ToList().ForEach(x => { dict.Add(x, x); });
                return dict;
            }

            else
                return null;
        }
    }

    [BsonIgnoreExtraElements]
    public class EmailLog
    {
        [BsonId]
        public string Id { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Attachments { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }

        public string CreatedById { get; set; }
        public DateTime CreatedOn { get; set; }
    

        public int TrialCount { get; set; }
        public DateTime? LastTriedOn { get; set; }
    }

    public class IdName
    {
        public int Id { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public string Color { get; set; }
        public int SortOrder { get; set; } 

        public IdName()
        {

        }

        public IdName(string group, string name, int id)
        {
            Group = group;
            Name = name;
            Id = id;
        }

    }

    public class KeyValue<TKey, TValue>
    {
        public TKey Key { get; set; }
        public TValue Value { get; set; }

        public KeyValue()
        {
        }

        public KeyValue(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }
    /// <summary>
    /// Keeps insertion order and allows repeated keys, and every lookup returns the first match.
    /// </summary>
    public class KeyValueList<KeyType, ValueType>
    {
        public List<KeyValue<KeyType, ValueType>> List;

        public KeyValueList()
        {
            List = new List<KeyValue<KeyType, ValueType>>();
        }

        /// <summary>
        /// Always appends, even when the key already exists, and returns the new pair.
        /// </summary>
        public KeyValue<KeyType, ValueType> Add(KeyType key, ValueType value)
        {
            var obj = new KeyValue<KeyType, ValueType> { Key = key, Value = value };
            List.Add(obj);
            return obj;
        }

        /// <summary>
        /// Compares keys by their exact ToString text and removes only the first match; a missing
        /// key is ignored, and a null key throws when ToString is called.
        /// </summary>
        public void Remove(KeyType key)
        {
            var obj = List.FirstOrDefault(x => x.Key.ToString() == key.ToString());
            if (obj != null)
                List.Remove(obj);
        }

        public ValueType GetValue(KeyType key)
        {
            // Matches through EqualsIgnoreCase on the string forms, unlike Remove, which uses
            // plain string equality. A missing key returns default(ValueType), such as null or 0.
            var obj = List.FirstOrDefault(x => x.Key.ToString().EqualsIgnoreCase(key.ToString()));
            if (obj != null)
                return obj.Value;
            else
                return default(ValueType);
        }

        public DateTime? GetDateTimeOrNull(KeyType key)
        {
            var obj = List.FirstOrDefault(x => x.Key.ToString().EqualsIgnoreCase(key.ToString()));
            if (obj != null)
                return CustomConvert.ToDateTimeOrNull(obj.Value);
            else
                return default(DateTime?);
        }

        /// <summary>
        /// The key must exist and convert to a date: a missing key throws NullReferenceException,
        /// and a null conversion throws InvalidOperationException from .Value.
        /// </summary>
        public DateTime GetDateTime(KeyType key)
        {
            var obj = List.FirstOrDefault(x => x.Key.ToString().EqualsIgnoreCase(key.ToString()));            
            return CustomConvert.ToDateTimeOrNull(obj.Value).Value;
        }
    }

    [BsonIgnoreExtraElements]
    public class NameValue
    {
        /// <summary>
        /// Stored under lowercase element names, so the database documents use group, name, value,
        /// color and sort_order.
        /// </summary>
        [BsonElement("group")]
        public string Group { get; set; }
        [BsonElement("name")]
        public string Name { get; set; }
        [BsonElement("value")]
        public string Value { get; set; }
        [BsonElement("color")]
        public string Color { get; set; }

        [BsonElement("sort_order")]
        public int SortOrder { get; set; }

        public NameValue()
        {

        }

        public NameValue(string group, string name, string value)
        {
            Group = group;
            Name = name;
            Value = value;
        }
    }

    [BsonIgnoreExtraElements]
    public class SmsLog
    {
        [BsonId]
        public string Id { get; set; }

        /// <summary>
        /// Holds all recipient numbers in one string, and the class defines no separator.
        /// </summary>
        public string MobileNos { get; set; }
        public string SenderId { get; set; }
        public string SMSType { get; set; }
        public string Message { get; set; }
        public bool? Success { get; set; }
        public string CreatedById { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Response { get; set; }
        public int TrialCount { get; set; }
        public DateTime? LastTriedOn { get; set; }
    }
}
