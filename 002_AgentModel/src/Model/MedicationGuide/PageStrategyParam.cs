using AgentModel.Api.Res;
using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentModel.Model.MedicationGuide
{
    public class PageStrategyParam
    {
        private static readonly PrescriptionInfoDto.PrescriptionInfoDtoComparer _prescriptionInfoDtoComparer = new PrescriptionInfoDto.PrescriptionInfoDtoComparer();
        /// <summary>
        /// Returns one entry per Edicode/dik_code pair, keeping the first occurrence in list order.
        /// Every entry whose pair appears more than once is flagged HasDuplicatePillInfo before
        /// de-duplication, so the kept one carries the flag. Null or empty input yields a new empty
        /// list.
        /// </summary>
        public List<PrescriptionInfoDto> GetPrescriptionListWithoutDuplicate()
        {
            if (PrescriptionList is null || PrescriptionList.Count == 0)
            {
                return new List<PrescriptionInfoDto>();
            }
            // Only the list is copied. The flag is set on the shared DTO objects, so the originals
            // in PrescriptionList are modified too.
            var copy = new List<PrescriptionInfoDto>(PrescriptionList);

            var countGroup = copy
                .GroupBy(n => new { n.Edicode, n.dik_code })
                .Select(n => new { code = n.Key, Count = n.Count() })
                .ToDictionary(k => k.code, k => k.Count);

            // The anonymous-type key matches the GroupBy key by value, so this lookup always finds
            // its group. Items with null codes also group together.
            foreach (var item in copy.Where(item => countGroup[new { item.Edicode, item.dik_code }] > 1))
            {
                item.HasDuplicatePillInfo = true;
            }

            // Must run after flagging; reversing the order would leave the counts unseen.
            copy = copy.Distinct(_prescriptionInfoDtoComparer).ToList();

            return copy;
        }

        public List<PrescriptionInfoDto> PrescriptionList { get; set; }
        /// <summary>
        /// 동일 약품의 처방전 약 봉투에 들어가는 복약정보 처리방식 결정
        /// </summary>
        public bool 처방전동일약품처리 { get; set; }
        /// <summary>
        /// 동일 약품의 영수증 약 봉투에 들어가는 복약정보 처리방식 결정
        /// </summary>
        public DisplayType 영수증동일약품처리 { get; set; }
        public string BizNo { get; set; }
        public bool 텍스트어드바이스사용여부 { get; set; }
        public int MaxPageCount { get; set; }
        public string MedicationExpirationDate { get; set; }

        // 특정 언어 BUFFER(OCS 처방전, 밤컴 복약지도서 자동 텍스트 BUFFER)
        public TEXT_LANGUAGE TextLanguage { get; set; }

        /// <summary>
        /// 약 이미지 크기
        /// </summary>
        public 약이미지크기 약이미지크기 { get; set; }

        /// <summary>
        /// 약품식별문자
        /// </summary>
        public DisplayType 약품위치표기 { get; set; }
        /// <summary>
        /// 처방용법
        /// </summary>
        public DisplayType 처방용법표기 { get; set; }
        /// <summary>
        /// 대체조제
        /// </summary>
        public DisplayType 대체조제표시 { get; set; }

        /// <summary>
        /// 병원처방용법출력
        /// </summary>
        public DisplayType 병원처방용법출력 { get; set; }

        /// <summary>
        /// A4효능설명
        /// </summary>
        public DisplayType A4효능설명 { get; set; }

        /// <summary>
        /// 성분명표시
        /// </summary>
        public DisplayType 성분명표시 { get; set; }

        /// <summary>
        /// 약품식별문자
        /// </summary>
        public DisplayType 약품식별문자 { get; set; }

        /// <summary>
        /// 영상안내
        /// </summary>
        public DisplayType 복용법영상안내표기 { get; set; }

        /// <summary>
        /// 필첵 QR코드
        /// </summary>
        public DisplayType 필첵QRCODE표기 { get; set; }
    }
}
