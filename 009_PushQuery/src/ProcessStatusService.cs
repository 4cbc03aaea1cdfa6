/*
 * Changes the work-screen flags on stored warehousing rows for one institution. One method finds
 * rows by EDI code and sets ProcessStatus and ProcessDate. The other finds rows by LocalId and
 * sets RecoveryProcessStatus. Both skip DELETED rows, stamp UpdatedAt, save once, and report
 * through ProcessResult with "400" for bad input and "404" when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentModel.Model.PushPush;

namespace PushQuery
{
    /// <summary>
    /// 업무화면에서 처리여부(ProcessStatus) / 회수대상여부(RecoveryProcessStatus)를 변경합니다.
    /// </summary>
    public class ProcessStatusService
    {
        private readonly PushPushLocalDBContext _db;

        public ProcessStatusService(PushPushLocalDBContext db)
        {
            _db = db;
        }

        // ── 약가별 처리여부 ──
        // 같은 약가코드 입고내역의 처리여부를 일괄 변경합니다.
        public ProcessResult SetDrugPriceProcessed(string institutionNo, string ediCode, bool isProcessed)
        {
            // A blank code is rejected before any query runs.
            if (string.IsNullOrWhiteSpace(ediCode))
                return ProcessResult.Fail("약가코드(EdiCode)는 필수입니다.");

            // Every non-deleted row with this code is changed, whatever its lot or supply date.
            var rows = _db.RawWarehousings
                .Where(x => x.InstitutionNo == institutionNo &&
                            x.EdiCode == ediCode &&
                            x.Status != RECORD_STATUS.DELETED)
                .ToList();

            if (rows.Count == 0)
                return ProcessResult.NotFound("해당 약가코드의 입고내역이 없습니다.");

            // A single timestamp is shared so every changed row gets the same ProcessDate and
            // UpdatedAt.
            var now = DateTime.Now;
            foreach (var r in rows)
            {
                r.ProcessStatus = isProcessed ? PROCESS_STATUS.PROCESSED : PROCESS_STATUS.NONE;
                // Clearing the flag also clears ProcessDate.
                r.ProcessDate = isProcessed ? (DateTime?)now : null;
                r.UpdatedAt = now;
            }
            _db.SaveChanges();
            return ProcessResult.Ok(rows.Count);
        }

        // ── 회수내역별 회수대상여부 ──
        // 지정한 회수내역 LocalId들의 회수대상여부를 일괄 변경합니다.
        public ProcessResult SetRecallProcessed(string institutionNo, IReadOnlyCollection<long> ids, bool isProcessed)
        {
            // Null or empty ids return "400" without touching the database.
            if (ids == null || ids.Count == 0)
                return ProcessResult.Fail("대상(ids)이 비어 있습니다.");

            // Ids that are missing, deleted or belong to another institution are skipped without
            // error. AffectedCount counts only the rows that matched.
            var rows = _db.RawWarehousings
                .Where(x => x.InstitutionNo == institutionNo &&
                            ids.Contains(x.LocalId) &&
                            x.Status != RECORD_STATUS.DELETED)
                .ToList();

            if (rows.Count == 0)
                return ProcessResult.NotFound("해당 입고내역이 없습니다.");

            var now = DateTime.Now;
            foreach (var r in rows)
            {
                // Unlike the drug price flag, no processing date is recorded here.
                r.RecoveryProcessStatus = isProcessed ? PROCESS_STATUS.PROCESSED : PROCESS_STATUS.NONE;
                r.UpdatedAt = now;
            }
            _db.SaveChanges();
            return ProcessResult.Ok(rows.Count);
        }
    }

    /// <summary>
    /// ResultCode is null on success, "400" for invalid input and "404" when no rows matched.
    /// </summary>
    public class ProcessResult
    {
        public bool IsSuccess { get; private set; }
        public string Message { get; private set; }
        public string ResultCode { get; private set; }
        public int AffectedCount { get; private set; }

        public static ProcessResult Ok(int affected)
            => new ProcessResult { IsSuccess = true, Message = "OK", AffectedCount = affected };

        public static ProcessResult Fail(string message)
            => new ProcessResult { IsSuccess = false, Message = message, ResultCode = "400" };

        public static ProcessResult NotFound(string message)
            => new ProcessResult { IsSuccess = false, Message = message, ResultCode = "404" };
    }
}
