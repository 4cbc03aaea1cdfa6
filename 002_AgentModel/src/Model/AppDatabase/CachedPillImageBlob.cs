using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.AppDatabase
{
    /// <summary>
    /// 로컬에 캐시된 이미지들을 관리하는 모델
    /// </summary>
    [Table("CachedPillImageBlobs")]
    public class CachedPillImageBlob
    {
        /// <summary>
        /// Case-insensitive, so ".JPG" and ".jpg" both map to image/jpeg.
        /// </summary>
        private static readonly Dictionary<string, string> _extToMime =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { ".jpg", "image/jpeg" },
                { ".jpeg", "image/jpeg" },
                { ".png", "image/png" },
                { ".gif", "image/gif" },
                { ".bmp", "image/bmp" },
                { ".webp", "image/webp" },
                { ".tiff", "image/tiff" },
                { ".ico", "image/x-icon" },
                { ".heic", "image/heic" }, // iPhone
                { ".xiff", "image/xiff" },
                { ".img", "image/png" },
            };

        [Key]
        public string ProductCode { get; set; }        // 이미지와 연결된 제품의 코드
        public DateTime CreationDateTime { get; set; } // 이미지의 등록일
        public DateTime ModificationDateTime { get; set; } // 이미지의 수정일
        /// <summary>
        /// Holds raw image bytes despite the name; Base64 encoding happens only in Base64String.
        /// </summary>
        public byte[] Base64Blob { get; set; }         // 실제 변환된 이미지 바이트 데이터
        public string Extension { get; set; }          // 파일 확장자 (예: .jpg, .png)
        public string ETAG { get; set; }               // 이미지의 UUID (캐시 무효화 용도)
        public string Reason { get; set; }             // 시스템 또는 취급자가 등록하는 이유


        /// <summary>
        /// Computed on every read and not stored.
        /// </summary>
        [NotMapped]
        public string Base64String => ConvertBytesToBase64String(Base64Blob, Extension);

        /// <summary>
        /// 이미지 바이트를 Base64 문자열로 변환(태그 src검증실패 피함)
        /// </summary>
        /// <param name="data">바이트배열</param>
        /// <param name="extension"></param>
        /// <returns></returns>
        private static string ConvertBytesToBase64String(byte[] data, string extension)
        {
            // Returns null when there are no bytes or no extension, so callers must handle a
            // missing image.
            if (data is null || string.IsNullOrEmpty(extension))
                return null;

            var mimeType = ExtensionToMimeType(extension);
            // Data URI form, e.g. ".png" with bytes gives "data:image/png;base64,...", usable
            // directly as an img src.
            return $"data:{mimeType};base64,{Convert.ToBase64String(data)}";
        }

        private static string ExtensionToMimeType(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return "application/octet-stream";
            // An unknown extension falls back to application/octet-stream, which browsers may not
            // render as an image.
            return _extToMime.TryGetValue(extension.ToLower(), out var mimeType)
                ? mimeType
                : "application/octet-stream"; // 기본값: 알 수 없는 형식
        }
    }
}
