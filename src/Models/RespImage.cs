/*
 * Three public string fields: filename, base64 text and resp_Id.
 */
namespace Aldabex.PollStudio.Models
{
    public class RespImage
    {
        public string filename;
        public string base64;
        public string resp_Id;
    }
}
