/*
 * Saves survey responses to MongoDB collections and reads them back. Save turns a map of question
 * codes to answered Question objects into one BsonDocument. The "sys_" keys become typed system
 * fields, and every other question is flattened by CreateResponses into one or more fields. The
 * document is then inserted, replaced or updated by "_id", and a copy is added to the history
 * collection under a new GUID. Sync calls Save once per interview in sync mode, and SaveOrders
 * writes one list field the same way. GetFilledResponses does the reverse, turning a stored
 * document back into question answers; CheckQuota sets a quota flag from counts of completed
 * responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Aldabex.Helpers;

namespace Aldabex.PollStudio.DAL
{
    /// <summary>
    /// Response storage for one survey code; Collection, HistoryCollection and SurveyCode are not
    /// declared here, so they come from the DataDAL base, and every read and write below goes
    /// through them.
    /// </summary>
    public class ResponseDAL : DataDAL
    {
        /// <summary>
        /// Passes the survey code and optional user to DataDAL, which picks the collections the
        /// other methods use.
        /// </summary>
        public ResponseDAL(string surveyCode, AuthUser user = null) : base(surveyCode, user)
        {
        }

        /// <summary>
        /// Reads every .jpg in one folder into a RespImage with a data URI and a response id taken
        /// from the file name. A file that fails to read or convert is logged to the console and
        /// skipped, so the list can be shorter than the file count. An error from listing the
        /// folder itself is not caught here.
        /// </summary>
        public List<RespImage> ConvertJpgToBase64(string directoryPath)
        {
            List<RespImage> base64List = new List<RespImage>();
            // Only the top folder is searched, and only names that match the "*.jpg" pattern are
            // returned.
            string[] jpgFiles = Directory.GetFiles(directoryPath, "*.jpg");

            foreach (string jpgFile in jpgFiles)
            {
                try
                {
                    // Read the JPG file as bytes
                    byte[] imageBytes = File.ReadAllBytes(jpgFile);

                    // Convert bytes to Base64 string
                    string base64String = Convert.ToBase64String(imageBytes);

                    // Get the filename without extension
                    int index = jpgFile.LastIndexOf(Path.DirectorySeparatorChar);
                    // Takes the text after the last directory separator and keeps it up to the
                    // first dot, so "/img/123_Q5.jpg" gives "123_Q5" and "a.b.jpg" gives just "a".
                    string filename = jpgFile.Substring(index + 1, jpgFile.Length - index - 1).Split('.')[0];

                    

                    // The response id is everything before the first underscore: "123_Q5" gives
                    // "123". A name with no underscore yields the whole file name as the id.
                    string respId = filename.Split("_")[0];

                    // Add the filename and Base64 string to the list
                    base64List.Add(new RespImage { filename = filename, base64 = "data:image/jpeg;base64," + base64String , resp_Id = respId});


                    
                }
                catch (Exception ex)
                {
                    // Handle any errors in reading or converting the file
                    Console.WriteLine($"Error converting {jpgFile} to Base64: {ex.Message}");
                }
            }

            return base64List;
        }
        /// <summary>
        /// Writes one interview to the response collection and returns a map that holds
        /// "sys_resp_id" only when a new id was assigned (insert) or confirmed (sync); a plain
        /// update returns an empty map. The order matters: timing and status fields are fixed
        /// first, then system fields are typed, then question fields are added, then the main write
        /// happens, and only after that is the same document reused for the history copy and image
        /// uploads. The map must hold "sys_uid" and "sys_survey_status", or the indexers throw.
        /// </summary>
        public Dictionary<string, string> Save(Dictionary<string, Question> qMap, bool isSync = false, bool prev = false)
        {
            BsonDocument doc = null;
            BsonDocument doc_k = new BsonDocument();
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<VariableLabel> sysData = new List<VariableLabel>();

            // A missing or zero "sys_resp_id" means a new response; Convert.ToInt32 throws if the
            // answer is not a number.
            int respId = qMap.ContainsKey("sys_resp_id") ? Convert.ToInt32(qMap["sys_resp_id"].Answer) : 0;
            string userId = qMap["sys_uid"].Answer;
            // Insert mode is chosen only by a zero id here; in sync mode it can still be switched
            // off below if a stored response with the same user id is found.
            bool isInsert = respId != 0 ? false : true;
            // Any key that starts with "sys_restart" marks a restart, whatever its answer.
            bool isRestart = qMap.Keys.Any(x => x.StartsWith("sys_restart"));
            int surveyVersion = qMap.ContainsKey("sys_version") ? Convert.ToInt32(qMap["sys_version"].Answer) : 1;
            SurveyStatus surveyStatus = (SurveyStatus)Convert.ToInt32(qMap["sys_survey_status"].Answer);
            // Version 1 gives an empty suffix and version 3 gives "_3"; the suffix is used for the
            // restart, disposition and close field names so each version keeps its own fields.
            string versionStr = surveyVersion > 1 ? "_" + surveyVersion.ToString() : "";



            // Sync mode matches on user id, not response id. When a stored document exists, its id
            // is reused and the document is later replaced whole; when none exists, insert mode
            // stays as it was set from the incoming id.
            if (isSync)
            {
                doc = GetDetailsByUid(userId);
                if (doc != null)
                {
                    // The stored "sys_resp_id" takes precedence over any id sent by the device, so
                    // a synced interview overwrites the same record.
                    respId = Convert.ToInt32(doc["sys_resp_id"]);
                    isInsert = false;
                }
            }
            else if (respId > 0)
            {
                // Updating an existing response: the stored document must exist, and its start
                // time and status drive the checks and timing below.
                doc = GetDetails(respId);
                if (doc == null)
                {
                    throw new CustomException("Resp Id " + respId + " does not exist", null, SurveyCode);
                }


                // These lookups throw if the stored document has no "sys_start_device" or
                // "sys_survey_status" field; only "sys_last_quest" is guarded with its own try.
                string startTime = doc["sys_start_device"].ToString();
                string userType = "USER";
                string status = doc["sys_survey_status"].ToString();
                string lastQuest = null;
                // A missing "sys_last_quest" field makes the indexer throw, and the catch turns
                // that into null.
                try
                {
                    lastQuest = doc["sys_last_quest"].ToString();
                }
                catch
                {
                    lastQuest = null;
                }

                // Stored status "1" or "2" means the response is closed, so any further save of it
                // is refused with a message to close the survey.
                if (status == "1" || status == "2")
                {
                    throw new CustomException("Survey already filled. Please close the survey.", null, SurveyCode);
                }
                else if(SurveyCode.Contains("anubhavonline"))
                {
                    if (userType != null && qMap["sys_survey_status"].Answer == "1" && userType.ToLower().Contains("test"))
                    {
                        qMap["sys_survey_status"].Answer = "2";
                    }
                }

                // Elapsed time runs from the stored start to the incoming end. For a start of
                // 10:00:00 and an end of 10:12:30 on the same day, the result is "0D:0H:12M:30S".
                // The end date and time are written after converting to UTC and adding 5.5 hours,
                // in "dd-MM-yyyy" and 12-hour "hh:mm:ss tt" form.
                if (startTime != ""  && startTime != null)
                {
                    var end = qMap["sys_end_device"].Answer;
                    DateTime startDateTime = Convert.ToDateTime(startTime);
                    DateTime endDateTime = Convert.ToDateTime(end);
                    TimeSpan timeDifference = endDateTime - startDateTime;
                    qMap["sys_elapsed_time"].Answer = timeDifference.Days + "D:" + timeDifference.Hours + "H:" + timeDifference.Minutes + "M:" + timeDifference.Seconds + "S";
                    // The map must already contain "sys_end_device", "sys_elapsed_time",
                    // "sys_end_date" and "sys_end_time" entries; only their answers are
                    // overwritten here.
                    qMap["sys_end_date"].Answer = endDateTime.ToUniversalTime().AddHours(5.5).ToString("dd-MM-yyyy");
                    qMap["sys_end_time"].Answer = endDateTime.ToUniversalTime().AddHours(5.5).ToString("hh:mm:ss tt");
                }

            }
            else if (respId == 0)
            {
                var start = qMap["sys_start_device"].Answer;
                var end = qMap["sys_end_device"].Answer;
                DateTime startDateTime = Convert.ToDateTime(start);
                DateTime endDateTime = Convert.ToDateTime(end);
                TimeSpan timeDifference = endDateTime - startDateTime;
                // For a brand-new response the elapsed time is fixed at five seconds rather than
                // taken from the span computed above. The end time below is shifted by the same
                // five seconds, so the two agree.
                qMap["sys_elapsed_time"].Answer = "0D:0H:0M:5S";
                qMap["sys_start_date"].Answer = startDateTime.ToUniversalTime().AddHours(5.5).ToString("dd-MM-yyyy");
                qMap["sys_start_time"].Answer = startDateTime.ToUniversalTime().AddHours(5.5).ToString("hh:mm:ss tt");
                qMap["sys_end_date"].Answer = endDateTime.ToUniversalTime().AddHours(5.5).ToString("dd-MM-yyyy");
                // Start and end are both shown as UTC plus 5.5 hours; for example, a start of
                // 04:30 UTC becomes "10:00:00 AM" with the date in "dd-MM-yyyy".
                qMap["sys_end_time"].Answer = endDateTime.ToUniversalTime().AddHours(5.5).AddSeconds(5).ToString("hh:mm:ss tt");
            }
            

            // Extra handling for survey codes that contain this text. Any exception inside the try
            // is swallowed, so the save goes on with the map as it stood when the error happened.
            if (SurveyCode.Contains("anubhavproject"))
            {
                try
                {
                    // if QTier answer is not null
                    var storeId = qMap.ContainsKey("QTier") ? Convert.ToInt32(qMap["QTier"].Answer) : 0;

                    // The four arrays below are fixed lists of numbers. The "QTier" answer is
                    // looked up in them in order, and the first list that contains it sets the
                    // answer to "1", "2", "3" or "4".
                    int[] Qtier1 = { 5, 19, 29, 30, 34, 56, 74, 87, 88, 94, 98, 109, 117, 120, 126, 163, 188, 189, 201, 218, 219, 221, 222, 223, 248, 249, 271, 278, 279, 288, 290, 323, 325, 326, 328, 350, 351, 354, 366, 367, 369, 371, 372, 373, 376, 378, 430, 431, 432, 447, 449, 450, 462, 466, 475, 480, 481, 482, 483, 495, 499, 527, 528, 562, 574, 578, 581, 582, 591, 594, 607, 614, 615, 631, 634, 635, 642, 666, 668, 680, 690, 695, 702, 712, 714, 740, 741, 743, 744, 759, 760, 768, 769, 782, 786, 806, 822, 823, 824, 844, 845, 846, 867, 882, 883, 884, 885, 886, 899, 900, 903, 904, 916, 917, 918, 919, 921, 923, 944, 945, 962, 988, 995, 996, 997, 1003, 1004, 1009, 1019, 1020, 1021, 1031, 1033, 1093, 1044, 1045, 1047, 5011, 5012, 1065, 5013, 1061, 1062, 1079, 1084, 1086, 1087, 1098, 1097, 1109, 1110, 1111, 1126, 1127, 1141, 1144, 1149, 1150, 1151, 1152, 1166, 1209, 1214, 1215, 1237, 1248, 1258, 1259, 1270, 1276, 1287, 1289, 1290, 1317, 1318, 1363, 1364, 1365, 1366, 1367, 1374, 1383, 1388, 1389, 1396, 1414, 1446, 1483, 1484, 1496, 1513, 1514, 1519, 1528, 1605, 1606, 1611, 1612, 1614, 1615, 1620, 1624, 1627, 1631, 1715, 1716, 1721, 1722, 1723, 1750, 1765, 1771, 1772, 1780, 1783, 1784, 1785, 1786, 1787, 1822, 1829, 1830, 1841, 1853, 1856, 1857, 1866, 1870, 1875, 1903, 1963, 1964, 1965, 1966, 1967, 1968, 1969, 1970, 1971, 1972, 1975, 1981, 1990, 1996, 2032, 2066, 2075, 2076, 2077, 2078, 2114, 2115, 2116, 2117, 2118, 2141, 2142, 2143, 2150, 2151, 2152, 2164, 2169, 2170, 2171, 2185, 2186, 2187, 2214, 2215, 2216, 2234, 2235, 2237, 2252, 2265, 2287, 2289, 2290, 2300, 2302, 2303, 2330, 2331, 2332, 2365, 2432, 2433, 2434, 2445, 2446, 2447, 2448, 2474, 2487, 2488, 2494, 2495, 2541, 2562, 2566, 2568, 2612, 2620, 2631, 2639, 2663, 2664, 2666, 2667, 2668, 2669, 2700, 2701, 2704, 2772, 2787, 2790, 2793, 2803, 2841, 2842, 2866, 2879, 2883, 2891, 2892, 2933, 2934, 2965, 2988, 3008, 3009, 3031, 3034, 3059, 3060, 3061, 3065, 3069, 3097, 3099, 3101, 3104, 3105, 3130, 3150, 3156, 3157, 3158, 3182, 3183, 3184, 3196, 3228, 3229, 3239, 3240, 3241, 3242, 3243, 3244, 3247, 3249, 3251, 3292, 3306, 3307, 3309, 3310, 3330, 3331, 3340, 3367, 3409, 3410, 3411, 3438, 3439, 3447, 3448, 3468, 3489, 3497, 3514, 3515, 3526, 3527, 3554, 3557, 3564, 3603, 3608, 3613, 3624, 3656, 3674, 3675, 3677, 3687, 3692, 3693, 3694, 3695, 3696, 3697, 3698, 3699, 3700, 3721, 3725, 3728, 3739, 3751, 3754, 3769, 3771, 3773, 3776, 3796, 3816, 3817, 3867, 3868, 3869, 3875, 3876, 3877, 3878, 3879, 3881, 3907, 3908, 3909, 3910, 3911, 3912, 3987, 3988, 3990, 4022, 4023, 4025, 4026, 4028, 4037, 4039, 4056, 4057, 4059, 4061, 4062, 4063, 4069, 4083, 4107, 4108, 4109, 4127, 4129, 4195, 4196, 4197, 4198, 4225, 4226, 4227, 4228, 4229, 4230, 4237, 4238, 4244, 4245, 4246, 4247, 4248, 4310, 4313, 4317, 4338, 4339, 4340, 4341, 4342, 4343, 4400, 4415, 4419, 4420, 4421, 4422, 4423, 4424, 4425, 4426, 4427, 4431, 4432, 4433, 4452, 4455, 4456, 4463, 4464, 4466, 4574, 4578, 4585, 4587, 4603, 4624, 4642, 4649, 4668, 4669, 4709, 4724, 4725, 4734, 4738, 4740, 4741, 4742, 4796, 4801, 4805, 4806, 4807, 4810, 4858, 4860, 4880, 4881, 4882, 4883, 4884, 4916, 4924, 4925, 4933, 4934, 4935, 4936, 4938, 4939, 4954, 4955, 4956, 4957, 4985, 4987, 4995, 4997, 4998, 5005, 5008, 5016, 5017, 5018, 5019, 5020, 3906, 5021, 5022, 5023, 5024, 3986, 5025, 5026, 5027, 5028, 5029, 5030, 5031, 4601, 93, 21, 5033, 3143, 5034, 3727, 5036, 5037, 5038, 5039, 4708, 5040, 5041, 5043, 5044, 5045, 5046, 5047, 5048, 5049, 3274, 5050, 5051, 5052, 5053, 5054, 4859, 4889, 4810, 5055, 5056, 5057, 5058, 5060, 4917, 5062, 5063, 5064, 5065, 4027, 5067, 3563, 3565, 3562, 5071, 5072, 3305, 5074, 5075, 5076, 954, 955, 953, 3738, 5081, 778, 777, 1821, 1823, 1819, 1820, 5088, 5089, 370, 368, 5092, 5093, 5094, 5095, 5096, 5097, 5098, 5099, 5100, 4621, 1720, 5103, 5104, 5105, 5106, 5107, 5108, 987, 989, 3765, 1231, 5113, 5114, 5115, 5116, 5117, 4809, 4808, 3529, 3528, 2702, 2708, 2698, 2703, 2705, 5127, 1278, 4242, 4243, 4239, 5132, 5133, 5134, 5135, 4235, 1192, 5138, 5139, 5140, 5141, 327, 324, 5144, 5145, 1055, 2966, 5148, 1397, 1999, 4752, 4753, 4754, 4755, 3503, 5158, 2673, 3248, 3250, 5162, 2255, 2258, 4534, 4536, 5168, 1275, 5170, 4203, 4204, 4200, 5174, 5175, 5176, 888, 889, 887, 5180, 5181, 3703, 2493, 1155, 1773, 280, 5187, 5188, 5189, 1942, 1943, 3488, 2653, 5194, 4527, 5196, 3840, 3842, 3841, 3843, 3838, 4179, 5203, 5204, 564, 5206, 3174, 3175, 1491, 2181, 2182, 2180, 4986, 4984, 4983, 5235, 5236, 5237, 5238, 3432, 5240, 4099, 4098, 4096, 4097, 5245, 3782, 837, 835, 836, 713, 5251, 5252, 1973, 5254, 5255, 5256, 5257, 5258, 5259, 5260, 5261, 5262, 5263, 5264, 5265, 5266, 739, 1768, 5269, 270, 269, 268, 5273, 5274, 5275, 5276, 5277, 5278, 5279, 5280, 5281, 5282, 5283, 5284, 5285, 5286, 5287, 5288, 5289, 5290, 5291, 5292, 5293, 5294, 5295, 5296, 5297, 5298, 5299, 5300, 5301, 5302, 5303, 5304, 5305, 5306, 5307, 5308, 5309, 5310, 5311, 5312, 5313, 5314, 5315, 5316, 5317, 5318, 5319, 1497, 5321, 5322, 2203, 5006, 5007, 5326, 5327, 1633, 1630, 5330, 5331, 5332, 5333, 5334, 5335, 2475, 2476, 1752, 1751, 1032, 5341, 5342, 2167, 2168, 5345, 5346, 5347, 5348, 4648, 5350, 5351, 1865, 1862, 5355, 5362, 5363, 5364, 5365, 220, 99, 4888, 3573, 3567, 5371, 2364, 5373, 5374, 5375, 3989, 963, 958, 5379, 5380, 788, 785, 1828, 5384, 383, 5386, 168, 3144, 3149, 1465, 1467, 2162, 2161, 2160, 5411, 3635, 5418, 5419, 2820, 2835, 2830, 2822, 2821, 2827, 5433, 5434, 3351, 3350, 3387, 3352, 3357, 5445, 5446, 5451, 5452, 5453, 5454, 5455, 5456, 5457, 5458, 4646, 1725, 5465, 5490, 5491, 5492, 5493, 3774, 3770, 1238, 5506, 474, 463, 5514, 5517, 5518, 5520, 5523, 5524, 689, 5529, 5530, 5531, 5532, 5533, 5534, 5536, 5537, 5538, 5539, 5540, 5541, 5542, 5543, 5544, 5545, 5546, 5547, 5548, 5549, 5550, 5551, 5552 };
                    int[] Qtier2 = { 1, 10, 11, 12, 37, 48, 59, 66, 72, 81, 82, 103, 135, 160, 164, 172, 176, 187, 192, 202, 212, 214, 216, 228, 231, 232, 238, 239, 240, 241, 252, 258, 260, 261, 262, 293, 294, 295, 296, 297, 300, 307, 308, 320, 334, 335, 336, 337, 340, 343, 345, 361, 393, 394, 396, 403, 406, 437, 439, 442, 444, 454, 457, 458, 491, 492, 500, 501, 515, 529, 533, 535, 541, 545, 549, 559, 565, 567, 570, 603, 606, 610, 613, 619, 621, 624, 626, 649, 657, 663, 693, 699, 703, 707, 716, 724, 725, 730, 732, 733, 742, 755, 771, 775, 802, 803, 804, 817, 825, 829, 838, 848, 849, 851, 858, 859, 868, 869, 870, 871, 891, 906, 907, 910, 911, 912, 913, 914, 929, 934, 936, 937, 938, 942, 951, 967, 980, 981, 992, 1001, 1007, 1008, 1028, 1029, 1034, 1035, 1037, 1038, 1040, 5014, 5015, 1119, 1123, 1124, 1125, 1136, 1137, 1138, 1145, 1176, 1191, 1196, 1200, 1204, 1207, 1211, 1213, 1233, 1241, 1245, 1249, 1253, 1260, 1262, 1265, 1268, 1271, 1279, 1280, 1281, 1282, 1283, 1284, 1359, 1369, 1378, 1382, 1394, 1411, 1417, 1418, 1436, 1444, 1447, 1448, 1456, 1459, 1461, 1480, 1485, 1488, 1500, 1502, 1507, 1509, 1512, 1518, 1544, 1557, 1578, 1579, 1582, 1608, 1617, 1626, 1628, 1629, 1632, 1636, 1637, 1642, 1643, 1645, 1646, 1651, 1652, 1662, 1672, 1706, 1754, 1755, 1775, 1779, 1790, 1793, 1796, 1815, 1832, 1838, 1844, 1845, 1846, 1863, 1864, 1867, 1868, 1877, 1880, 1884, 1892, 1897, 1911, 1912, 1913, 1914, 1915, 1916, 1928, 1944, 1945, 1946, 1948, 2003, 2005, 2061, 2062, 2064, 2065, 2070, 2087, 2088, 2093, 2095, 2100, 2102, 2103, 2107, 2113, 2120, 2121, 2128, 2130, 2131, 2133, 2148, 2158, 2172, 2173, 2176, 2177, 2189, 2190, 2193, 2196, 2199, 2201, 2202, 2205, 2208, 2220, 2221, 2222, 2223, 2224, 2225, 2228, 2230, 2240, 2242, 2260, 2263, 2271, 2272, 2292, 2293, 2294, 2295, 2297, 2304, 2307, 2308, 2327, 2328, 2329, 2408, 2409, 2410, 2411, 2413, 2414, 2430, 2431, 2439, 2450, 2464, 2473, 2477, 2478, 2485, 2497, 2505, 2510, 2517, 2519, 2525, 2526, 2528, 2530, 2533, 2536, 2537, 2539, 2554, 2590, 2601, 2607, 2616, 2640, 2644, 2651, 2677, 2682, 2687, 2692, 2720, 2724, 2732, 2737, 2740, 2749, 2760, 2777, 2779, 2785, 2786, 2798, 2805, 2808, 2813, 2829, 2837, 2845, 2860, 2865, 2868, 2888, 2893, 2897, 2898, 2905, 2912, 2924, 2930, 2931, 2936, 2939, 2940, 2941, 2943, 2944, 2948, 2979, 2981, 2985, 2994, 3002, 3012, 3014, 3018, 3021, 3046, 3047, 3053, 3057, 3074, 3077, 3083, 3086, 3117, 3142, 3152, 3159, 3161, 3164, 3167, 3180, 3194, 3206, 3207, 3208, 3209, 3219, 3232, 3254, 3263, 3270, 3273, 3276, 3277, 3279, 3291, 3293, 3300, 3301, 3303, 3304, 3312, 3313, 3318, 3322, 3338, 3339, 3343, 3346, 3360, 3408, 3419, 3421, 3427, 3435, 3437, 3442, 3451, 3454, 3455, 3456, 3457, 3466, 3474, 3480, 3501, 3519, 3520, 3533, 3534, 3541, 3559, 3577, 3584, 3585, 3591, 3612, 3632, 3649, 3650, 3664, 3673, 3683, 3684, 3705, 3712, 3730, 3731, 3742, 3743, 3757, 3768, 3775, 3777, 3791, 3792, 3793, 3798, 3799, 3800, 3807, 3823, 3824, 3829, 3830, 3831, 3892, 3898, 3900, 3918, 3920, 3923, 3927, 3935, 3940, 3941, 3942, 3945, 3946, 3951, 3952, 3953, 3954, 3958, 3968, 3979, 3981, 3992, 3995, 4001, 4003, 4004, 4010, 4019, 4029, 4031, 4032, 4043, 4052, 4101, 4128, 4135, 4138, 4141, 4142, 4144, 4146, 4147, 4148, 4149, 4150, 4151, 4152, 4168, 4169, 4171, 4172, 4174, 4175, 4176, 4178, 4255, 4257, 4258, 4259, 4260, 4261, 4262, 4263, 4264, 4265, 4269, 4270, 4271, 4272, 4273, 4344, 4347, 4348, 4349, 4350, 4351, 4352, 4353, 4354, 4365, 4377, 4379, 4380, 4381, 4382, 4383, 4384, 4385, 4405, 4411, 4413, 4414, 4467, 4468, 4470, 4476, 4477, 4478, 4479, 4482, 4483, 4496, 4500, 4511, 4539, 4564, 4565, 4572, 4577, 4590, 4592, 4639, 4665, 4666, 4671, 4675, 4686, 4687, 4688, 4689, 4690, 4691, 4692, 4693, 4694, 4695, 4696, 4697, 4698, 4699, 4700, 4701, 4702, 4703, 4704, 4705, 4713, 4715, 4717, 4718, 4780, 4781, 4782, 4783, 4790, 4791, 4816, 4817, 4823, 4824, 4825, 4826, 4827, 4834, 4867, 4868, 4874, 4890, 4918, 4922, 4923, 4946, 4994, 5032, 5042, 5059, 1393, 1395, 5163, 5207, 5208, 5209, 5210, 5211, 5212, 5213, 5214, 5215, 5216, 5217, 5218, 5219, 5220, 5221, 5222, 5223, 5224, 5225, 5352, 5356, 5357, 5358, 5359, 5360, 5361, 5387, 5388, 5389, 5390, 1096, 171, 165, 5397, 3155, 1473, 1479, 2166, 2163, 4945, 4944, 4943, 5413, 5414, 3630, 3633, 3594, 1623, 1616, 1622, 5429, 5430, 2828, 2839, 3345, 3347, 3349, 5443, 5444, 5447, 5448, 5449, 2443, 2449, 4647, 4641, 5464, 5466, 5467, 5468, 1310, 1355, 1297, 1340, 1341, 1343, 1344, 5476, 5477, 5478, 5479, 5480, 5481, 4068, 4073, 4078, 4067, 4080, 4066, 4079, 4076, 4453, 4454, 1002, 5498, 5501, 818, 820, 5504, 5505, 412, 5509, 479, 5511, 5513, 5515, 469, 5519, 5521, 5522, 5526, 5527, 5528, 5535 };
                    int[] Qtier3 = { 2, 9, 14, 17, 23, 26, 27, 31, 32, 41, 42, 43, 44, 52, 53, 55, 57, 61, 63, 64, 68, 71, 79, 80, 89, 90, 91, 92, 95, 106, 110, 114, 115, 119, 130, 132, 133, 139, 145, 148, 150, 154, 161, 166, 173, 174, 179, 190, 195, 197, 200, 203, 208, 209, 215, 227, 236, 242, 244, 245, 253, 255, 259, 265, 273, 274, 275, 277, 284, 302, 303, 306, 318, 321, 329, 331, 332, 338, 339, 344, 348, 357, 359, 360, 365, 377, 379, 386, 395, 400, 401, 411, 424, 425, 467, 468, 471, 472, 476, 478, 488, 489, 490, 493, 497, 502, 507, 511, 514, 536, 540, 544, 551, 554, 558, 560, 561, 569, 576, 593, 608, 617, 618, 627, 630, 636, 638, 639, 650, 653, 654, 660, 662, 670, 683, 685, 688, 694, 698, 700, 704, 706, 710, 717, 723, 726, 728, 729, 731, 734, 745, 746, 748, 749, 753, 756, 761, 772, 773, 779, 787, 798, 800, 826, 827, 830, 831, 833, 853, 854, 864, 865, 872, 875, 890, 901, 902, 905, 908, 924, 927, 943, 947, 949, 950, 956, 959, 972, 974, 976, 982, 998, 999, 1006, 1012, 1018, 1025, 1026, 1027, 1046, 1067, 1070, 1088, 1091, 1095, 1099, 1101, 1106, 1113, 1114, 1115, 1116, 1118, 1140, 1142, 1146, 1148, 1154, 1157, 1179, 1180, 1182, 1188, 1190, 1195, 1198, 1199, 1205, 1216, 1234, 1240, 1242, 1244, 1246, 1247, 1251, 1255, 1256, 1257, 1261, 1272, 1274, 1291, 1292, 1293, 1294, 1305, 1306, 1308, 1309, 1311, 1312, 1313, 1314, 1315, 1322, 1324, 1325, 1326, 1342, 1360, 1368, 1375, 1379, 1386, 1387, 1390, 1403, 1406, 1407, 1413, 1419, 1423, 1424, 1426, 1428, 1431, 1434, 1435, 1437, 1438, 1441, 1445, 1450, 1452, 1455, 1457, 1458, 1460, 1464, 1470, 1472, 1476, 1477, 1482, 1486, 1489, 1490, 1494, 1495, 1505, 1508, 1516, 1523, 1525, 1527, 1531, 1534, 1535, 1539, 1540, 1543, 1553, 1555, 1560, 1566, 1572, 1577, 1580, 1587, 1590, 1593, 1596, 1597, 1598, 1603, 1618, 1634, 1635, 1640, 1641, 1656, 1657, 1660, 1661, 1663, 1664, 1665, 1666, 1668, 1671, 1673, 1675, 1676, 1677, 1679, 1685, 1686, 1690, 1691, 1692, 1693, 1694, 1695, 1696, 1698, 1699, 1701, 1702, 1705, 1707, 1748, 1770, 1776, 1778, 1789, 1791, 1799, 1800, 1802, 1803, 1804, 1808, 1809, 1817, 1818, 1824, 1836, 1843, 1847, 1848, 1854, 1861, 1874, 1876, 1896, 1905, 1906, 1908, 1918, 1921, 1933, 1934, 1935, 1936, 1938, 1940, 1951, 1953, 1959, 1960, 1961, 1976, 1977, 1978, 2007, 2011, 2016, 2034, 2053, 2055, 2058, 2059, 2060, 2068, 2072, 2073, 2074, 2081, 2082, 2086, 2090, 2091, 2092, 2096, 2101, 2109, 2110, 2111, 2123, 2125, 2135, 2140, 2144, 2156, 2175, 2188, 2200, 2206, 2207, 2217, 2233, 2236, 2243, 2250, 2251, 2253, 2254, 2256, 2264, 2267, 2277, 2279, 2282, 2283, 2284, 2298, 2299, 2305, 2306, 2316, 2318, 2319, 2321, 2324, 2325, 2334, 2335, 2336, 2338, 2339, 2340, 2341, 2342, 2343, 2345, 2346, 2349, 2350, 2355, 2360, 2371, 2375, 2379, 2385, 2386, 2424, 2425, 2427, 2435, 2451, 2458, 2466, 2470, 2483, 2491, 2492, 2502, 2503, 2504, 2509, 2520, 2522, 2524, 2529, 2542, 2544, 2547, 2551, 2556, 2557, 2559, 2561, 2565, 2569, 2572, 2595, 2596, 2602, 2606, 2613, 2614, 2617, 2625, 2629, 2632, 2636, 2637, 2645, 2652, 2655, 2660, 2670, 2671, 2676, 2679, 2681, 2683, 2688, 2690, 2693, 2694, 2696, 2697, 2710, 2721, 2726, 2736, 2738, 2741, 2743, 2748, 2750, 2752, 2753, 2754, 2756, 2758, 2763, 2770, 2773, 2774, 2778, 2782, 2783, 2784, 2799, 2801, 2804, 2811, 2812, 2814, 2823, 2826, 2834, 2840, 2848, 2849, 2853, 2857, 2859, 2861, 2863, 2874, 2881, 2890, 2900, 2903, 2916, 2918, 2919, 2923, 2925, 2935, 2945, 2952, 2954, 2963, 2968, 2971, 2975, 2976, 2978, 2990, 2991, 2993, 3001, 3006, 3010, 3015, 3024, 3027, 3035, 3039, 3040, 3042, 3044, 3048, 3051, 3067, 3072, 3073, 3082, 3087, 3089, 3094, 3095, 3100, 3103, 3106, 3107, 3108, 3109, 3115, 3116, 3119, 3120, 3122, 3132, 3135, 3137, 3138, 3147, 3153, 3162, 3170, 3181, 3195, 3198, 3201, 3234, 3237, 3238, 3245, 3246, 3258, 3269, 3271, 3280, 3282, 3283, 3289, 3298, 3308, 3323, 3328, 3329, 3332, 3344, 3353, 3355, 3365, 3371, 3373, 3375, 3380, 3381, 3383, 3385, 3386, 3390, 3392, 3393, 3394, 3395, 3397, 3422, 3423, 3424, 3425, 3440, 3445, 3449, 3452, 3459, 3460, 3461, 3470, 3475, 3481, 3482, 3484, 3490, 3493, 3500, 3507, 3516, 3543, 3545, 3548, 3551, 3552, 3553, 3560, 3561, 3568, 3570, 3572, 3574, 3587, 3598, 3602, 3604, 3606, 3618, 3619, 3620, 3623, 3626, 3629, 3638, 3639, 3641, 3642, 3646, 3647, 3653, 3665, 3667, 3668, 3670, 3678, 3681, 3682, 3702, 3707, 3710, 3711, 3714, 3716, 3723, 3724, 3726, 3729, 3732, 3733, 3734, 3748, 3752, 3753, 3756, 3758, 3759, 3783, 3795, 3802, 3803, 3804, 3805, 3809, 3815, 3821, 3822, 3826, 3827, 3828, 3832, 3833, 3834, 3851, 3864, 3865, 3866, 3873, 3874, 3880, 3882, 3891, 3897, 3901, 3914, 3915, 3916, 3919, 3928, 3929, 3934, 3939, 3943, 3947, 3948, 3949, 3950, 3955, 3966, 3967, 3975, 3980, 3982, 3983, 3985, 3991, 4002, 4005, 4007, 4021, 4030, 4033, 4040, 4041, 4042, 4053, 4058, 4060, 4064, 4070, 4100, 4162, 4163, 4177, 4192, 4193, 4194, 4199, 4215, 4274, 4275, 4276, 4277, 4278, 4279, 4280, 4281, 4282, 4283, 4284, 4285, 4287, 4288, 4290, 4291, 4293, 4294, 4295, 4297, 4298, 4299, 4300, 4301, 4302, 4303, 4305, 4306, 4307, 4308, 4321, 4323, 4326, 4328, 4330, 4332, 4333, 4335, 4402, 4458, 4484, 4487, 4489, 4492, 4493, 4494, 4495, 4497, 4498, 4499, 4501, 4509, 4512, 4515, 4518, 4519, 4526, 4530, 4535, 4538, 4542, 4543, 4562, 4575, 4580, 4581, 4602, 4604, 4605, 4611, 4612, 4614, 4618, 4619, 4620, 4622, 4623, 4627, 4630, 4635, 4637, 4645, 4652, 4672, 4673, 4676, 4677, 4714, 4719, 4720, 4721, 4722, 4735, 4736, 4737, 4743, 4744, 4745, 4746, 4748, 4749, 4768, 4786, 4798, 4799, 4800, 4813, 4814, 4828, 4829, 4830, 4840, 4861, 4862, 4863, 4865, 4866, 4876, 4877, 4878, 4879, 4886, 4891, 4899, 4908, 4909, 4910, 4921, 4929, 4948, 4949, 4950, 4951, 4952, 4959, 4960, 4962, 4963, 4964, 4968, 4969, 4974, 4975, 4976, 4977, 4978, 4991, 5010 };
                    int[] Qtier4 = { 35, 36, 40, 46, 49, 75, 76, 96, 97, 100, 101, 122, 127, 134, 155, 157, 169, 170, 175, 183, 204, 205, 226, 229, 257, 281, 291, 292, 312, 313, 315, 316, 317, 322, 341, 352, 362, 375, 380, 382, 391, 404, 405, 415, 418, 427, 428, 429, 438, 446, 465, 484, 485, 486, 487, 494, 498, 505, 510, 513, 517, 522, 525, 530, 532, 537, 538, 539, 543, 555, 573, 579, 580, 583, 585, 587, 588, 590, 598, 612, 644, 645, 646, 655, 667, 671, 672, 673, 674, 675, 681, 692, 715, 721, 722, 736, 737, 738, 752, 770, 789, 791, 792, 808, 819, 828, 839, 840, 841, 842, 843, 852, 855, 856, 857, 860, 861, 862, 863, 873, 874, 898, 915, 952, 957, 960, 961, 975, 978, 979, 1000, 1005, 1011, 1013, 1014, 1015, 1016, 1022, 1066, 1068, 1069, 1071, 1073, 1074, 1075, 1083, 1089, 1104, 1105, 1108, 1112, 1121, 1143, 1162, 1163, 1164, 1165, 1170, 1172, 1177, 1183, 1187, 1206, 1208, 1210, 1222, 1223, 1227, 1228, 1232, 1243, 1252, 1288, 1296, 1299, 1300, 1301, 1302, 1304, 1316, 1321, 1327, 1328, 1329, 1331, 1332, 1354, 1358, 1371, 1373, 1398, 1408, 1499, 1501, 1503, 1506, 1517, 1524, 1526, 1533, 1537, 1551, 1552, 1554, 1561, 1562, 1563, 1564, 1565, 1573, 1574, 1575, 1585, 1639, 1650, 1700, 1709, 1710, 1711, 1712, 1714, 1724, 1728, 1734, 1737, 1738, 1745, 1756, 1757, 1758, 1759, 1764, 1794, 1801, 1805, 1810, 1811, 1812, 1813, 1814, 1816, 1849, 1850, 1851, 1878, 1885, 1888, 1893, 1898, 1900, 1904, 1907, 1919, 1920, 1922, 1929, 1939, 1980, 1982, 1983, 1984, 1985, 1986, 1987, 1988, 1989, 1993, 1994, 1995, 1997, 2000, 2002, 2004, 2010, 2013, 2014, 2015, 2018, 2019, 2021, 2027, 2028, 2029, 2031, 2033, 2035, 2036, 2037, 2038, 2040, 2043, 2048, 2050, 2056, 2069, 2145, 2149, 2244, 2257, 2285, 2286, 2322, 2333, 2337, 2344, 2351, 2352, 2353, 2354, 2363, 2372, 2373, 2374, 2376, 2381, 2384, 2387, 2389, 2390, 2394, 2395, 2397, 2398, 2400, 2403, 2404, 2405, 2418, 2423, 2426, 2436, 2454, 2455, 2456, 2460, 2467, 2479, 2481, 2512, 2513, 2515, 2516, 2532, 2545, 2546, 2548, 2552, 2553, 2560, 2571, 2574, 2577, 2586, 2597, 2598, 2608, 2611, 2628, 2647, 2654, 2657, 2662, 2672, 2675, 2699, 2706, 2707, 2715, 2717, 2718, 2723, 2727, 2733, 2735, 2739, 2742, 2746, 2747, 2768, 2771, 2776, 2789, 2795, 2800, 2806, 2810, 2824, 2832, 2836, 2847, 2850, 2852, 2854, 2872, 2873, 2876, 2882, 2885, 2894, 2896, 2899, 2904, 2908, 2909, 2915, 2917, 2928, 2937, 2946, 2959, 2961, 2967, 2969, 2984, 2986, 2995, 2996, 2997, 3005, 3007, 3022, 3023, 3025, 3030, 3032, 3038, 3052, 3075, 3090, 3098, 3102, 3110, 3118, 3121, 3127, 3129, 3151, 3154, 3172, 3176, 3177, 3189, 3192, 3202, 3203, 3204, 3205, 3210, 3217, 3222, 3223, 3226, 3227, 3256, 3259, 3264, 3266, 3281, 3287, 3295, 3296, 3297, 3299, 3327, 3333, 3334, 3359, 3362, 3364, 3377, 3391, 3399, 3402, 3404, 3412, 3413, 3414, 3415, 3416, 3417, 3418, 3420, 3444, 3446, 3453, 3458, 3465, 3486, 3494, 3506, 3509, 3513, 3523, 3525, 3530, 3532, 3538, 3556, 3558, 3575, 3578, 3580, 3586, 3595, 3599, 3601, 3605, 3609, 3615, 3634, 3643, 3651, 3652, 3654, 3660, 3662, 3666, 3689, 3713, 3715, 3722, 3736, 3737, 3741, 3746, 3755, 3760, 3772, 3778, 3786, 3794, 3801, 3810, 3814, 3818, 3820, 3825, 3863, 3870, 3872, 3883, 3890, 3893, 3899, 3904, 3913, 3932, 3933, 3937, 3944, 3956, 3959, 3965, 3969, 3970, 3971, 3972, 3973, 3974, 3976, 3993, 3997, 3998, 3999, 4000, 4009, 4036, 4038, 4047, 4048, 4049, 4050, 4051, 4075, 4086, 4111, 4112, 4114, 4115, 4116, 4117, 4130, 4133, 4136, 4137, 4139, 4140, 4143, 4145, 4153, 4154, 4155, 4158, 4159, 4160, 4161, 4181, 4212, 4214, 4216, 4217, 4218, 4219, 4266, 4267, 4268, 4286, 4289, 4292, 4296, 4304, 4309, 4316, 4322, 4334, 4336, 4337, 4378, 4386, 4391, 4398, 4403, 4406, 4407, 4409, 4410, 4416, 4417, 4418, 4428, 4429, 4430, 4469, 4471, 4473, 4474, 4488, 4490, 4503, 4505, 4508, 4510, 4517, 4541, 4548, 4550, 4551, 4554, 4568, 4570, 4584, 4606, 4613, 4615, 4616, 4617, 4629, 4631, 4632, 4633, 4634, 4636, 4638, 4640, 4644, 4670, 4678, 4682, 4684, 4706, 4707, 4712, 4723, 4730, 4739, 4750, 4751, 4759, 4766, 4771, 4774, 4775, 4797, 4803, 4804, 4819, 4831, 4832, 4854, 4855, 4856, 4857, 4869, 4870, 4875, 4900, 4911, 4912, 4914, 4919, 4920, 4958, 4961, 4965, 4966, 4967, 4970, 4972, 4973, 4980, 4981, 4982, 4992, 5002, 5003, 5004, 5009 };

                    // A value found in none of the lists leaves the "QTier" answer unchanged. A
                    // map with no "QTier" key gives 0; if 0 is in none of the lists, nothing
                    // changes, and if the key is missing the assignments below would throw and be
                    // swallowed by the catch.
                    if (Qtier1.Contains(storeId))
                    {
                        qMap["QTier"].Answer = "1";
                    }
                    else if (Qtier2.Contains(storeId))
                    {
                        qMap["QTier"].Answer = "2";
                    }
                    else if (Qtier3.Contains(storeId))
                    {
                        qMap["QTier"].Answer = "3";
                    }
                    else if (Qtier4.Contains(storeId))
                    {
                        qMap["QTier"].Answer = "4";
                    }

                    // When only "StartxDevice" was sent, it is copied into three new system
                    // entries so the timing step below has a start value to work with. Their date
                    // and time answers are raw copies at first and are reformatted right after.
                    if (!qMap.ContainsKey("sys_start_device") && qMap.ContainsKey("StartxDevice"))
                    {
                        qMap.Add("sys_start_device", new Question { Answer = qMap["StartxDevice"].Answer });
                        qMap["sys_start_device"].Code = "sys_start_device";
                        qMap.Add("sys_start_date", new Question { Answer = qMap["StartxDevice"].Answer });
                        qMap["sys_start_date"].Code = "sys_start_date";
                        qMap.Add("sys_start_time", new Question { Answer = qMap["StartxDevice"].Answer });
                        qMap["sys_start_time"].Code = "sys_start_time";
                    }
                    
                    // This recomputes the timing and overrides what the earlier branches wrote,
                    // and here the dates are plain UTC without the 5.5-hour shift.
                    if (qMap.ContainsKey("sys_start_device"))
                    {
                        var start = qMap["sys_start_device"].Answer;
                        var end = qMap["sys_end_device"].Answer;
                        DateTime startDateTime = Convert.ToDateTime(start);
                        DateTime endDateTime = Convert.ToDateTime(end);
                        TimeSpan timeDifference = endDateTime - startDateTime;
                        // A response marked complete in under five minutes has its stored status
                        // set to "3". The local surveyStatus variable was read before this, so
                        // later steps still treat the save as complete.
                        var totalTime = new TimeSpan(0, 5, 0);
                        // For example, a start at 10:00:00 and an end at 10:04:59 is under the
                        // five-minute limit and gets status "3"; an end at 10:05:00 is not under
                        // it and keeps the sent status.
                        if (timeDifference < totalTime && surveyStatus == SurveyStatus.Complete)
                        {
                            qMap["sys_survey_status"].Answer = "3";
                        }
                        qMap["sys_elapsed_time"].Answer = timeDifference.Days + "D:" + timeDifference.Hours + "H:" + timeDifference.Minutes + "M:" + timeDifference.Seconds + "S";
                        // Unlike the branches above, these formats use UTC with no 5.5-hour
                        // offset.
                        qMap["sys_start_date"].Answer = startDateTime.ToUniversalTime().ToString("dd-MM-yyyy");
                        qMap["sys_start_time"].Answer = startDateTime.ToUniversalTime().ToString("hh:mm:ss tt");
                        qMap["sys_end_date"].Answer = endDateTime.ToUniversalTime().ToString("dd-MM-yyyy");
                        qMap["sys_end_time"].Answer = endDateTime.ToUniversalTime().ToString("hh:mm:ss tt");
                    }

                }
                catch
                {

                }
            }

            // The filter is lazy over the map keys, so Count() and ElementAt(i) walk it again on
            // each pass. This works because the map is not changed inside the loop.
            IEnumerable<string> sys = qMap.Keys.Where(x => x.StartsWith("sys_"));
            // Only system keys with a non-null answer are written to the document, so a null
            // system answer leaves any stored value as it is on an update.
            for (int i = 0; i < sys.Count(); i++)
            {
                string questCode = sys.ElementAt(i);
                if (qMap[questCode].Answer != null)
                {
                    // The system variable list decides how each value is stored. A key it does not
                    // know is logged and stored as the raw answer string.
                    SysVar sVar = VarLabelDAL.SysVars.FirstOrDefault(x => x.Name == questCode);
                    if (sVar == null)
                    {
                        Logger.LogDebug("Variable fot this Quest code=" + questCode + " does not exist");
                        doc_k[questCode] = qMap[questCode].Answer;
                    }
                    else
                    {
                        // The five timing fields are always stored as the formatted strings built
                        // above, whatever type the variable list gives them. Other numeric
                        // variables are stored as Int32 and date variables are parsed to a
                        // DateTime.
                        if(sVar.Name == "sys_elapsed_time" || sVar.Name== "sys_start_date" || sVar.Name == "sys_start_time" || sVar.Name == "sys_end_date" || sVar.Name == "sys_end_time")
                            doc_k[questCode] = qMap[questCode].Answer;
                        else if (sVar.Type == VariableTypeConst.NUMERIC)
                            doc_k[questCode] = Convert.ToInt32(qMap[questCode].Answer);
                        else if (sVar.Type == VariableTypeConst.DATE)
                            doc_k[questCode] = DateTime.Parse(qMap[questCode].Answer);
                        else
                            doc_k[questCode] = qMap[questCode].Answer;
                    }
                }
                // Each "sys_disp_other…" key gets a text label "Disposition Remarks", whether or
                // not it has an answer. All such labels are passed to VarLabelDAL.Save in one call
                // after the loop.
                if (questCode.StartsWith("sys_disp_other"))
                {
                    var v = new VariableLabel { Name = questCode, Label = "Disposition Remarks", Type = VariableTypeConst.TEXT };
                    sysData.Add(v);
                }
            }
            // This runs on every save, including when the list is empty.
            VarLabelDAL.Save(sysData);
            

            // These fields are set only when a new record is created, a restart is flagged, or an
            // interview is synced.
            if (isInsert || isRestart || isSync)
            {
                if (isInsert)
                {
                    // A new response id comes from the survey's "RespId" sequence, and is used as
                    // both "_id" and "sys_resp_id" so later updates and history copies can find
                    // it.
                    respId = new PollStudioHelpers.DAL.SequenceDAL(SurveyCode).GetNextSequenceValue("RespId");
                    result["sys_resp_id"] = respId.ToString();
                    doc_k["_id"] = respId;
                    doc_k["sys_resp_id"] = respId;
                }
                // A synced document carries the matched or sent id plus a UTC sync time, because
                // the whole record is replaced below.
                if (isSync)
                {
                    result["sys_resp_id"] = respId.ToString();
                    doc_k["_id"] = respId;
                    doc_k["sys_resp_id"] = respId;
                    doc_k["sys_synced_server"] = DateTime.UtcNow;
                }
                // The restart time uses local server time with DateTime.Now, unlike the UTC times
                // used for sync and close.
                if (isRestart && !isSync)
                {
                    doc_k["sys_restart_server" + versionStr] = DateTime.Now;
                }

                // A complete response gets "IsSavedToDB" = 0; the block below sets the same value
                // for complete non-sync saves, so each path that saves a complete response sets
                // it.
                if (surveyStatus == SurveyStatus.Complete)
                    doc_k["IsSavedToDB"] = 0;
            }

            // Non-sync saves set the close time only when the versioned disposition, such as
            // "sys_disp_2" for version 2, has a non-null answer.
            if (!isSync)
            {
                if (surveyStatus == SurveyStatus.Complete || surveyStatus == SurveyStatus.Terminated)
                {
                    if (surveyStatus == SurveyStatus.Complete)
                        doc_k["IsSavedToDB"] = 0;
                }

                // GetValue is used here rather than the indexer, so a missing disposition key
                // gives null instead of throwing.
                Question disp = qMap.GetValue("sys_disp" + versionStr);
                if (disp != null && disp.Answer != null)
                {
                    doc_k["sys_close_server" + versionStr] = DateTime.UtcNow;
                }
            }

           

            // Every non-system question is flattened into doc_k; system keys were handled above
            // and are skipped here.
            for (int i = 0; i < qMap.Keys.Count; i++)
            {
                string questCode = qMap.Keys.ElementAt(i);
                if (questCode.StartsWith("sys_"))
                    continue;
                var quest = qMap[questCode];

                CreateResponses(doc_k, quest);
            }



            // There are three write paths: insert for a new id, replace by "_id" for sync, and
            // partial Set updates otherwise, so fields not in doc_k stay as they are in the stored
            // document.
            if (isInsert)
                Collection.InsertOne(doc_k);
            else if (isSync)
            {
                // In sync mode the stored document is replaced whole, so any field not in doc_k is
                // lost.
                FilterDefinition<BsonDocument> filterRepl = Builders<BsonDocument>.Filter.Eq("_id", respId);
                Collection.ReplaceOne(filterRepl, doc_k);
            }
            else
            {
                // FindOneAndUpdate is matched by "_id", and doc_k has no "_id" on this path, so
                // every field it holds is included in the Set.
                FilterDefinition<BsonDocument> filterer = Builders<BsonDocument>.Filter.Eq("_id", respId);
                UpdateDefinition<BsonDocument> updater = null;
                // Fields are sent in batches: a batch is flushed when the index is a multiple of
                // 1000 or is the last index. With 2500 fields, the flushes happen at indexes 0,
                // 1000, 2000 and 2499, so the first flush carries one field and later ones carry
                // up to 1000.
                for (int i = 0; i < doc_k.Names.Count(); i++)
                {
                    string questCode = doc_k.Names.ElementAt(i);
                    if (questCode != "_id")
                        updater = updater == null ? Builders<BsonDocument>.Update.Set(questCode, doc_k[questCode]) : updater.Set(questCode, doc_k[questCode]);
                    // updater is reset after each flush so the next batch starts a new Set chain.
                    if (i % 1000 == 0 || i == doc_k.Names.Count() - 1)
                    {
                        if (updater != null)
                            Collection.FindOneAndUpdate(filterer, updater);
                        updater = null;
                    }
                }
            }

            // The history copy reuses doc_k with a new GUID "_id", so each save adds its own
            // snapshot. This has to come after the main write, because it overwrites "_id" on the
            // same document.
            string unique = Guid.NewGuid().ToString();
            doc_k["_id"] = unique;
            doc_k["sys_resp_id"] = respId;
            HistoryCollection.InsertOne(doc_k);

            // IMAGE and SIGNATURE answers are uploaded as files against the user and response id
            // after the data is stored, but never during sync.
            for (int i = 0; i < qMap.Keys.Count; i++)
            {
                string questCode = qMap.Keys.ElementAt(i);
                var quest = qMap[questCode];
                if ((quest.Type == QuestionTypeConst.IMAGE || quest.Type == QuestionTypeConst.SIGNATURE) && !isSync)
                    new InterviewFileDAL(SurveyCode).UploadBase64File(quest, userId, respId);

            }


            return result;
        }
        /// <summary>
        /// Stores one ordering string in a field named after the question code plus "_ConList". A
        /// non-zero id updates that response, and a zero id inserts a new document with just this
        /// field. The write follows the same insert or batched-update pattern as Save and also adds
        /// a history copy. The returned map is always empty.
        /// </summary>
        public Dictionary<string, string> SaveOrders(string questCode, int uniqueid, string ordering)
        {
            BsonDocument doc_k = new BsonDocument();
            Dictionary<string, string> result = new Dictionary<string, string>();

            int respId = uniqueid;
            // A zero id picks insert, and the history copy then records "sys_resp_id" as 0.
            bool isInsert = uniqueid != 0 ? false : true;


            // For example, question code "Q12" gives the field "Q12_ConList".
            string varName = questCode + "_ConList";
            doc_k[varName] = ordering;
            
            // The inserted document has no "_id" or "sys_resp_id" set here.
            if (isInsert)
                Collection.InsertOne(doc_k);
            else
            {
                // doc_k holds a single field here, so the batching loop sends one Set at index 0.
                FilterDefinition<BsonDocument> filterer = Builders<BsonDocument>.Filter.Eq("_id", respId);
                UpdateDefinition<BsonDocument> updater = null;
                for (int i = 0; i < doc_k.Names.Count(); i++)
                {
                    string Code = doc_k.Names.ElementAt(i);
                    if (Code != "_id")
                        updater = updater == null ? Builders<BsonDocument>.Update.Set(Code, doc_k[Code]) : updater.Set(Code, doc_k[Code]);
                    if (i % 1000 == 0 || i == doc_k.Names.Count() - 1)
                    {
                        if (updater != null)
                            Collection.FindOneAndUpdate(filterer, updater);
                        updater = null;
                    }
                }
            }

            // A new GUID gives the history copy its own "_id", separate from the main record.
            string unique = Guid.NewGuid().ToString();
            doc_k["_id"] = unique;
            doc_k["sys_resp_id"] = respId;
            HistoryCollection.InsertOne(doc_k);

            return result;
        }

        /// <summary>
        /// Adds the stored fields for one question to doc. Single values use the question code as
        /// the field name, and per-choice or per-cell values use derived names. Empty answers
        /// become BsonNull so they overwrite older values on update. The OPENEND and
        /// IMAGE/SIGNATURE checks are separate ifs, and from AUDIORECORDING on, only the first
        /// matching type in the else-if chain runs.
        /// </summary>
        public void CreateResponses(BsonDocument doc, Question quest)
        {
            // Open-end answers get their prefix and suffix added before conversion, and the change
            // is kept on the Question object itself. Numeric mode is stored as a double, scroll
            // and plus-minus as Int32, and every other mode, dates included, as the string.
            if (quest.Type == QuestionTypeConst.OPENEND)
            {
                if (!string.IsNullOrEmpty(quest.Answer))
                {
                    // For example, prefix "Rs " and answer "500" give "Rs 500"; GetFilledResponses
                    // strips the prefix again when it reloads.
                    if (!string.IsNullOrEmpty(quest.PrependToAnswer))
                        quest.Answer = quest.PrependToAnswer + quest.Answer;
                    if (!string.IsNullOrEmpty(quest.AppendToAnswer))
                        quest.Answer = quest.Answer + quest.AppendToAnswer;
                    // A non-numeric answer makes Convert throw here, and that stops the whole
                    // Save.
                    if (quest.Mode == QuestionModeConst.NUMERIC)
                        doc[quest.Code] = Convert.ToDouble(quest.Answer);
                    else if (quest.Mode == QuestionModeConst.SCROLL || quest.Mode == QuestionModeConst.PLUSMINUS)
                        doc[quest.Code] = Convert.ToInt32(quest.Answer);
                    else if (quest.Mode == QuestionModeConst.DATE || quest.Mode == QuestionModeConst.DATETIME)
                        doc[quest.Code] = quest.Answer;
                    else
                        doc[quest.Code] = quest.Answer;
                }
                else
                    doc[quest.Code] = BsonNull.Value;
            }
            // Images and signatures store only the attachment name; the file contents are uploaded
            // separately at the end of Save.
            if (quest.Type == QuestionTypeConst.IMAGE || quest.Type == QuestionTypeConst.SIGNATURE)
            {
                if (quest.Attachment != null)
                {
                    doc[quest.Code] = quest.Attachment.Name;
                }
                else
                {
                    doc[quest.Code] = BsonNull.Value;
                }
            }
            // Audio answers are stored as given, and only null becomes BsonNull; an empty string
            // is kept as it is.
            if (quest.Type == QuestionTypeConst.AUDIORECORDING)
            {
                if (quest.Answer != null)
                {
                    doc[quest.Code] = quest.Answer;
                }
                else
                {
                    doc[quest.Code] = BsonNull.Value;
                }
            }
            else if (quest.Type == QuestionTypeConst.SINGLESELECT)
            {
                // A single-select answer is stored as the Int32 choice code, and its "_other"
                // field is written each time an answer exists, as text or null.
                if (!string.IsNullOrEmpty(quest.Answer))
                {
                    doc[quest.Code] = Convert.ToInt32(quest.Answer);
                    if (!string.IsNullOrEmpty(quest.OtherAnswer))
                        doc[quest.Code + "_other"] = quest.OtherAnswer;
                    else
                        doc[quest.Code + "_other"] = BsonNull.Value;
                }
                else
                {
                    doc[quest.Code] = BsonNull.Value;
                    // With no answer, "_other" is cleared only when the question has exactly one
                    // choice and that choice is marked Other.
                    if (quest.Choices != null && quest.Choices.Count == 1 && quest.Choices[0].Other == true)
                        doc[quest.Code + "_other"] = BsonNull.Value;
                }
            }
            else if (quest.Type == QuestionTypeConst.SCROLL)
            {
                if (!string.IsNullOrEmpty(quest.Answer))
                {
                    doc[quest.Code] = Convert.ToInt32(quest.Answer);
                }
                else
                {
                    doc[quest.Code] = BsonNull.Value;
                }
            }
            else if (quest.Type == QuestionTypeConst.MULTISELECT)
            {
                // Without a choice list nothing is written for this question; the message is
                // logged and the method returns.
                if (quest.Choices == null)
                {
                    Logger.Log("Please check why quest.Choices null while saving RespId " + doc["sys_resp_id"] + " question " + quest.Code);
                    return;
                }
                // Each non-header choice becomes its own field: selected gives 1, unselected gives
                // 0, and not set gives null. For question "Q5" with choice "3" selected, "Q5_3" =
                // 1.
                quest.Choices.ForEach(choice =>
                {
                    if (choice.IsHeader != true)
                    {
                        string name = quest.Code + "_" + choice.Code;
                        if (choice.Selected == true)
                            doc[name] = 1;
                        else if (choice.Selected == false)
                            doc[name] = 0;
                        else
                            doc[name] = BsonNull.Value;

                        // The other-text field, such as "Q5_3_other", is kept only while that
                        // choice is selected; otherwise it is set to null.
                        if (choice.Other == true)
                        {
                            if (!string.IsNullOrEmpty(choice.OtherAnswer) && choice.Selected == true)
                                doc[quest.Code + "_" + choice.Code + "_other"] = choice.OtherAnswer;
                            else
                                doc[quest.Code + "_" + choice.Code + "_other"] = BsonNull.Value;
                        }
                    }
                });
            }
            else if (quest.Type == QuestionTypeConst.OPENENDLOOP)
            {
                if (quest.Choices == null)
                {
                    Logger.Log("Please check why quest.Choices null while saving RespId " + doc["sys_resp_id"] + " question " + quest.Code);
                    return;
                }
                // Each non-header choice field is first set to null, then an Other choice
                // overwrites the same field with its text, so only Other choices can carry a
                // value.
                quest.Choices.ForEach(choice =>
                {
                    if (choice.IsHeader != true)
                    {
                        string name = quest.Code + "_" + choice.Code;
                        doc[name] = BsonNull.Value;

                        if (choice.Other == true)
                        {
                            if (!string.IsNullOrEmpty(choice.OtherAnswer))
                                doc[quest.Code + "_" + choice.Code] = choice.OtherAnswer;
                            else
                                doc[quest.Code + "_" + choice.Code] = BsonNull.Value;
                        }
                    }
                });
            }
            else if (quest.Type == QuestionTypeConst.RANKING)
            {
                // Rankings store each non-header choice's rank as Int32 under "code_choice", or
                // null when it is not ranked.
                quest.Choices.ForEach(choice =>
                {
                    if (choice.IsHeader != true)
                    {
                        if (!string.IsNullOrEmpty(choice.Answer))
                        {
                            doc[quest.Code + "_" + choice.Code] = Convert.ToInt32(choice.Answer);
                        }
                        else
                        {
                            doc[quest.Code + "_" + choice.Code] = BsonNull.Value;
                        }
                    }
                });
            }
            else if (quest.Type == QuestionTypeConst.HOTSPOT)
            {
                // Each hotspot answer is serialized to JSON and read back as a Point, then written
                // as "X:Y" and joined with ToCsv. GetFilledResponses splits it back the same way.
                if (quest.Answers != null && quest.Answers.Count > 0)
                {
                    // For example, a point at X=12.5, Y=40 becomes "12.5:40".
                    var pts = quest.Answers.Select(x => JsonConvert.DeserializeObject<Point>(x.ToString())).Select(x => x.X + ":" + x.Y).ToList();
                    doc[quest.Code] = pts.ToCsv();
                }
                else
                    doc[quest.Code] = BsonNull.Value;
            }
            else if (quest.Type == QuestionTypeConst.GRID || quest.Type == QuestionTypeConst.DARTBOARD)
            {
                // Direction decides whether rows or columns are the sub-questions that get their
                // own variables.
                List<ChoiceRowCol> subQuests = quest.Direction == GridQuestionDirectionConst.ROW ? quest.Rows : quest.Columns;
                if (subQuests == null)
                {
                    Logger.Log("Please check why subquests null while saving RespId " + doc["sys_resp_id"] + " question " + quest.Code);
                    return;
                }
                foreach (var subQuest in subQuests)
                {
                    // Non-dropdown single-select sub-questions, and every sub-question when the
                    // grid mode is DRAGDROP or CONSTANTSUMKNOB, store one Int32 value per
                    // sub-question. All other sub-questions store one value per cell.
                    if ((subQuest.Type == QuestionTypeConst.SINGLESELECT && subQuest.Mode != QuestionModeConst.DROPDOWN) || quest.Mode == QuestionModeConst.DRAGDROP || quest.Mode == QuestionModeConst.CONSTANTSUMKNOB)
                    {
                        // The variable name comes from VarLabelDAL.GetVariableCodeGrid; a null
                        // cell code asks for the sub-question level name.
                        string subQuestVarCode = VarLabelDAL.GetVariableCodeGrid(quest, subQuest, null);
                        if (!string.IsNullOrEmpty(subQuest.Answer))
                            doc[subQuestVarCode] = Convert.ToInt32(subQuest.Answer);
                        else
                            doc[subQuestVarCode] = BsonNull.Value;
                    }
                    else
                    {
                        // Each cell's stored type depends on the sub-question: constant-sum and
                        // dropdown cells are stored as Int32, multi-select cells as 1, 0 or null,
                        // and open-end cells as a double in numeric mode or as a string otherwise.
                        foreach (var cell in subQuest.Cells)
                        {
                            // Constant-sum is checked first, so a constant-sum sub-question is
                            // handled here whatever its type.
                            if (subQuest.Mode == QuestionModeConst.CONSTANTSUM)
                            {
                                string cellVar = VarLabelDAL.GetVariableCodeGrid(quest, subQuest, cell.Code);

                                if (!string.IsNullOrEmpty(cell.Answer))
                                {
                                    doc[cellVar] = Convert.ToInt32(cell.Answer);
                                }
                                else
                                    doc[cellVar] = BsonNull.Value;
                            }
                            else if (subQuest.Type == QuestionTypeConst.MULTISELECT)
                            {
                                // Multi-select cells follow the same 1, 0 and null rule as
                                // multi-select choices.
                                string cellVar = VarLabelDAL.GetVariableCodeGrid(quest, subQuest, cell.Code);

                                if (cell.Selected == true)
                                    doc[cellVar] = 1;
                                else if (cell.Selected == false)
                                    doc[cellVar] = 0;
                                else
                                    doc[cellVar] = BsonNull.Value;
                            }
                            else if (subQuest.Type == QuestionTypeConst.SINGLESELECT && subQuest.Mode == QuestionModeConst.DROPDOWN)
                            {
                                string cellVar = VarLabelDAL.GetVariableCodeGrid(quest, subQuest, cell.Code);

                                if (!string.IsNullOrEmpty(cell.Answer))
                                    doc[cellVar] = Convert.ToInt32(cell.Answer);
                                else
                                    doc[cellVar] = BsonNull.Value;
                            }
                            else if (subQuest.Type == QuestionTypeConst.OPENEND || subQuest.Mode == QuestionModeConst.CONSTANTSUM)
                            {
                                // Open-end cells are stored as numbers only in numeric mode; other
                                // modes keep the text.
                                string cellVar = VarLabelDAL.GetVariableCodeGrid(quest, subQuest, cell.Code);

                                if (!string.IsNullOrEmpty(cell.Answer))
                                {
                                    if (subQuest.Mode == QuestionModeConst.NUMERIC || subQuest.Mode == QuestionModeConst.CONSTANTSUM)
                                        doc[cellVar] = Convert.ToDouble(cell.Answer);
                                    else
                                        doc[cellVar] = cell.Answer;
                                }
                                else
                                    doc[cellVar] = BsonNull.Value;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets a quota flag in the question map and returns 2 or 1. The last question in map order
        /// that is marked IsQuota and has an answer is the one used. Its QuotaType sets the return
        /// value, 2 for type 2 and 1 otherwise, and 1 is also returned when there is no quota
        /// question.
        /// </summary>
        public int CheckQuota(string surveyCode, Dictionary<string, Question> qMap)
        {
            string kField = "";
            string q = "";
            bool hasQuota = false;
            int check = 1;
            DataDAL dDal = new DataDAL(surveyCode);
            List<BsonDocument> all = new List<BsonDocument>();

            // Later quota questions overwrite kField and q, so only one quota is checked per call.
            for (int i = 0; i < qMap.Keys.Count; i++)
            {
                string c = qMap.Keys.ElementAt(i);
                Question quest = qMap[c];
                if (quest.IsQuota == true && quest.Answer != null)
                {
                    // The flag question is named code + "Quota" + answer, so answer "2" on "Q3"
                    // targets "Q3Quota2", and that key must exist in the map.
                    check = quest.QuotaType == 2 ? 2 : 1;
                    hasQuota = true;
                    kField = c;
                    q = c + "Quota" + quest.Answer;
                }
            }

            if (hasQuota)
            {
                // Loads every stored response into memory and reads its id, status and quota
                // answer. Each document is expected to hold "sys_resp_id", since .Value is read on
                // it.
                all = dDal.Collection.Aggregate().ToList();
                var list = all.Select(x => new
                {
                    sys_resp_id = x.GetIntOrNull("sys_resp_id").Value,
                    sys_survey_status = x.GetString("sys_survey_status"),
                    result = x.GetString(qMap[kField].Code)
                }).ToList();
                // Only responses with status "1" and the same quota answer are counted.
                int done = list.Where(x => x.sys_survey_status == "1" && x.result == qMap[kField].Answer).Count();

                // With a choice quota of 50 and 50 done, the flag is still "Quota Left" because
                // the test is >=. At 51 done it becomes "QuotaFull". An empty choice list, or an
                // answer with no matching choice, also gives "QuotaFull".
                if (qMap[kField].Choices.Count > 0 && qMap[kField].Choices.FirstOrDefault(x => x.Code == qMap[kField].Answer)?.Quota >= done)
                {
                    qMap[q].Answer = "1";
                    qMap[q].OtherAnswer = "Quota Left";
                }
                else
                {
                    qMap[q].Answer = "2";
                    qMap[q].OtherAnswer = "QuotaFull";
                }
            }
            return check;
        }

        /// <summary>
        /// Each interview is saved in sync mode, one at a time and in list order. An exception
        /// stops the loop, and interviews already saved stay saved.
        /// </summary>
        public void Sync(List<Dictionary<string, Question>> interviews)
        {
            foreach (var i in interviews)
            {
                this.Save(i, true, false);
            }
        }
        /// <summary>
        /// Rebuilds the survey questionnaire filled with the answers of the one stored response
        /// whose keyField equals value. When no response matches, external data is searched, and if
        /// nothing is found there either the result is null. More than one stored match throws.
        /// Answers are read back by the same field-naming rules CreateResponses writes.
        /// </summary>
        public Questionnaire GetFilledResponses(string keyField, BsonValue value, List<string> questions = null)
        {
            var queryable = GetQueryable();
            // All matches are loaded so that duplicates can be detected before one is used.
            List<BsonDocument> all = queryable.Where(x => x[keyField] == value).ToList();

            BsonDocument doc;
            // The fallback takes the first external record that matches and does not check for
            // duplicates.
            if (all.Count() == 0)
            {
                //Search external data
                ExternalDataDAL edDal = new ExternalDataDAL(SurveyCode);
                queryable = edDal.GetQueryable();
                doc = queryable.Where(x => x[keyField] == value).FirstOrDefault();
                if (doc == null)
                    return null;
            }
            else
            {
                if (all.Count() > 1)
                    throw new CustomException("Duplicate records found", null, SurveyCode);

                doc = all.ElementAt(0);
            }


            // A fresh questionnaire for this survey is loaded and its question objects are filled
            // in place, then returned.
            SurveyDAL sDal = new SurveyDAL();
            var quest = sDal.GetQuestionnaire(SurveyCode);
            var qMap = quest.GetQuestionMap();

            QuestionDAL.FormatQuestionnaire(quest);

            //Apply filtering on questions codes
            if (questions != null)
            {
                // With a code list, only those questions are kept, so the answers filled below and
                // the result cover just those questions, plus the system fields added at the end.
                quest.Questions = quest.Questions.Where(x => questions.Any(y => y == x.Code)).ToList();
            }
            foreach (var q in quest.Questions)
            {
                // Open-end and single-select answers are read as strings; an empty or missing
                // field leaves the question's answer untouched.
                if (q.Type == QuestionTypeConst.OPENEND || q.Type == QuestionTypeConst.SINGLESELECT)
                {
                    string answer = doc.GetString(q.Code);
                    if (!string.IsNullOrEmpty(answer))
                    {
                        q.Answer = answer;
                        if (q.Type == QuestionTypeConst.SINGLESELECT)
                        {
                            // A reloaded single-select gets an empty choice list in place of its
                            // loaded choices, along with its "_other" text when stored.
                            q.Choices = new List<ChoiceRowCol>();
                            string otherAnswer = doc.GetString(q.Code + "_other");
                            if (otherAnswer != null)
                                q.OtherAnswer = otherAnswer;
                        }
                        else
                        {
                            // The prefix and suffix added on save are removed only when the text
                            // starts or ends with them; "Rs 500" with prefix "Rs " gives "500".
                            if (!string.IsNullOrEmpty(q.Answer))
                            {
                                if (!string.IsNullOrEmpty(q.PrependToAnswer) && q.Answer.StartsWith(q.PrependToAnswer))
                                    q.Answer = q.Answer.Substring(q.PrependToAnswer.Length);
                                if (!string.IsNullOrEmpty(q.AppendToAnswer) && q.Answer.EndsWith(q.AppendToAnswer))
                                    q.Answer = q.Answer.Substring(0, q.Answer.Length - q.AppendToAnswer.Length);
                            }
                        }
                    }
                }
                else if (q.Type == QuestionTypeConst.MULTISELECT)
                {
                    // Every field that starts with the code plus "_" is a candidate choice, and
                    // "_other" fields are skipped so they are only read as a choice's other text.
                    // The choice code is the field name with "code_" removed.
                    var names = doc.Names.Where(x => x.StartsWith(q.Code + "_"));
                    q.Choices = new List<ChoiceRowCol>();
                    foreach (var name in names)
                    {
                        if (!name.EndsWith("_other"))
                        {
                            ChoiceRowCol choice = new ChoiceRowCol { Code = name.Replace(q.Code + "_", "") };
                            // Stored 1 and 0 map to selected and unselected, and any other value
                            // leaves Selected unset.
                            if (doc[name] == 1)
                                choice.Selected = true;
                            else if (doc[name] == 0)
                                choice.Selected = false;
                            var choiceOther = doc.GetValueOrNull(q.Code + "_" + choice.Code + "_other");
                            if (choiceOther != null)
                                choice.OtherAnswer = choiceOther.ToString();

                            q.Choices.Add(choice);
                        }
                    }
                }
                else if (q.Type == QuestionTypeConst.RANKING)
                {
                    var names = doc.Names.Where(x => x.StartsWith(q.Code + "_"));
                    q.Choices = new List<ChoiceRowCol>();
                    foreach (var name in names)
                    {
                        if (!name.EndsWith("_other"))
                        {
                            // Rank values come back as strings, and a null rank becomes the text
                            // BsonNull gives from ToString.
                            ChoiceRowCol choice = new ChoiceRowCol { Code = name.Replace(q.Code + "_", ""), Answer = doc[name].ToString() };
                            q.Choices.Add(choice);
                        }
                    }
                }
                else if (q.Type == QuestionTypeConst.HOTSPOT)
                {
                    // The hotspot string "12.5:40,..." is split into points again by CsvToArray
                    // and ':'.
                    var name = doc.FirstOrDefault(x => x.Name == q.Code);
                    q.Answers = new List<object>();
                    if (name.Value != null && name.Value != BsonNull.Value)
                    {
                        // Each item must have the form "X:Y"; the parts are read with
                        // Convert.ToSingle.
                        var pts = name.Value.ToString().CsvToArray<string>();
                        foreach (var pt in pts)
                        {
                            Point p = new Point();
                            p.X = Convert.ToSingle(pt.Split(':')[0]);
                            p.Y = Convert.ToSingle(pt.Split(':')[1]);
                            q.Answers.Add(p);
                        }
                    }
                }
                else if (q.Type == QuestionTypeConst.GRID || q.Type == QuestionTypeConst.DARTBOARD)
                {
                    // The grid is rebuilt only when at least one field starts with the grid code
                    // plus "_".
                    var answers = doc.Where(x => x.Name.StartsWith(q.Code + "_")).ToList();
                    if (answers.Count > 0)
                    {
                        // Sub-questions come from the loaded questionnaire, so the variable names
                        // must match the ones CreateResponses built from the same structure.
                        List<ChoiceRowCol> subQuests = q.Direction == GridQuestionDirectionConst.ROW ? q.Rows : q.Columns;
                        subQuests.ForEach(obj =>
                        {
                            // Non-dropdown single-select sub-questions read one value by their
                            // grid variable name, and null or missing values are skipped.
                            if (obj.Type == QuestionTypeConst.SINGLESELECT && obj.Mode != QuestionModeConst.DROPDOWN)
                            {
                                string subQuestVarCode = VarLabelDAL.GetVariableCodeGrid(q, obj, null);
                                var subVar = answers.FirstOrDefault(x => x.Name == subQuestVarCode);
                                if (subVar.Value != null && subVar.Value != BsonNull.Value)
                                {
                                    obj.Answer = subVar.Value.ToString();
                                }
                            }
                            else
                            {
                                // Row grids pick cells whose name contains "_r{row}_". Column
                                // grids pick names that end with "_c{column}".
                                string varPart = q.Direction == GridQuestionDirectionConst.ROW ? "_r" + obj.Code + "_" : "_c" + obj.Code;
                                var cellAnswers = answers.Where(x => q.Direction == GridQuestionDirectionConst.ROW ? x.Name.Contains(varPart) : x.Name.EndsWith(varPart));
                                obj.Cells = new List<Cell>();
                                foreach (var cellAnswer in cellAnswers)
                                {
                                    var cellAnswerStr = cellAnswer.Name;
                                    // For a name shaped like "Q7_r1_c2", removing "Q7", then
                                    // "_r1_", then underscores and the letters r and c leaves the
                                    // cell code "2". The column case "_c2" leaves "1". Because
                                    // these letters and underscores are removed, a cell code is
                                    // returned without them.
                                    var cellCode = cellAnswerStr.Replace(q.Code, "").Replace(varPart, "").Replace("_", "").Replace("r", "").Replace("c", "");
                                    Cell cell = new Cell { Code = cellCode };
                                    // Multi-select cells map 1 and 0 back to Selected, and other
                                    // cell types keep their text when it is not null.
                                    if (obj.Type == QuestionTypeConst.MULTISELECT)
                                    {
                                        if (cellAnswer.Value == 1)
                                            cell.Selected = true;
                                        else if (cellAnswer.Value == 0)
                                            cell.Selected = false;
                                    }
                                    else
                                    {
                                        if (cellAnswer.Value != BsonNull.Value)
                                        {
                                            cell.Answer = cellAnswer.Value.ToString();
                                        }
                                    }
                                    obj.Cells.Add(cell);

                                }
                            }
                        });
                    }
                }
            }

            // These system fields are returned as extra open-end questions so that the caller gets
            // the response id, version, status and last question along with the answers.
            var notused = doc.Names.Where(x => x.StartsWith("sys_last_quest") || x == "sys_resp_id" || x == "sys_version" || x == "sys_survey_status").ToList();

            foreach (string v in notused)
            {
                Question q = new Question
                {
                    Code = v,
                    Answer = doc.GetString(v),
                    Type = QuestionTypeConst.OPENEND
                };
                // All of them except the last-question fields are marked numeric.
                if (!v.StartsWith("sys_last_quest"))
                    q.Mode = QuestionModeConst.NUMERIC;
                quest.Questions.Add(q);
            }

            return quest;

        }

        /// <summary>
        /// Tries each key and value pair in the dictionary's order and returns the first
        /// questionnaire found; it returns null when none match. A duplicate match on any key
        /// throws from the single-key overload.
        /// </summary>
        public Questionnaire GetFilledResponses(Dictionary<string, string> keyValues, List<string> questions = null)
        {
            foreach (var k in keyValues.Keys)
            {
                var quest = GetFilledResponses(k, keyValues[k], questions);
                if (quest != null)
                    return quest;
            }

            return null;
        }

    }
}
