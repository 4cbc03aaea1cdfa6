/*
 * A flat advice view row. 등록일 and Date are non-nullable, so an unset value reads as
 * DateTime.MinValue rather than null.
 */
using System;

namespace AgentModel.Model.MedicationGuide.PharmacistAdvice
{
    public class PharmacistAdviceViewModel
    {
        public int AdviceId { get; set; }

        public int 조합순번 { get; set; }
        
        public string 표준코드 { get; set; }

        public string 어드바이스 { get; set; }
        
        public DateTime 등록일 { get; set; }

        public int MatchCount { get; set; }

        public DateTime Date { get; set; } // 날짜 
    }
}
