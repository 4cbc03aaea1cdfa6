using AgentModel.Model.PushPush;
using System;

namespace PushCollect
{
    /// <summary>
    /// CollectSchedule 의 판정/계산을 모은 정적 헬퍼.
    /// - 실행 가능 판정(IsCollectDue): 반복 요일 규칙 + 예정 시각 + 오늘 성공 여부 + 실패 재시도 쿨다운.
    /// - 요일 계산(ToRepeatDayOfWeek): DayOfWeek 를 REPEAT_DAY_OF_WEEK(월~일) 로 매핑.
    /// - 재시도 쿨다운(FailBackoff): LastRunDateTime(실행 시각) 기준.
    /// </summary>
    public static class CollectScheduleRule
    {
        /// <summary>LastRun(실행 시각) 기준 실패 재시도 쿨다운.</summary>
        public static readonly TimeSpan FailBackoff = TimeSpan.FromMinutes(30);

        /// <summary>소급 조회 데이터 창 상한(일).</summary>
        public const int MaxCatchUpDays = 90;

        /// <summary>
        /// 지금 자동 실행할 수 있는 상태인가.
        /// true 조건: 미삭제 + IsAutoCollect + 오늘이 반복 요일 규칙 해당 + 예정 시각(오늘 CollectTime) 경과
        ///           + (오늘 성공 기록 없음 OR CollectTime 보다 이른 성공 기록 = 미완료)
        ///           + (LastRun 없음 OR (now - LastRun) >= FailBackoff — 마지막 실행 실패 시 쿨다운)
        /// </summary>
        public static bool IsCollectDue(CollectSchedule schedule, DateTime now)
        {
            if (schedule == null || schedule.IsDeleted || !schedule.IsAutoCollect) return false;

            // 오늘이 수집 요일에 해당하는지 — 아니면 시각이 지났어도 실행하지 않는다.
            if (!IsRepeatDay(schedule, now.Date)) return false;

            var scheduled = now.Date.Add(schedule.CollectTime);
            // Before today's CollectTime nothing runs, even on a repeat day.
            if (now < scheduled) return false; // 예정 시각이 지나지 않음

            // 오늘 이미 성공한 수집이 있으면 스킵. 예정 시각 경과 후 성공했을 때만 완료로 본다 —
            // 그 전 성공은 이번 예정 회차가 아니므로 미완료로 취급.
            if (schedule.LastSuccessDateTime.HasValue && schedule.LastSuccessDateTime.Value >= scheduled) return false;

            // 실패 시 이 쿨다운 동안은 재시도하지 않음.
            if (schedule.LastRunDateTime.HasValue && schedule.LastRunDateTime.Value > now - FailBackoff) return false;

            return true;
        }

        /// <summary>
        /// 이 날짜가 수집 요일 규칙에 해당하는가.
        /// </summary>
        public static bool IsRepeatDay(CollectSchedule schedule, DateTime date)
        {
            switch (schedule.RepeatType)
            {
                case REPEAT_TYPE.Daily:
                    return true;
                case REPEAT_TYPE.WeekDay: // 평일(월~금)
                    return date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday;
                case REPEAT_TYPE.DayOfWeek:
                    return ToRepeatDayOfWeek(date.DayOfWeek) == schedule.RepeatDayOfWeek;
                case REPEAT_TYPE.DayOfMonth:
                    // 해당 월에 그 날짜가 없으면(예: 31일 설정 + 6월) 그 달 마지막 날로 보정.
                    var daysInMonth = DateTime.DaysInMonth(date.Year, date.Month);
                    // For example, 31 in a 30-day month matches the 30th, and in February of a
                    // non-leap year it matches the 28th.
                    return date.Day == Math.Min(schedule.RepeatDayOfMonth, daysInMonth);
                default:
                    return false; // 그 밖의 반복 유형은 수집 판정에 쓰지 않는다.
            }
        }

        /// <summary>
        /// 이번 수집으로 데이터를 보정할 시작 날짜.
        /// LastSuccess 가 window 보다 과거라면 마지막 성공일부터 채운다. 90일을 넘는 과거는
        /// 고정 상한으로 잘라 조회 비용을 통제한다.
        /// </summary>
        public static DateTime ResolveFrom(CollectSchedule schedule, DateTime today, int rangeDays)
        {
            // rangeDays below 1 counts as 1; e.g. today=2026-08-15 with 7 gives 2026-08-09, today
            // included.
            var window = today.Date.AddDays(-(Math.Max(rangeDays, 1) - 1));
            if (schedule == null || !schedule.LastSuccessDateTime.HasValue) return window;
            var last = schedule.LastSuccessDateTime.Value.Date;
            // The start moves back to the last success date only when that date is older than the
            // window.
            var earliest = last < window ? last : window; // 마지막 성공이 window 보다 과거면 그날부터 보정
            var oldestAllowed = today.Date.AddDays(-MaxCatchUpDays); // 90일 상한으로 잘라 조회 비용을 통제
            // Never earlier than 90 days before today, however old the last success is.
            return earliest < oldestAllowed ? oldestAllowed : earliest;
        }

        /// <summary>DateTime.DayOfWeek → REPEAT_DAY_OF_WEEK 값.</summary>
        public static REPEAT_DAY_OF_WEEK ToRepeatDayOfWeek(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday: return REPEAT_DAY_OF_WEEK.Monday;
                case DayOfWeek.Tuesday: return REPEAT_DAY_OF_WEEK.Tuesday;
                case DayOfWeek.Wednesday: return REPEAT_DAY_OF_WEEK.Wednesday;
                case DayOfWeek.Thursday: return REPEAT_DAY_OF_WEEK.Thursday;
                case DayOfWeek.Friday: return REPEAT_DAY_OF_WEEK.Friday;
                case DayOfWeek.Saturday: return REPEAT_DAY_OF_WEEK.Saturday;
                default: return REPEAT_DAY_OF_WEEK.Sunday; // DayOfWeek.Sunday
            }
        }
    }
}
