using AgentModel.Model.PushPush;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PushSync
{
	/// <summary>
	/// 서버 주소(과 토큰). <see cref="HttpSyncUploader"/>가 요청마다 이 값을 받아 쓴다.
	/// </summary>
	public class SyncEndpoint
	{
		/// <summary>예: http://api.example — 뒤의 '/push/...'는 구현체가 붙인다.</summary>
		public string ApiHost { get; set; }

		public string AccessToken { get; set; }
	}

	/// <summary>
	/// 약국 청구 데이터를 한 번 보내는 분량.
	/// </summary>
	public class ClaimBatch
	{
		/// <summary>
		/// The lists start empty, so UploadClaimsAsync can select from them without null checks
		/// unless a caller sets one to null.
		/// </summary>
		public List<PharmacyClaimProgress> Progresses { get; set; } = new List<PharmacyClaimProgress>();
		public List<PharmacyClaimReturn> Returns { get; set; } = new List<PharmacyClaimReturn>();
		public List<PharmacyClaimUnpayable> Unpayables { get; set; } = new List<PharmacyClaimUnpayable>();

		/// <summary>삭제 동기화 안전장치: 지금까지 본 가장 큰 LocalId.</summary>
		public long MaxLocalId { get; set; }

		public PharmacyClaimUnclaimedSnapshot Snapshot { get; set; }

		public int TotalCount
		{
			// The snapshot counts as one item when present, so a batch with only a snapshot has a
			// count of 1.
			get { return Progresses.Count + Returns.Count + Unpayables.Count + (Snapshot != null ? 1 : 0); }
		}
	}

	/// <summary>
	/// 약국 전용 — 서버 sync/certificate-meta가 기대하는 모양.
	/// </summary>
	public class CertificateMetaPayload
	{
		public string CertName { get; set; }
		public DateTime? ExpDate { get; set; }

		public DateTime? LastCollectedAt { get; set; }
	}

	public class SyncUploadResult
	{
		public int AppliedCount { get; set; }

		/// <summary>
		/// Serves as the counterpart to the maxLocalId sent in claim, schedule and consent uploads.
		/// </summary>
		public long AcceptedLocalId { get; set; }
	}

	/// <summary>sync 업로드 실패.</summary>
	public class SyncUploadException : Exception
	{
		/// <summary>
		/// inner stays null for errors raised from the server's reply. It is set only when another
		/// exception is wrapped.
		/// </summary>
		public SyncUploadException(string message, Exception inner = null)
			: base(message, inner)
		{
		}
	}

	/// <summary>
	/// Uploads collected PushPush rows to the sync server (HttpSyncUploader over HTTP).
	/// </summary>
	public interface ISyncUploader
	{
		Task<SyncUploadResult> UploadWarehousingsAsync(string institutionNo, IReadOnlyList<RawWarehousing> rows, CancellationToken ct = default);
		Task<SyncUploadResult> UploadClaimsAsync(string institutionNo, ClaimBatch batch, CancellationToken ct = default);
		Task<SyncUploadResult> UploadCollectSchedulesAsync(string institutionNo, IReadOnlyList<CollectSchedule> rows, CancellationToken ct = default);
		Task<SyncUploadResult> UploadCertificateMetaAsync(string institutionNo, CertificateMetaPayload meta, CancellationToken ct = default);
		Task<SyncUploadResult> UploadConsentsAsync(string institutionNo, IReadOnlyList<DataConsent> rows, IReadOnlyList<DataConsentHistory> history, CancellationToken ct = default);
	}
}
