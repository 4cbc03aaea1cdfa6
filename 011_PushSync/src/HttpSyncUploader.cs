/*
 * Turns pharmacy sync data into camelCase JSON objects and sends them through one shared SendAsync
 * to ApiHost + "/push/" + a per-kind path. Warehousings go by POST to sync/warehousing and claim
 * batches by POST to sync/claim; schedules, certificate meta and consents go by PUT. The endpoint
 * and the HttpClient are fetched through delegates on every call, so changes to the host or token
 * apply to the next upload. Each response must be a success status carrying a JSON envelope whose
 * Success flag is true; otherwise the call throws SyncUploadException.
 */
using AgentModel.Model.PushPush;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PushSync
{
	/// <summary>
	/// 서버 주소·토큰을 받아 HTTP로 /push/*를 호출하는 기본 ISyncUploader.
	/// </summary>
	public class HttpSyncUploader : ISyncUploader
	{
		/// <summary>
		/// Called once per request inside SendAsync, so a null result or a blank ApiHost only fails
		/// at upload time.
		/// </summary>
		private readonly Func<SyncEndpoint> _endpoint;
		/// <summary>
		/// Called once per request. The client it returns is used but never disposed here, so the
		/// factory keeps ownership of it.
		/// </summary>
		private readonly Func<HttpClient> _clientFactory;

		public HttpSyncUploader(Func<SyncEndpoint> endpoint, Func<HttpClient> clientFactory)
		{
			_endpoint = endpoint;
			_clientFactory = clientFactory;
		}

		public Task<SyncUploadResult> UploadWarehousingsAsync(string institutionNo, IReadOnlyList<RawWarehousing> rows, CancellationToken ct = default)
		{
			// Enum fields are sent as their int values, and dates and times go out as Json.NET
			// serializes them. Unlike the other uploads, this body has no maxLocalId.
			var body = new
			{
				institutionNo = institutionNo,
				warehousings = rows.Select(x => new
				{
					localId = x.LocalId, pharmacyName = x.PharmacyName, supplierName = x.SupplierName, supplierBizNo = x.SupplierBizNo,
					receiptNo = x.ReceiptNo, seq = x.Seq, contractMethod = x.ContractMethod, supplyType = x.SupplyType, ediCode = x.EdiCode,
					drugName = x.DrugName, standardCode = x.StandardCode, category = x.Category, drugKind = x.DrugKind, dangerousGrade = x.DangerousGrade,
					packageQty = x.PackageQty, supplyQty = x.SupplyQty, supplyDate = x.SupplyDate, supplyUnitPrice = x.SupplyUnitPrice, supplyTotalPrice = x.SupplyTotalPrice,
					returnCode = x.ReturnCode, lotNumber = x.LotNumber, expirationDate = x.ExpirationDate,
					status = (int)x.Status, processStatus = (int)x.ProcessStatus, expirationProcessStatus = (int)x.ExpirationProcessStatus, recoveryProcessStatus = (int)x.RecoveryProcessStatus,
					creationDateTime = x.CreationDateTime, processDate = x.ProcessDate
				}).ToList()
			};

			return SendAsync(HttpMethod.Post, "sync/warehousing", body, ct);
		}

		public Task<SyncUploadResult> UploadClaimsAsync(string institutionNo, ClaimBatch batch, CancellationToken ct = default)
		{
			// maxLocalId is taken from the batch as given and is not recomputed from the rows. A
			// null Snapshot is sent as JSON null, while the three lists are always sent, even when
			// empty.
			var body = new
			{
				institutionNo = institutionNo,
				maxLocalId = batch.MaxLocalId,
				progresses = batch.Progresses.Select(x => new
				{
					branchCode = x.BranchCode, receiptNo = x.ReceiptNo, billSeqNo = x.BillSeqNo, reviewRound = x.ReviewRound, claimNo = x.ClaimNo,
					receiptDate = x.ReceiptDate, receiptMonth = x.ReceiptMonth, treatMonth = x.TreatMonth, claimType = x.ClaimType, claimUnitCode = x.ClaimUnitCode,
					insurerCode = x.InsurerCode, treatFormType = x.TreatFormType, treatFieldCode = x.TreatFieldCode, status = x.Status, returnType = x.ReturnType,
					returnDate = x.ReturnDate, notifiedDate = x.NotifiedDate, paidDate = x.PaidDate, mediaCode = x.MediaCode,
					claimCount = x.ClaimCount, unpayableCount = x.UnpayableCount, analysisReviewCount = x.AnalysisReviewCount,
					claimAmount = x.ClaimAmount, veteransClaimAmount = x.VeteransClaimAmount, totalAmount = x.TotalAmount, lastSeenDateTime = x.LastSeenDateTime
				}).ToList(),
				returns = batch.Returns.Select(x => new
				{
					receiptNo = x.ReceiptNo, receiptDate = x.ReceiptDate, receiptMonth = x.ReceiptMonth, insurerCode = x.InsurerCode, treatMonth = x.TreatMonth,
					claimUnitCode = x.ClaimUnitCode, claimCount = x.ClaimCount, totalAmount = x.TotalAmount, reasonCode = x.ReasonCode, reason = x.Reason, lastSeenDateTime = x.LastSeenDateTime
				}).ToList(),
				unpayables = batch.Unpayables.Select(x => new
				{
					insurerCode = x.InsurerCode, receiptNo = x.ReceiptNo, statementSeq = x.StatementSeq, totalAmount = x.TotalAmount, reasonCode = x.ReasonCode, reason = x.Reason, lastSeenDateTime = x.LastSeenDateTime
				}).ToList(),
				snapshot = batch.Snapshot == null ? null : new
				{
					branchCode = batch.Snapshot.BranchCode, fromMonth = batch.Snapshot.FromMonth, toMonth = batch.Snapshot.ToMonth,
					unpayableFromMonth = batch.Snapshot.UnpayableFromMonth, unclaimedNotes = batch.Snapshot.UnclaimedNotes,
					returnedCount = batch.Snapshot.ReturnedCount, unpayableCount = batch.Snapshot.UnpayableCount, errors = batch.Snapshot.Errors, queriedDateTime = batch.Snapshot.QueriedDateTime
				}
			};

			return SendAsync(HttpMethod.Post, "sync/claim", body, ct);
		}

		public Task<SyncUploadResult> UploadCollectSchedulesAsync(string institutionNo, IReadOnlyList<CollectSchedule> rows, CancellationToken ct = default)
		{
			// The batch's largest LocalId is reported, with 0 for an empty list; for LocalIds 3, 7
			// and 5 it sends 7.
			var body = new
			{
				institutionNo = institutionNo,
				maxLocalId = rows.Count == 0 ? 0L : rows.Max(x => x.LocalId),
				schedules = rows.Select(x => new
				{
					remoteScheduleId = x.RemoteScheduleId, isAutoCollect = x.IsAutoCollect, repeatType = (int)x.RepeatType, repeatDayOfWeek = (int)x.RepeatDayOfWeek, repeatDayOfMonth = x.RepeatDayOfMonth,
					collectTime = x.CollectTime, lastRunDateTime = x.LastRunDateTime, lastSuccessDateTime = x.LastSuccessDateTime, isDeleted = x.IsDeleted
				}).ToList()
			};

			// Built with new HttpMethod("PUT"), which names the same verb as HttpMethod.Put.
			return SendAsync(new HttpMethod("PUT"), "sync/schedule", body, ct);
		}

		public Task<SyncUploadResult> UploadCertificateMetaAsync(string institutionNo, CertificateMetaPayload meta, CancellationToken ct = default)
		{
			// meta → {institutionNo, certName, expDate, lastCollectedAt} PUT sync/certificate-meta.
			var body = new
			{
				institutionNo = institutionNo,
				certName = meta.CertName,
				expDate = meta.ExpDate,
				lastCollectedAt = meta.LastCollectedAt
			};

			return SendAsync(new HttpMethod("PUT"), "sync/certificate-meta", body, ct);
		}

		public Task<SyncUploadResult> UploadConsentsAsync(string institutionNo, IReadOnlyList<DataConsent> rows, IReadOnlyList<DataConsentHistory> history, CancellationToken ct = default)
		{
			// maxLocalId comes only from rows, not from history, so a call with no rows sends 0
			// even when history has entries.
			var body = new
			{
				institutionNo = institutionNo,
				maxLocalId = rows.Count == 0 ? 0L : rows.Max(x => x.LocalId),
				history = history.Select(x => new
				{
					localId = x.LocalId, consentType = x.ConsentType, isAgreed = x.IsAgreed,
					occurredDate = x.OccurredAt, termsVersion = x.TermsVersion, actedBy = x.ActedBy
				}).ToList(),
				rows = rows.Select(x => new
				{
					consentType = x.ConsentType, isAgreed = x.IsAgreed, termsVersion = x.TermsVersion,
					agreedAt = x.AgreedAt, revokedAt = x.RevokedAt, agreedBy = x.AgreedBy
				}).ToList()
			};

			return SendAsync(new HttpMethod("PUT"), "sync/consent", body, ct);
		}

		/// <summary>
		/// The URL is built before the try block, so a malformed ApiHost makes new Uri throw
		/// directly instead of being wrapped in SyncUploadException.
		/// </summary>
		private async Task<SyncUploadResult> SendAsync(HttpMethod method, string path, object body, CancellationToken ct)
		{
			var endpoint = _endpoint();
			// The null-conditional check also covers a null endpoint, so the dereferences below
			// are safe once it passes.
			if (string.IsNullOrWhiteSpace(endpoint?.ApiHost))
				throw new SyncUploadException("서버 주소를 알 수 없습니다.");

			var url = new Uri(endpoint.ApiHost.TrimEnd('/') + "/push/" + path);
			var request = new HttpRequestMessage(method, url)
			{
				Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
			};

			// With no token, the request goes out with no Authorization header at all.
			if (!string.IsNullOrWhiteSpace(endpoint.AccessToken))
				request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + endpoint.AccessToken);

			// SyncUploadException and cancellation pass through unchanged, and HttpClient timeouts
			// also surface as a cancellation. Any other failure inside, including a JSON parse
			// error, is wrapped with a connection-failure message and keeps the original as
			// InnerException.
			try
			{
				using (request)
				using (var response = await _clientFactory().SendAsync(request, ct).ConfigureAwait(false))
				{
					// The body is read before the status check so that a failed response can
					// include its text in the exception message.
					string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					if (!response.IsSuccessStatusCode)
						throw new SyncUploadException($"업로드 실패 ({(int)response.StatusCode}). {Truncate(json, 200)}");

					// A body that deserializes to null, such as the literal "null", is treated as
					// a failure just like Success being false.
					var envelope = JsonConvert.DeserializeObject<Envelope>(json);
					if (envelope == null || !envelope.Success)
						throw new SyncUploadException(envelope?.Message ?? "업로드 실패.");

					// A successful envelope without Data yields a result of zeros: AppliedCount 0
					// and AcceptedLocalId 0.
					return envelope.Data ?? new SyncUploadResult();
				}
			}
			catch (SyncUploadException) { throw; }
			catch (OperationCanceledException) { throw; }
			catch (Exception ex) { throw new SyncUploadException("서버에 연결하지 못했습니다.", ex); }
		}

		/// <summary>
		/// Keeps error messages short: a 500-character body becomes its first 200 characters, while
		/// null and shorter strings are returned as they are.
		/// </summary>
		private static string Truncate(string value, int max)
		{
			if (value == null || value.Length <= max) return value;
			return value.Substring(0, max);
		}

		/// <summary>
		/// Mirrors the server's response wrapper. Json.NET matches the camelCase keys success,
		/// message and data to these properties without regard to case.
		/// </summary>
		private class Envelope
		{
			public SyncUploadResult Data { get; set; }
			public bool Success { get; set; }
			public string Message { get; set; }
		}
	}
}
