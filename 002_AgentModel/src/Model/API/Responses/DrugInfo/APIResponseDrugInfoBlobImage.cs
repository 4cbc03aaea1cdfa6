/*
 * Holds a drug image result: a Content string, raw bytes in Base64Blob, Extension, ETAG and
 * Reason.
 */
namespace AgentModel.Model.API.Responses.DrugInfo
{
    public class APIResponseDrugInfoBlobImage
    {
        public string Content { get; set; }
        public byte[] Base64Blob { get; set; }
        public string Extension { get; set; }
        public string ETAG { get; set; }
        public string Reason { get; set; }
    }
}
