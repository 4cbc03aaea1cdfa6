/*
 * Counts prescription items that belong to certain dosage-form groups, picks a kiosk label, and
 * loads the pictograms a pharmacy registered for a drug. CountPowderAndSyrupMedicines reads both
 * the personal and drug-info databases by the request's EDI codes. LoadPharmacyPicto is called
 * from Convert while each pill is built; it looks up the pharmacy's pictogram codes first and then
 * resolves them against the shared pictogram table.
 */
using AgentModel.ContentItemWashHandler.Extension;
using AgentModel.Interfaces;
using AgentModel.MedicationGuide.Extension;
using AgentModel.Model;
using AgentModel.Model.DrugInfo;
using AgentModel.Model.MedicationGuide;
using AgentModel.Model.MedicationGuide.PharmacistAdvice;
using AgentModel.Model.NamedPipe;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;

namespace AgentModel.Services
{
    public partial class MedicationService
    {
        /// <summary>
        /// MEDICATION kiosks get an empty label; every other kiosk type gets one label for cash
        /// payment and another for any other payment type.
        /// </summary>
        public static string GetKiosk(KIOSK_TYPE kioskTypeName, PAYMENT_TYPE kioskPaymentType)
        {
            return kioskTypeName switch
            {
                KIOSK_TYPE.MEDICATION => $"",
                _ => $"{(kioskPaymentType == PAYMENT_TYPE.CASH ? "현금" : "카드")}"
            };
        }
        
        
         public int CountPowderAndSyrupMedicines(RalvitraRequest requestBody, string bizNo)
        {
            // A null prescription list yields an empty set; codes are trimmed and blanks dropped,
            // and the set removes duplicates.
            var edis = requestBody.RescriptionInfoList?.Select(n => n.Edicode?.Trim())
                .Where(e => !string.IsNullOrEmpty(e)).ToImmutableHashSet() ?? ImmutableHashSet<string>.Empty;

            // Product codes mapped for this business number; they are not used in the count below.
            var pharmProductCodes =
                _personalDbContext.PharmProductMappings
                    .AsNoTracking()
                    .Where(n => n.BizNo == bizNo && edis.Contains(n.PharmCode))
                    .Select(n => n.ProductCode)
                    .ToImmutableHashSet();
            
            
            if (pharmProductCodes.Any())
            {
                var p = string.Join(",", pharmProductCodes.Select(p => $"'{p}'"));
            }
            
            
            var result = 0;
            // With no EDI codes there is nothing to match, so the count stays 0 and the database
            // is not queried.
            if (edis.Any())
            {
                // Joins products to their EDI mappings and counts joined rows whose EDI code is in
                // the request and whose master ingredient code contains any of four fixed
                // fragments; a product linked to two requested EDI codes is counted twice.
                result = _drugInfoDbContext.ProductInfos
                    .Join(
                        _drugInfoDbContext.ProductCodeEdiMappings,
                        p => p.ProductCode,
                        m => m.ProductCode,
                        (p, m) => new { p, m })
                    .Where(x => edis.Contains(x.m.EdiCode) && (
                        EF.Functions.Like(x.p.MasterIngredientCode, "%SY%") || EF.Functions
                            .Like(x.p.MasterIngredientCode, "%PD%") || EF.Functions.Like(
                            x.p.MasterIngredientCode, "%SS%") || EF.Functions.Like(
                            x.p.MasterIngredientCode, "%GN%")))
                    .Select(x => x.p)
                    .Count();
            }

            return result;
        }
         
         
         // 터울 픽토그램: 약국에서 전송해준 픽토그램을 이용하여 픽토그램 정보를 반환
         private ImmutableHashSet<터울픽토그램> LoadPharmacyPicto(
             RaltavelPillRequest request)
         {
             // Without both database contexts no lookup is possible, so an empty set is returned.
             if (_personalDbContext == null || _drugInfoDbContext == null)
                 return ImmutableHashSet<터울픽토그램>.Empty;
             // Both the EDI code and the pharmacy business number are needed to find the
             // pharmacy's own pictogram rows.
             if (!string.IsNullOrEmpty(request.EDI_CODE) && !string.IsNullOrEmpty(request.PharmBizNo))
             {
                 var 약국텍스트그램Codes = _personalDbContext.약품부가정보_터울픽토그램
                     .Where(n => n.표준코드 == request.EDI_CODE && n.약국사업자등록번호 == request.PharmBizNo)
                     .Select(n => n.픽토그램Code)
                     .ToList();
                 if (약국텍스트그램Codes.Any())
                 {
                     // Resolves the codes to pictogram rows, skipping rows marked deleted (null
                     // counts as not deleted), and copies the listed fields into new objects.
                     return _drugInfoDbContext.터울픽토그램
                         .Where(n => 약국텍스트그램Codes.Contains(n.Code) && (n.IsDeleted == null || n.IsDeleted == false))
                         .OrderBy(n => n.OrderSeq)
                         .ThenByDescending(n => n.중요도)
                         .ThenBy(n => n.Title) // 가나다순 OrderSeq 에 없으면
                         .ToList()
                         .Select(n => new 터울픽토그램
                         {
                             Code = n.Code,
                             Title = n.Title,
                             EnglishText = n.EnglishText,
                             중요도 = n.중요도,
                             ContentsUrl = n.ContentsUrl,
                             IsDeleted = n.IsDeleted
                         })
                         .ToImmutableHashSet();
                 }
             }

             return ImmutableHashSet<터울픽토그램>.Empty;
         }
    }
}
