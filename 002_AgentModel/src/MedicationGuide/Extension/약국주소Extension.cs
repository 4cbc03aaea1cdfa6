/*
 * Combines a pharmacy's base address and detail line into one display string. A short base address
 * is followed by an HTML line break.
 */
namespace AgentModel.MedicationGuide.Extension
{
    public class 약국주소
    {
        public string address { get; set; }
        public string addressDetail { get; set; }
    }
    public static class 약국주소Extension
    {
        public static string Handle(this 약국주소 request)
        {
            // A null request, or two empty parts, gives an empty string; a single non-empty part
            // is returned alone.
            if (request == null)
            {
                return "";
            }

            if (string.IsNullOrEmpty(request.address) && string.IsNullOrEmpty(request.addressDetail))
            {
                return "";
            }

            if (!string.IsNullOrEmpty(request.address) && string.IsNullOrEmpty(request.addressDetail))
            {
                return request.address;
            }

            if (string.IsNullOrEmpty(request.address) && !string.IsNullOrEmpty(request.addressDetail))
            {
                return request.addressDetail;
            }

            // Both parts are non-empty by this point, so the null-conditional never sees null. A
            // 15-character address gives "address<br/>detail"; an 18-character one gives "address
            // detail".
            if (request.address?.Length <= 17)
            {
                // 17자 이하이면 개행
                return request.address + "<br/>" + request.addressDetail;
            }

            return request.address + " " + request.addressDetail;

        }
    }
}
