/*
 * Image download result: a Content string, raw bytes in Base64Blob, Extension and ETAG.
 */
namespace AgentModel.Model.API.Responses.User
{
    public class APIResponseDownloadImage
    {
        public string Content { get; set; }
        public byte[] Base64Blob { get; set; }
        public string Extension { get; set; }
        public string ETAG { get; set; }
    }
}
