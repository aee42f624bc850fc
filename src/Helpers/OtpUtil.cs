/*
 * Sends a text message by filling a stored HTTP API template and calling it, recording every
 * attempt as an OtpLog for the survey; SendOtpAsync runs the same call on the thread pool.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
namespace Aldabex.PollStudio.Helpers
{
    public class OtpUtil
    {        
        /// <summary>
        /// Returns the response body, or a fixed error text after a SystemException whose details
        /// go to the log. The finally block inserts the log on success and failure alike. The otp
        /// value is only logged; message is sent as given.
        /// </summary>
        public static string SendOtp(string surveyCode,string message, int otp, string mobileNo, string api = null)
        {
            OtpLog log = new OtpLog();
            log.CreatedOn = DateTime.UtcNow;
            log.Otp = otp;
            log.MobileNo = mobileNo;
            log.Message = message;
            try
            {
                message = HttpUtility.UrlEncode(message);

                if (api == null)
                    api = AppSettingDAL.GetString(AppSettingConst.SMS_API);

                // Each ';' becomes '&' before the placeholders are filled, so a ';' inside the
                // number or message is left alone.
                api = api.Replace(";", "&");
                api = api.Replace("#MOBILE_NOS#", mobileNo);
                api = api.Replace("#MESSAGE#", HttpUtility.UrlPathEncode(message));

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(api);
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(res.GetResponseStream());
                string response = sr.ReadToEnd();
                sr.Close();
                res.Close();
                log.Success = true;
                log.Response = response;
                return log.Response;
            }
            catch (System.SystemException e)
            {
                log.Success = false;
                log.Response = e.ToString();
                return "Error while sending OTP";
            }
            finally
            {
                new OtpLogDAL(surveyCode).Insert(log);
            }
        }
        public static Task<string> SendOtpAsync(string surveyCode,string message, int otp, string mobileNo, string api = null)
        {
            return Task.Run(() => SendOtp(surveyCode,message, otp, mobileNo, api));
        }
    }
}
