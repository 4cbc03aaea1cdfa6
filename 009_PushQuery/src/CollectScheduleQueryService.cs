/*
 * Creates, reads, updates and soft-deletes one institution's collect schedules in the local
 * database, and returns each result as a ScheduleResult that wraps a response DTO. Every public
 * method works only on rows of the given institution that are not deleted, through Active. Create
 * and Update check the request with Validate, turn it into an entity with BuildFrom, and refuse it
 * with a 409 result if FindOverlap finds a matching schedule. The changes are saved through the
 * shared context, and rows are turned into DTOs by ToDto, which uses Describe to build the Korean
 * description text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AgentModel.Model.PushPush;
using Microsoft.EntityFrameworkCore;
using PushQuery.Models;

namespace PushQuery
{
    public class CollectScheduleQueryService
    {
        /// <summary>
        /// The context is shared by every call. The tracked entities that Find returns are what
        /// Update and Delete change before SaveChanges.
        /// </summary>
        private readonly PushPushLocalDBContext _db;

        public CollectScheduleQueryService(PushPushLocalDBContext db)
        {
            _db = db;
        }

        public List<ResPushCollectSchedule> GetList(string institutionNo)
        {
            // ToList before ordering runs the sort in memory, so CollectTime is compared as a
            // TimeSpan; ties on the same time fall back to LocalId to keep the order stable.
            // Untracked: the page's context lives as long as the program; the collect timer marks runs through its own.
            return Active(institutionNo).AsNoTracking()
                .ToList()
                .OrderBy(x => x.CollectTime)
                .ThenBy(x => x.LocalId)
                .Select(ToDto)
                .ToList();
        }

        public ScheduleResult Get(string institutionNo, long scheduleId)
        {
            // A LocalId that belongs to another institution, or to a deleted row, also gives 404.
            var schedule = Find(institutionNo, scheduleId);
            return schedule != null
                ? ScheduleResult.Ok(ToDto(schedule))
                : ScheduleResult.NotFound("스케줄을 찾을 수 없습니다.");
        }

        public ScheduleResult Create(string institutionNo, ReqPushCollectSchedule req, bool hasCertificate, bool hasConsent = true)
        {
            // Validate runs first, so a malformed request is reported before the certificate and
            // consent checks. It also guarantees the non-null values that BuildFrom unwraps.
            var error = Validate(req);
            if (error != null) return ScheduleResult.Fail(error);

            if (!hasCertificate) return ScheduleResult.Fail("등록된 인증서가 없습니다. 인증서 등록 후 스케줄을 추가하세요.");
            if (!hasConsent) return ScheduleResult.Fail("자료 가져오기에 동의하지 않으셨습니다. 설정에서 동의해 주세요.");

            var schedule = BuildFrom(req, institutionNo);

            // Null is passed because a new schedule has no row of its own to exclude.
            var overlap = FindOverlap(institutionNo, schedule, null);
            if (overlap != null)
            {
                return ScheduleResult.Conflict(Describe(overlap) + " 스케줄과 겹칩니다.");
            }

            // ModificationDateTime is not set here, so ToDto's UpdatedAt stays empty until the
            // first Update or Delete.
            var now = DateTime.Now;
            schedule.CreationDateTime = now;
            schedule.UpdatedAt = now;

            _db.CollectSchedules.Add(schedule);
            _db.SaveChanges();
            return ScheduleResult.Ok(ToDto(schedule));
        }

        public ScheduleResult Update(string institutionNo, long scheduleId, ReqPushCollectSchedule req)
        {
            // Validation comes before the lookup, so a bad body on an unknown id gives 400, not
            // 404.
            var error = Validate(req);
            if (error != null) return ScheduleResult.Fail(error);

            var schedule = Find(institutionNo, scheduleId);
            if (schedule == null) return ScheduleResult.NotFound("스케줄을 찾을 수 없습니다.");

            var updated = BuildFrom(req, institutionNo);

            // The schedule's own id is excluded, so saving it again with the same values does not
            // conflict with itself.
            var overlap = FindOverlap(institutionNo, updated, scheduleId);
            if (overlap != null)
            {
                return ScheduleResult.Conflict(Describe(overlap) + " 스케줄과 겹칩니다.");
            }

            // Only the schedule fields are copied; InstitutionNo, LocalId, the creation time and
            // the last-run times stay as they were.
            schedule.IsAutoCollect = updated.IsAutoCollect;
            schedule.RepeatType = updated.RepeatType;
            schedule.RepeatDayOfWeek = updated.RepeatDayOfWeek;
            schedule.RepeatDayOfMonth = updated.RepeatDayOfMonth;
            schedule.CollectTime = updated.CollectTime;
            Touch(schedule);

            _db.SaveChanges();
            return ScheduleResult.Ok(ToDto(schedule));
        }

        public ScheduleResult Delete(string institutionNo, long scheduleId)
        {
            var schedule = Find(institutionNo, scheduleId);
            if (schedule == null) return ScheduleResult.NotFound("스케줄을 찾을 수 없습니다.");

            // This is a soft delete: the row stays, but Active hides it, so deleting the same id
            // again returns 404. Auto-collect is switched off as well.
            schedule.IsDeleted = true;
            schedule.IsAutoCollect = false;
            Touch(schedule);

            _db.SaveChanges();
            return ScheduleResult.Ok(ToDto(schedule));
        }

        private IQueryable<CollectSchedule> Active(string institutionNo)
        {
            return _db.CollectSchedules.Where(x => x.InstitutionNo == institutionNo && !x.IsDeleted);
        }

        private CollectSchedule Find(string institutionNo, long scheduleId)
        {
            return Active(institutionNo).FirstOrDefault(x => x.LocalId == scheduleId);
        }

        /// <summary>
        /// Loads all active rows of the institution and compares them in memory. Two schedules
        /// overlap only when they have the same RepeatType and the same exact CollectTime,
        /// including seconds. WEEKLY also needs the same weekday, and MONTHLY the same day of
        /// month. A DAILY 09:00 and a WEEKLY Monday 09:00 are therefore not treated as overlapping,
        /// and 09:30 and 09:30:15 are not either.
        /// </summary>
        private CollectSchedule FindOverlap(string institutionNo, CollectSchedule candidate, long? excludeLocalId)
        {
            return Active(institutionNo).ToList().FirstOrDefault(x =>
                (!excludeLocalId.HasValue || x.LocalId != excludeLocalId.Value) &&
                x.RepeatType == candidate.RepeatType &&
                x.CollectTime == candidate.CollectTime &&
                (candidate.RepeatType != REPEAT_TYPE.WEEKLY || x.RepeatDayOfWeek == candidate.RepeatDayOfWeek) &&
                (candidate.RepeatType != REPEAT_TYPE.MONTHLY || x.RepeatDayOfMonth == candidate.RepeatDayOfMonth));
        }

        private static void Touch(CollectSchedule schedule)
        {
            var now = DateTime.Now;
            schedule.UpdatedAt = now;
            schedule.ModificationDateTime = now;
        }

        private static CollectSchedule BuildFrom(ReqPushCollectSchedule req, string institutionNo)
        {
            // Expects a request that has already passed Validate; otherwise the .Value calls would
            // throw. Day fields that do not fit the repeat type are set to NONE or 0, so a DAILY
            // request's weekday is ignored.
            return new CollectSchedule
            {
                InstitutionNo = institutionNo,
                IsAutoCollect = req.IsAutoCollect,
                RepeatType = req.RepeatType.Value,
                RepeatDayOfWeek = req.RepeatType == REPEAT_TYPE.WEEKLY ? req.RepeatDayOfWeek.Value : REPEAT_DAY_OF_WEEK.NONE,
                RepeatDayOfMonth = req.RepeatType == REPEAT_TYPE.MONTHLY ? req.RepeatDayOfMonth.Value : 0,
                CollectTime = ParseTime(req.CollectTime).Value
            };
        }

        /// <summary>
        /// Returns the first error message in order of the checks, or null if the request is valid.
        /// Day 31 is accepted for any month.
        /// </summary>
        internal static string Validate(ReqPushCollectSchedule req)
        {
            if (req == null) return "요청 본문이 비어 있습니다.";

            if (req.RepeatType == null) return "RepeatType은 필수입니다.";
            if (ParseTime(req.CollectTime) == null) return "CollectTime은 HH:mm 형식이어야 합니다.";

            if (req.RepeatType == REPEAT_TYPE.WEEKLY && (req.RepeatDayOfWeek == null || req.RepeatDayOfWeek == REPEAT_DAY_OF_WEEK.NONE))
                return "WEEKLY 스케줄은 RepeatDayOfWeek가 필요합니다.";

            if (req.RepeatType == REPEAT_TYPE.MONTHLY && (req.RepeatDayOfMonth == null || req.RepeatDayOfMonth < 1 || req.RepeatDayOfMonth > 31))
                return "MONTHLY 스케줄은 RepeatDayOfMonth(1~31)가 필요합니다.";

            return null;
        }

        /// <summary>
        /// Accepts "HH:mm" or "HH:mm:ss" after trimming, for example " 09:30 " gives 9h30m and
        /// "09:30:15" keeps the 15 seconds. Empty, whitespace or any other shape gives null.
        /// </summary>
        internal static TimeSpan? ParseTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            string[] formats = { "hh\\:mm", "hh\\:mm\\:ss" };
            TimeSpan parsed;
            return TimeSpan.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : (TimeSpan?)null;
        }

        internal static ResPushCollectSchedule ToDto(CollectSchedule x)
        {
            return new ResPushCollectSchedule
            {
                ScheduleId = x.LocalId,
                InstitutionNo = x.InstitutionNo,
                IsAutoCollect = x.IsAutoCollect,
                RepeatType = x.RepeatType,
                RepeatDayOfWeek = x.RepeatDayOfWeek,
                RepeatDayOfMonth = x.RepeatDayOfMonth,
                CollectTime = x.CollectTime.ToString("hh\\:mm\\:ss"),
                RepeatDescription = Describe(x),
                LastRunAt = x.LastRunDateTime,
                LastSuccessAt = x.LastSuccessDateTime,
                CreatedAt = x.CreationDateTime,
                UpdatedAt = x.ModificationDateTime
            };
        }

        internal static string Describe(CollectSchedule schedule)
        {
            // Seconds are dropped here, so a conflict message can show the same time as a schedule
            // that differs only in seconds.
            var time = schedule.CollectTime.ToString("hh\\:mm");

            switch (schedule.RepeatType)
            {
                case REPEAT_TYPE.DAILY: return "매일 " + time;
                case REPEAT_TYPE.WEEKDAY: return "평일 " + time;
                case REPEAT_TYPE.WEEKLY: return "매주 " + DayName(schedule.RepeatDayOfWeek) + " " + time;
                case REPEAT_TYPE.MONTHLY: return string.Format("매월 {0}일 {1}", schedule.RepeatDayOfMonth, time);
                // Any other RepeatType shows just the time.
                default: return time;
            }
        }

        private static string DayName(REPEAT_DAY_OF_WEEK day)
        {
            switch (day)
            {
                case REPEAT_DAY_OF_WEEK.MONDAY: return "월요일";
                case REPEAT_DAY_OF_WEEK.TUESDAY: return "화요일";
                case REPEAT_DAY_OF_WEEK.WEDNESDAY: return "수요일";
                case REPEAT_DAY_OF_WEEK.THURSDAY: return "목요일";
                case REPEAT_DAY_OF_WEEK.FRIDAY: return "금요일";
                case REPEAT_DAY_OF_WEEK.SATURDAY: return "토요일";
                case REPEAT_DAY_OF_WEEK.SUNDAY: return "일요일";
                // NONE and unknown values give an empty name, which leaves a double space in the
                // weekly text.
                default: return string.Empty;
            }
        }
    }
}
