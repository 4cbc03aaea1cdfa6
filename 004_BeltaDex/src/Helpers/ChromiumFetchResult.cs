using PuppeteerSharp;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// BrowserFetcher.DownloadAsync() 결과
    /// </summary>
    public class ChromiumFetchResult
    {
        /// <summary>
        /// 다운로드된 Chromium revision 정보
        /// </summary>
        public RevisionInfo Info { get; set; }

        /// <summary>
        /// 캐시(prefetch) 여부
        /// </summary>
        public bool FromCache { get; set; }
    }
}
