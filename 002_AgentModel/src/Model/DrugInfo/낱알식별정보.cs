/*
 * Maps table 낱알식별정보, holding image paths, processed-image file names, size, mark and colour text,
 * and audit fields. Its IRaltavelImage methods return the stored file-name columns. ProductInfo
 * instead returns fixed names such as "resized.png", so the same image-handling code reads per-row
 * names here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.DrugInfo
{
    [Table("낱알식별정보")]
    public class 낱알식별정보 : IRaltavelImage
    {
        /// <summary>
        /// ProductCode
        /// </summary>
        public string 표준코드 { get; set; }
        public string 약국사업자등록번호 { get; set; }
        /// <summary>
        /// Stored as a string here, unlike the DateTime? modifyAt on 약사어드바이스, so callers must do
        /// any parsing or formatting themselves.
        /// </summary>
        public string modifyAt { get; set; }
        public string modifyUser { get; set; }
        public int? modifyUserType { get; set; }
        public string modifyUserIPAddress { get; set; }
        public string 약이미지 { get; set; }
        public string CROP_IMAGE { get; set; }
        public string REMOVEBG_IMAGE { get; set; }
        public string RESIZE_IMAGE { get; set; }
        public string CROP_IMAGE2 { get; set; }
        public string ResizeFileName { get; set; }
        public string RemoveBgFileName { get; set; }
        public string CropFileName { get; set; }
        public string ConfirmFileName { get; set; }
        public string Base64FileName { get; set; }
        public bool? IsUpdated { get; set; } = false;
        public bool? isDeleted { get; set; } = false;
        public string 약품장축길이 { get; set; }
        public string 약품단축길이 { get; set; }
        public string 표시앞 { get; set; }
        public string 표시뒤 { get; set; }
        public string 색상앞 { get; set; }
        public string 색상뒤 { get; set; }

        /// <summary>
        /// Each getter returns null until its file-name column is filled.
        /// </summary>
        public string GetBase64FileName() => Base64FileName;
        public string GetResizeFileName() => ResizeFileName;
        public string GetRemoveBgFileName() => RemoveBgFileName;
        public string GetCropFileName() => CropFileName;
        public string GetConfirmFileName() => ConfirmFileName;
    }
}
