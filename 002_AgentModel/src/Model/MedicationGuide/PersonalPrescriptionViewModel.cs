/*
 * Carries one product's pharmacy-entered extras alongside its EDI_CODE: image file name, front and
 * back colour and marking text, and extra efficacy, category and guidance text. It also holds a
 * dosing-method id and a print-exclusion flag that starts as false.
 */
namespace AgentModel.Model.MedicationGuide
{
    public class PersonalPrescriptionViewModel
    {
        public string EDI_CODE { get; set; }
        public string 약국Base64FileName { get; set; } //jz_image.dik_file_name += '.jpg'
        public string 약국약정보색상앞 { get; set; } //pharm_gubun.dik_forecolor
        public string 약국약정보색상뒤 { get; set; } //pharm_gubun.dik_backcolor
        public string 약국약정보표시앞 { get; set; } //pharm_gubun.dik_shape
        public string 약국약정보표시뒤 { get; set; } //pharm_gubun.dik_main
        public string 약국부가효능설명 { get; set; }
        public string 약국부가입력약효분류 { get; set; }
        public string 약국_간편복약안내 { get; set; }
        public string 약국부가복약지도 { get; set; }
        public int? 복용법ID { get; set; }
        public bool? 출력제외 { get; set; } = false;

        public string modifyAt { get; set; }
    }
}
