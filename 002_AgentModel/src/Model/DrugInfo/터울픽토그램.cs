/*
 * Maps a pictogram row keyed by Code, with a title, an optional image URL, an importance value and
 * a display order. Equality and hashing compare the content fields, so two instances with the same
 * values are treated as the same pictogram, whatever their audit data.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace AgentModel.Model.DrugInfo
{
    public class 터울픽토그램 : 터울PharmInfoBase
    {
        /// <summary>
        /// 픽토그램 코드 (터울복약안내A4.픽토그램Code와 매핑)
        /// </summary>
        [Key]
        public string Code { get; set; }

        /// <summary>
        /// 픽토그램 이미지 URL(선택)
        /// </summary>
        public string? ContentsUrl { get; set; }

        /// <summary>
        /// 픽토그램 제목
        /// </summary>
        [Required(ErrorMessage = "제목이 필요합니다.")]
        public string Title { get; set; }

        /// <summary>
        /// 영문 테스트 (선택)
        /// </summary>
        public string? EnglishText { get; set; }

        /// <summary>
        /// 중요도(선택)
        /// </summary>
        public int? 중요도 { get; set; }

        /// <summary>
        /// 목록 정렬 순서 (낮을수록 앞).
        /// </summary>
        public int? OrderSeq { get; set; } = 0;

        protected bool Equals(터울픽토그램 other)
        {
            // OrderSeq, IsDeleted, the dates and ModifiedBy are left out, so two pictograms that
            // differ only in order or audit data compare equal.
            return Code == other.Code
                   && ContentsUrl == other.ContentsUrl && Title == other.Title
                   && EnglishText == other.EnglishText && 중요도 == other.중요도;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            return obj.GetType() == this.GetType() && Equals((터울픽토그램)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Seeds with 17 and multiplies by 31 for each field, in the same order and over
                // the same fields as Equals. With every field null, the value runs 527, 16337,
                // 506447, 15699857, then 486695567. In .NET, string hashes vary between processes,
                // so these values should not be stored.
                var hashCode = 17;
                hashCode = hashCode * 31 + (Code != null ? Code.GetHashCode() : 0);
                hashCode = hashCode * 31 + (ContentsUrl != null ? ContentsUrl.GetHashCode() : 0);
                hashCode = hashCode * 31 + (Title != null ? Title.GetHashCode() : 0);
                hashCode = hashCode * 31 + (EnglishText != null ? EnglishText.GetHashCode() : 0);
                hashCode = hashCode * 31 + 중요도.GetHashCode();
                return hashCode;
            }
        }
    }
}
