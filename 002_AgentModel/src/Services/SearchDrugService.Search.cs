using AgentModel.Model.API.Responses.DrugInfo;
using System.Linq;

namespace AgentModel.Services
{
    public partial class SearchDrugService
    {
        /// <summary>
        /// Every product of druginfo.db with its ingredient name and efficacy text (left-joined, so a product
        /// without them is kept); raltavelImage marks a product whose pill image has been made.
        /// </summary>
        private IQueryable<SearchDrugQueryModel> Search()
        {
            return from p in _context.ProductInfos
                   join m in _context.터울주성분 on p.MasterIngredientCode equals m.심평원성분코드 into mm
                   from m in mm.DefaultIfEmpty()
                   join e in _context.터울약효설명 on m.약효설명ID equals (int?)e.약효설명ID into ee
                   from e in ee.DefaultIfEmpty()
                   select new SearchDrugQueryModel
                   {
                       ediCode = p.EdiCode,
                       productCode = p.ProductCode,
                       pillName = p.Name,
                       guide = e.터울버전,
                       ingredient = m.성분명한글,
                       raltavelImage = p.Base64 == true
                   };
        }
    }
}
