using AgentModel.Model.PushPush;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PushSync
{
	/// <summary>
	/// pushpush.db 에서 마지막 업로드 이후 바뀐 행(SyncedAt 없음 또는 UpdatedAt &gt; SyncedAt)을
	/// 현재 인증서 기관 이름으로 서버에 올리고, 성공한 행에 SyncedAt 을, 종류마다 SyncState 를 남긴다.
	/// 실패한 종류는 표시하지 않으므로 다음 실행 때 다시 올라간다.
	/// </summary>
	public class SyncWorker
	{
		/// <summary>입고 한 요청에 담는 행 수.</summary>
		private const int WarehousingBatchSize = 500;
		private const string ConsentType = "CollectTransfer";

		private readonly PushPushLocalDBContext _db;
		private readonly ISyncUploader _uploader;

		public SyncWorker(PushPushLocalDBContext db, ISyncUploader uploader)
		{
			_db = db;
			_uploader = uploader;
		}

		public async Task<SyncRunResult> RunAsync(DateTime now, CancellationToken ct = default)
		{
			// 화면과 같은 기준의 현재 인증서(가장 최근 등록·변경)의 기관만 올린다.
			var cert = _db.LocalCertificates
				.OrderByDescending(x => x.ModificationDateTime ?? x.CreationDateTime)
				.FirstOrDefault();
			if (string.IsNullOrWhiteSpace(cert?.InstitutionNo))
				return SyncRunResult.Skipped("등록된 인증서가 없습니다.");

			var institutionNo = cert.InstitutionNo;
			var result = new SyncRunResult();

			// 동의·철회 자체는 서버가 알아야 하므로 동의 여부와 관계없이 올린다.
			await RunStepAsync(nameof(DataConsent), now, result, () => UploadConsentsAsync(institutionNo, now, result, ct)).ConfigureAwait(false);

			// 동의 없는 수집 자료는 내보내지 않는다.
			if (!_db.DataConsents.Any(x => x.InstitutionNo == institutionNo && x.ConsentType == ConsentType && x.IsAgreed))
			{
				if (result.UploadedCount == 0 && !result.HasFailure)
					result.SkipReason = "자료 전송에 동의하지 않았습니다.";
				return result;
			}

			await RunStepAsync(nameof(RawWarehousing), now, result, () => UploadWarehousingsAsync(institutionNo, now, result, ct)).ConfigureAwait(false);
			await RunStepAsync(nameof(PharmacyClaimProgress), now, result, () => UploadClaimsAsync(institutionNo, now, result, ct)).ConfigureAwait(false);
			await RunStepAsync(nameof(CollectSchedule), now, result, () => UploadSchedulesAsync(institutionNo, now, result, ct)).ConfigureAwait(false);
			await RunStepAsync(nameof(LocalCertificate), now, result, () => UploadCertificateMetaAsync(cert, result, ct)).ConfigureAwait(false);
			return result;
		}

		/// <summary>
		/// 한 종류를 올린다. 보낼 것이 없으면(null) SyncState 를 건드리지 않는다.
		/// 업로드 실패는 Failures 에 남기고 다음 종류로 넘어간다.
		/// </summary>
		private async Task RunStepAsync(string tableName, DateTime now, SyncRunResult result, Func<Task<long?>> upload)
		{
			long? accepted;
			try
			{
				accepted = await upload().ConfigureAwait(false);
			}
			catch (SyncUploadException ex)
			{
				var failed = State(tableName);
				failed.LastAttemptDateTime = now.ToUniversalTime();
				failed.ConsecutiveFailureCount++;
				failed.LastError = ex.Message;
				_db.SaveChanges();
				result.Failures.Add(tableName + ": " + ex.Message);
				return;
			}
			if (accepted == null) return;

			var state = State(tableName);
			state.LastAttemptDateTime = now.ToUniversalTime();
			state.LastSuccessDateTime = state.LastAttemptDateTime;
			if (accepted.Value > state.LastSyncedLocalId) state.LastSyncedLocalId = accepted.Value;
			state.ConsecutiveFailureCount = 0;
			state.LastError = null;
			_db.SaveChanges();
		}

		private SyncState State(string tableName)
		{
			var state = _db.SyncStates.Find(tableName);
			if (state == null)
			{
				state = new SyncState { TableName = tableName };
				_db.SyncStates.Add(state);
			}
			return state;
		}

		private async Task<long?> UploadWarehousingsAsync(string institutionNo, DateTime now, SyncRunResult result, CancellationToken ct)
		{
			long? accepted = null;
			long lastId = 0;
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				// LocalId 로 넘겨 가며 읽어 한 실행 안에서 같은 행을 두 번 보내지 않는다.
				var rows = _db.RawWarehousings
					.Where(x => x.InstitutionNo == institutionNo && x.LocalId > lastId
								&& (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
					.OrderBy(x => x.LocalId)
					.Take(WarehousingBatchSize)
					.ToList();
				if (rows.Count == 0) break;

				var sent = await _uploader.UploadWarehousingsAsync(institutionNo, rows, ct).ConfigureAwait(false);
				lastId = rows[rows.Count - 1].LocalId;
				MarkSynced(rows, now);
				result.UploadedCount += rows.Count;
				accepted = Math.Max(accepted ?? 0, sent.AcceptedLocalId > 0 ? sent.AcceptedLocalId : lastId);
				if (rows.Count < WarehousingBatchSize) break;
			}
			return accepted;
		}

		private async Task<long?> UploadClaimsAsync(string institutionNo, DateTime now, SyncRunResult result, CancellationToken ct)
		{
			var snapshots = _db.ClaimUnclaimedSnapshots
				.Where(x => x.InstitutionNo == institutionNo && (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
				.ToList();
			var batch = new ClaimBatch
			{
				Progresses = _db.ClaimProgresses
					.Where(x => x.InstitutionNo == institutionNo && (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
					.OrderBy(x => x.LocalId).ToList(),
				Returns = _db.ClaimReturns
					.Where(x => x.InstitutionNo == institutionNo && (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
					.OrderBy(x => x.LocalId).ToList(),
				Unpayables = _db.ClaimUnpayables
					.Where(x => x.InstitutionNo == institutionNo && (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
					.OrderBy(x => x.LocalId).ToList(),
				Snapshot = snapshots.OrderByDescending(x => x.QueriedDateTime).FirstOrDefault()
			};
			if (batch.TotalCount == 0) return null;

			// 이 기관 청구현황에서 지금까지 본 가장 큰 LocalId.
			batch.MaxLocalId = _db.ClaimProgresses.Where(x => x.InstitutionNo == institutionNo).Max(x => (long?)x.LocalId) ?? 0;

			var sent = await _uploader.UploadClaimsAsync(institutionNo, batch, ct).ConfigureAwait(false);
			MarkSynced(batch.Progresses, now);
			MarkSynced(batch.Returns, now);
			MarkSynced(batch.Unpayables, now);
			MarkSynced(snapshots, now);
			result.UploadedCount += batch.TotalCount;
			return sent.AcceptedLocalId > 0 ? sent.AcceptedLocalId : batch.MaxLocalId;
		}

		private async Task<long?> UploadSchedulesAsync(string institutionNo, DateTime now, SyncRunResult result, CancellationToken ct)
		{
			// 지운 스케줄(IsDeleted)도 바뀐 행이므로 함께 올라간다.
			var rows = _db.CollectSchedules
				.Where(x => x.InstitutionNo == institutionNo && (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
				.OrderBy(x => x.LocalId)
				.ToList();
			if (rows.Count == 0) return null;

			var sent = await _uploader.UploadCollectSchedulesAsync(institutionNo, rows, ct).ConfigureAwait(false);
			MarkSynced(rows, now);
			result.UploadedCount += rows.Count;
			return sent.AcceptedLocalId > 0 ? sent.AcceptedLocalId : rows.Max(x => x.LocalId);
		}

		private async Task<long?> UploadConsentsAsync(string institutionNo, DateTime now, SyncRunResult result, CancellationToken ct)
		{
			var rows = _db.DataConsents
				.Where(x => x.InstitutionNo == institutionNo && (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
				.OrderBy(x => x.LocalId).ToList();
			var history = _db.DataConsentHistories
				.Where(x => x.InstitutionNo == institutionNo && (x.SyncedAt == null || x.UpdatedAt > x.SyncedAt))
				.OrderBy(x => x.LocalId).ToList();
			if (rows.Count == 0 && history.Count == 0) return null;

			var sent = await _uploader.UploadConsentsAsync(institutionNo, rows, history, ct).ConfigureAwait(false);
			MarkSynced(rows, now);
			MarkSynced(history, now);
			result.UploadedCount += rows.Count + history.Count;
			return sent.AcceptedLocalId > 0 ? sent.AcceptedLocalId : rows.Select(x => x.LocalId).DefaultIfEmpty(0).Max();
		}

		/// <summary>
		/// 인증서에는 SyncedAt 이 없어, 등록·변경·수집 시각이 마지막 성공(SyncState)보다 뒤면 메타를 올린다.
		/// </summary>
		private async Task<long?> UploadCertificateMetaAsync(LocalCertificate cert, SyncRunResult result, CancellationToken ct)
		{
			var state = _db.SyncStates.Find(nameof(LocalCertificate));
			var changedAt = cert.ModificationDateTime ?? cert.CreationDateTime;
			if (cert.LastSyncDate.HasValue && cert.LastSyncDate.Value > changedAt) changedAt = cert.LastSyncDate.Value;
			// SyncState 의 시각은 UTC 로 저장된다.
			if (state?.LastSuccessDateTime != null
				&& changedAt <= DateTime.SpecifyKind(state.LastSuccessDateTime.Value, DateTimeKind.Utc).ToLocalTime())
				return null;

			var sent = await _uploader.UploadCertificateMetaAsync(cert.InstitutionNo, new CertificateMetaPayload
			{
				CertName = cert.CertName,
				ExpDate = cert.ExpDate,
				LastCollectedAt = cert.LastSyncDate
			}, ct).ConfigureAwait(false);
			result.UploadedCount++;
			return sent.AcceptedLocalId;
		}

		private void MarkSynced(IEnumerable<ISyncEntity> rows, DateTime now)
		{
			foreach (var row in rows) row.SyncedAt = now;
			_db.SaveChanges();
		}
	}

	/// <summary>
	/// 동기화 한 번의 결과. SkipReason 이 있으면 올릴 조건이 안 되어 아무것도 하지 않은 것이다.
	/// Failures 에 남은 종류는 표시되지 않았으므로 다음 실행에 다시 올라간다.
	/// </summary>
	public class SyncRunResult
	{
		public string SkipReason { get; set; }
		public int UploadedCount { get; set; }
		public List<string> Failures { get; } = new List<string>();
		public bool HasFailure { get { return Failures.Count > 0; } }

		public static SyncRunResult Skipped(string reason)
		{
			return new SyncRunResult { SkipReason = reason };
		}
	}
}
