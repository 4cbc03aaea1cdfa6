/*
 * Drug search row keyed by ediCode through the DataAnnotations Key attribute. It holds product
 * code, name, guide, ingredient, vendor, an image flag, modifyAt as a string, and two image
 * fields.
 */
using System.ComponentModel.DataAnnotations;
namespace AgentModel.Model.API.Responses.DrugInfo
{
    public class SearchDrugQueryModel
    {
        [Key]
        public string ediCode { get; set; }
        public string productCode { get; set; }
        public string pillName { get; set; }
        public string guide { get; set; }
        public string ingredient { get; set; }
        public string vendor { get; set; }
        public bool raltavelImage { get; set; }

        // Delta 동기화 관련 필드
        public string modifyAt { get; set; }

        // Database 모델과 호환을 위한 필드
        public string pharmImageFileName { get; set; }
        public string image { get; set; }
    }
}
