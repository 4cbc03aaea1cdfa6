using AgentModel.MedicationGuide;
using AgentModel.Util;
using Xunit;

namespace Tests
{
    public class MedicationGuideTests
    {
        [Fact]
        public void AdviceHtml_KeepsWhitelistedTagsWithOnlyTheirAllowedAttributes()
        {
            var html = HtmlSanitizerUtils.CleanAdviceHtml(
                "<h2 style=\"color:red\">주의</h2><p onclick=\"x()\">복용 <img src=\"https://e.kr/a.png\" onerror=\"y()\" width=\"10\">" +
                "<script>alert(1)</script><a href=\"https://e.kr\">안내</a><a href=\"https://e.kr/x\"></a><span>숨김</span></p>");

            Assert.Equal("<h2>주의</h2><p>복용 <img src=\"https://e.kr/a.png\" width=\"10\">" +
                         "<a href=\"https://e.kr\" target=\"_blank\" rel=\"nofollow\">안내</a></p>", html);
            Assert.Equal("", HtmlSanitizerUtils.CleanHtml(null));
        }

        [Fact]
        public void Doses_AreCutToHundredthsWithoutLosingOne_AndASheetUnitIsValid()
        {
            Assert.Equal("1.15", UnitConverter.ConvertNumber("1.15"));
            Assert.Equal("1.25", UnitConverter.ConvertNumber("1.256"));
            Assert.True(UnitConverter.IsValidUnit("cm/매"));
        }
    }
}
