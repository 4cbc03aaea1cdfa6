using System.Collections.Generic;

namespace BeltaDex.Common
{
    /// <summary>
    /// Receipt (진료내역서) options that the digital bag keeps under its own keys in the stored
    /// PrintOptionType JSON, so the display-only bottom area and the digital bag can differ.
    /// </summary>
    public static class ReceiptOptionKeys
    {
        public const string DigitalBagSuffix = "DigitalBag";

        /// <summary>
        /// Shared receipt keys that have a digital-bag copy.
        /// </summary>
        public static readonly IReadOnlyList<string> SplitKeys = new[]
        {
            "영수증번호표기",
            "환자성명표기",
            "조제일자표기",
            "약제비총액표기",
            "본인부담금표기",
            "보험자부담금표기",
            "비급여금액표기",
            "미수금표기",
            "카드수납액표기",
            "현금영수증수납액표기",
            "현금수납액표기",
            "총수납금액표기",
            "현금영수증발생여부",
            "영수증발행일표기",
            "사업자등록번호표기여부",
            "사업장소재지표기여부",
            "고당할인금액표기",
            "야간공휴체크출력여부",
            "건강생활유지비표시여부",
            "경증외래본인부담할증률표시",
            "키오스크카드수납액표기",
            "신분확인번호마스킹",
            "현금승인번호마스킹",
            "사업자등록번호마스킹",
            "영수증사업자표시",
            "영수증동일약품처리",
        };

        public static string ToDigitalBagKey(string key)
        {
            return key + DigitalBagSuffix;
        }
    }
}
