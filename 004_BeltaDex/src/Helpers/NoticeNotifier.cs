using AgentModel.Model.API.Responses.Dashboard;
using APIClient.Interfaces;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// 에이전트 결과 화면을 열 때 새 공지가 있으면 윈도우 토스트로 알린다.
    /// 보낸 날짜가 오늘·어제인 공지만 골라 보여 준다(며칠 지난 옛 공지로 성가시게 하지 않는다).
    ///
    /// 공지는 대시보드 조회 응답의 공지사항(Notices)이다.
    /// </summary>
    public static class NoticeNotifier
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>공지사항 목록 화면.</summary>
        private const string NoticeListUrl = "https://www.agent-notices.example/Notice";
        /// <summary>공지 상세 화면 주소의 앞부분. 뒤에 조회 응답의 Id 를 붙인다.</summary>
        private const string NoticeReadUrl = "https://www.agent-notices.example/Notice/Read/";

        /// <summary>며칠 전까지의 공지를 알릴지(오늘 포함). 오늘·어제 = 1일.</summary>
        private const int LookbackDays = 1;

        /// <summary>토스트 표시 시간(밀리초).</summary>
        private const int DisplayDurationMs = 8000;

        /// <summary>
        /// 공지를 조회해 최근 공지가 있으면 토스트 한 줄로 알린다.
        /// 어떤 경우에도 호출부를 막지 않는다 — 예외는 로그만 남기고 삼킨다.
        /// </summary>
        /// <param name="today">기준 날짜(기본 지금).</param>
        public static async Task NotifyRecentAsync(IRalviTraApiClient apiClient, DateTime? today = null)
        {
            try
            {
                var response = await apiClient.QueryDashboardAsync().ConfigureAwait(false);
                var notices = response?.Notices;

                // today defaults to local time, matching the calendar-day comparison in
                // SelectRecent.
                var recent = SelectRecent(notices, today ?? DateTime.Now);

                if (recent.Count == 0)
                {
                    // Only notices[0] is logged as the latest, which relies on the response
                    // already being ordered newest first.
                    logger.Info("최근 공지 없음 — 받은 공지 {Count}건, 최신 등록일 {Latest}, 조회 기간 {Days}일",
                        notices?.Count ?? 0,
                        notices != null && notices.Count > 0 ? (notices[0].Date ?? "(빈값)") : "(없음)",
                        LookbackDays);
                    return;
                }

                ToastNotificationManager.ShowInfo(
                    BuildMessage(recent),
                    BuildLaunchUrl(recent),
                    DisplayDurationMs);
                logger.Info("최근 공지사항 {Count}건 알림 (조회 기간 {Days}일)", recent.Count, LookbackDays);
            }
            catch (Exception e)
            {
                // 공지 확인은 부가 기능이다 — 실패해도 에이전트는 계속 돌아간다.
                logger.Warn(e, "공지사항 확인 실패 — 알림 없이 넘어간다");
            }
        }

        /// <summary>
        /// 대시보드 공지에서 최근 공지만 골라 최신순으로 돌려준다.
        /// 오늘·어제(<paramref name="lookbackDays"/>일)에 등록된 공지만이다 —
        /// "오늘 공지사항이 없으면 알림이 안 뜬다"는 이 기준 때문이다.
        /// 등록일을 읽지 못한 공지는 오늘 기준을 판단할 수 없어 건너뛴다.
        /// </summary>
        internal static List<DashboardTextItem> SelectRecent(
            IEnumerable<DashboardTextItem> notices,
            DateTime today,
            int? lookbackDays = null)
        {
            if (notices == null) return new List<DashboardTextItem>();

            int days = lookbackDays.GetValueOrDefault(LookbackDays);
            // Math.Abs makes a negative lookback behave like the positive one, so the window never
            // moves into the future; zero keeps only today.
            DateTime from = today.Date.AddDays(-Math.Abs(days));

            return notices
                .Where(n => n != null && !string.IsNullOrWhiteSpace(n.Title))
                .Select(n => new { Notice = n, Ok = n.TryGetDate(out var d), Date = d })
                .Where(x => x.Ok && x.Date.Date >= from && x.Date.Date <= today.Date)
                .OrderByDescending(x => x.Date)
                .Select(x => x.Notice)
                .ToList();
        }

        /// <summary>최근 공지를 토스트 문구로 만든다. 제목만 보여 주고 나머지는 누르면 연다.</summary>
        internal static string BuildMessage(IReadOnlyList<DashboardTextItem> recent)
        {
            // Callers must pass a non-empty list whose first item has a non-null title;
            // SelectRecent guarantees both, and index 0 is the newest item.
            string first = Shorten(recent[0].Title.Trim());

            if (recent.Count == 1)
                return "새 공지사항\n" + first;

            return $"새 공지사항 {recent.Count}건\n{first} 외 {recent.Count - 1}건";
        }

        /// <summary>
        /// 제목이 길면 잘라 줄임표를 붙인다. 토스트에서 제목 한 줄만 보여 주기 때문이다.
        /// </summary>
        internal static string Shorten(string title, int max = 40)
        {
            if (string.IsNullOrEmpty(title) || title.Length <= max) return title;
            // TrimEnd runs after the cut, so the result may be shorter than max before the
            // ellipsis is added.
            return title.Substring(0, max).TrimEnd() + "…";
        }

        /// <summary>
        /// 토스트를 누르면 열 주소. 공지가 하나면 그 공지의 상세 화면, 여럿이면 목록 화면이다.
        /// 조회 응답의 Id 가 비었으면 목록 화면으로 간다.
        /// </summary>
        internal static Uri BuildLaunchUrl(IReadOnlyList<DashboardTextItem> recent)
        {
            // A blank Id falls through to the list page instead of building a read address with
            // nothing after the slash.
            if (recent.Count == 1 && !string.IsNullOrWhiteSpace(recent[0].Id))
                return new Uri(NoticeReadUrl + recent[0].Id.Trim());

            return new Uri(NoticeListUrl);
        }
    }
}
