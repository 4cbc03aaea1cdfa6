using AgentModel.Model.DrugInfo;
using AgentModel.Model.Enums;
using AgentModel.Model.MedicationGuide;
using AgentModel.Model.NamedPipe;
using static AgentModel.Model.NamedPipe.RalvitraRequest;
using System;
using System.Collections.Generic;

namespace AgentModel.Model
{
    /// <summary>
    /// Print request extending PrescriptionInfo with pharmacy options and filter lists.
    /// </summary>
    public class PrescriptionsRequest : NamedPipe.RalvitraRequest.PrescriptionInfo
    {
        /// <summary>
        /// 처방리스트.
        /// </summary>
        public List<PrescriptionInfoDto> prescriptionList { get; set; }

        /// <summary>
        /// 약국 사업자 등록번호.
        /// </summary>
        public String bizNo { get; set; }

        /// <summary>
        /// 언어타입.
        /// </summary>
        public MedicationGuideType GuideType { get; set; }

        /// <summary>
        /// ERP 종류.
        /// </summary>
        public ERP_KIND ERPProgramKind { get; set; } = ERP_KIND.SITEPREVIEW;

        /// <summary>
        /// 언어지원 옵션.
        /// </summary>
        public TEXT_LANGUAGE TextLanguage { get; set; }

        /// <summary>
        /// 약효분류표시 여부.
        /// </summary>
        public bool 약효분류표시여부 { get; set; }

        /// <summary>
        /// 고갈영양소출력 여부.
        /// </summary>
        public bool 고갈영양소출력여부 { get; set; }

        /// <summary>
        /// 영양소 갯수제한.
        /// </summary>
        public int 고갈영양소MaxCount { get; set; }

        /// <summary>
        /// 약품 용법지시사항 분류 리스트.
        /// </summary>
        public List<복용시주의사항분류Category> allowCatetories { get; set; }

        /// <summary>
        /// 허용된 텍스트그램 분류.
        /// </summary>
        public List<TextgramCategory> allowTextgrams { get; set; }

        /// <summary>
        /// 출력물에서 제외할 부작용 단어 목록
        /// </summary>
        public string 제외할단어 { get; set; }
    }
}
