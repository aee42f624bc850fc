/*
 * Serves name/value records from the NameValue collection, either as fresh database reads or from
 * an in-memory dictionary. The static constructor builds that dictionary once through
 * GetDictionary, and Get answers only from it, so records changed later are not seen by Get.
 */
using Aldabex.Helpers;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class NameValueDAL
    {
        public static readonly string CollectionName = "NameValue";
        private static Dictionary<string, NameValue> _dict;

        static NameValueDAL()
        {
            _dict = GetDictionary();
        }

        public static IMongoQueryable<NameValue> GetQueryable()
        {
            var dal = new CrudDAL<NameValue>(CollectionName);
            return dal.GetQueryable();
        }

        public static List<NameValue> GetList()
        {
            var dal = new CrudDAL<NameValue>(CollectionName);
            return dal.GetList();
        }

        public static List<IdName> GetListIdName(string groupName = null, string orderBy = null)
        {
            var collection = MongoDbUtil.GetCollection<NameValue>(CollectionName);
            // A null groupName matches records whose Group is null or missing, following MongoDB's
            // null equality.
            var list = collection.Find(x => x.Group == groupName).ToList();
            // Every matched Value must convert to an int, or Convert.ToInt32 throws.
            var lout = list.Select(x => new IdName() { Id = Convert.ToInt32(x.Value), Name = x.Name }).ToList();

            return lout;
        }

        public static Dictionary<string, NameValue> GetDictionary()
        {
            var list = GetList();
            var dict = new Dictionary<string, NameValue>();
            list.ForEach(nv => {
                // The key is Group, an underscore, then Name, so Group "A" and Name "B" give
                // "A_B". Add throws on a repeated key, and because this runs from the static
                // constructor, the class would then fail to initialise.
                dict.Add(nv.Group +"_"+ nv.Name, nv);
            });

            return dict;
        }

        public static List<IdName> GetListIdName(string groupName = null)
        {
            return GetListIdName(groupName, null);
        }

        public static NameValue Get(string groupCode, string nvCode)
        {
            // Builds the key the same way as GetDictionary, so nvCode must equal the record's
            // Name.
            return _dict.GetValue(groupCode + "_" + nvCode);
        }

    }
}
