/*
 * Stores consent per institution number and consent type as one DataConsent row, and adds a
 * DataConsentHistory row on every agree or revoke. Agree and Revoke both find the row through Get,
 * change it, stamp it through Touch and queue a history row through AddHistory. Each then calls
 * SaveChanges once, so the row change and its history entry are saved together. PurgeCollectedData
 * is not called by Revoke: it deletes the institution's rows from five collected-data tables in
 * its own single save. All methods share the one injected context.
 */
using AgentModel.Model.PushPush;
using Repository.Interfaces;
using System;
using System.Linq;

namespace Repository
{
    /// <summary>
    /// PushPush 로컬(SQLite) 기준 수집 동의 이력을 다룬다.
    /// 동의 상태와 이력을 함께 기록하고, 철회 시 수집 데이터는 별도 정리한다.
    /// </summary>
    public class DataConsentRepository : IDataConsentRepository
    {
        private readonly PushPushLocalDBContext _context;

        public DataConsentRepository(PushPushLocalDBContext context)
        {
            _context = context;
        }

        public DataConsent Get(string institutionNo, string consentType = "CollectTransfer")
        {
            // A blank or whitespace-only number returns null without querying. IsAgreed therefore
            // reports false for it, and Revoke returns null.
            if (string.IsNullOrWhiteSpace(institutionNo)) return null;
            return _context.DataConsents
                           .FirstOrDefault(x => x.InstitutionNo == institutionNo
                                             && x.ConsentType == consentType);
        }

        public DataConsent GetCurrent(string consentType = "CollectTransfer")
        {
            // Returns the most recently changed consent of this type across all institutions. A
            // row never modified is ranked by its creation time, so a row created yesterday
            // outranks one created last week and modified two days ago.
            return _context.DataConsents
                           .Where(x => x.ConsentType == consentType)
                           .OrderByDescending(x => x.ModificationDateTime ?? x.CreationDateTime)
                           .FirstOrDefault();
        }

        public bool IsAgreed(string institutionNo, string consentType = "CollectTransfer")
        {
            // A missing row yields null, and null is not equal to true, so the result is false
            // rather than an exception.
            return Get(institutionNo, consentType)?.IsAgreed == true;
        }

        public DataConsent Agree(string institutionNo, string termsVersion, string agreedBy,
                                 string consentType = "CollectTransfer")
        {
            if (string.IsNullOrWhiteSpace(institutionNo))
                throw new ArgumentException("요양기관번호가 필요합니다.", nameof(institutionNo));

            // One timestamp feeds AgreedAt, the audit fields and the history row, so all three
            // match exactly.
            DateTime now = DateTime.Now;
            DataConsent consent = Get(institutionNo, consentType);
            if (consent == null)
            {
                consent = new DataConsent
                {
                    InstitutionNo = institutionNo,
                    ConsentType = consentType,
                    CreationDateTime = now
                };
                _context.DataConsents.Add(consent);
            }

            // Agreeing again overwrites the terms version and actor and clears RevokedAt, so the
            // row shows only the latest action, while earlier actions remain as history rows.
            consent.IsAgreed = true;
            consent.TermsVersion = termsVersion;
            consent.AgreedBy = agreedBy;
            consent.AgreedAt = now;
            consent.RevokedAt = null;
            Touch(consent, now);

            AddHistory(institutionNo, consentType, true, termsVersion, agreedBy, now);

            _context.SaveChanges();
            return consent;
        }

        public DataConsent Revoke(string institutionNo, string consentType = "CollectTransfer")
        {
            DataConsent consent = Get(institutionNo, consentType);
            // When there is no consent to revoke, no history row is written and nothing is saved.
            if (consent == null) return null;

            DateTime now = DateTime.Now;
            consent.IsAgreed = false;
            consent.RevokedAt = now;
            Touch(consent, now);

            // The revoke history row carries the terms version and AgreedBy of the last agreement,
            // since AgreedBy is what is passed as the actor.
            AddHistory(institutionNo, consentType, false,
                       consent.TermsVersion, consent.AgreedBy, now);

            _context.SaveChanges();
            return consent;
        }

        public int PurgeCollectedData(string institutionNo)
        {
            if (string.IsNullOrWhiteSpace(institutionNo)) return 0;

            // Each Purge call only marks rows for removal, and the SaveChanges below deletes them
            // all at once. Example: three raw rows, two progress rows and nothing elsewhere
            // returns 5.
            int removed =
                Purge(_context.RawWarehousings.Where(x => x.InstitutionNo == institutionNo)) +
                Purge(_context.ClaimProgresses.Where(x => x.InstitutionNo == institutionNo)) +
                Purge(_context.ClaimReturns.Where(x => x.InstitutionNo == institutionNo)) +
                Purge(_context.ClaimUnpayables.Where(x => x.InstitutionNo == institutionNo)) +
                Purge(_context.ClaimUnclaimedSnapshots.Where(x => x.InstitutionNo == institutionNo));

            _context.SaveChanges();
            return removed;
        }

        private int Purge<T>(System.Linq.IQueryable<T> rows) where T : class
        {
            // Matching rows are loaded into memory so their count can be returned. An empty result
            // leaves the context unchanged.
            var list = rows.ToList();
            if (list.Count == 0) return 0;
            _context.Set<T>().RemoveRange(list);
            return list.Count;
        }

        private void AddHistory(string institutionNo, string consentType, bool isAgreed,
                                string termsVersion, string actedBy, DateTime now)
        {
            _context.DataConsentHistories.Add(new DataConsentHistory
            {
                InstitutionNo = institutionNo,
                ConsentType = consentType,
                IsAgreed = isAgreed,
                OccurredAt = now,
                TermsVersion = termsVersion,
                ActedBy = actedBy,
                UpdatedAt = now
            });
        }

        private static void Touch(DataConsent consent, DateTime now)
        {
            consent.UpdatedAt = now;
            consent.ModificationDateTime = now;
        }
    }
}
