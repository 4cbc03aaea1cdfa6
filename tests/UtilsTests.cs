using System;
using System.Text;
using Utils;
using Xunit;

namespace Tests
{
    public class UtilsTests
    {
        private static string B64Url(string s) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void JwtExpiry_IsReadFromTheExpClaim_AndGarbageGivesNull()
        {
            var exp = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds();
            var token = B64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + B64Url("{\"sub\":\"u\",\"exp\":" + exp + "}") + ".sig";

            Assert.True(JwtHelper.IsJwtFormat(token));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime, JwtHelper.GetTokenExpirationInUtc(token));
            Assert.Null(JwtHelper.GetTokenExpirationInUtc("not-a-token"));
        }

        [Fact]
        public void KoreaNow_IsUtcPlusNine()
        {
            var diff = TimeHelper.GetKoreaNow() - DateTime.UtcNow;
            Assert.InRange(diff.TotalHours, 8.99, 9.01);
        }
    }
}
