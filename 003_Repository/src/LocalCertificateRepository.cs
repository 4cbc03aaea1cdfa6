/*
 * Keeps one certificate row per institution number in the PushPush context and stores its password
 * only in protected form. Save protects the given password through LocalSecretProtector, then
 * either inserts a new row or copies fields onto the existing one. GetPassword reverses that
 * protection when the password is read. Every lookup goes through Get, and each changing method
 * saves at once. GetMeta projects a row into CertificateMeta, which has no password field.
 */
using AgentModel.Model.PushPush;
using Repository.Interfaces;
using System;
using System.Linq;

namespace Repository
{
    public class LocalCertificateRepository : ILocalCertificateRepository
    {
        private readonly PushPushLocalDBContext _context;

        public LocalCertificateRepository(PushPushLocalDBContext context)
        {
            _context = context;
        }

        public LocalCertificate Get(string institutionNo)
        {
            if (string.IsNullOrWhiteSpace(institutionNo))
                return null;

            return _context.LocalCertificates
                           .FirstOrDefault(x => x.InstitutionNo == institutionNo);
        }

        /// <summary>
        /// Unlike Get, this ignores the institution and returns the most recently touched
        /// certificate. Rows never modified are ranked by their creation time.
        /// </summary>
        public LocalCertificate GetCurrent()
        {
            return _context.LocalCertificates
                           .OrderByDescending(x => x.ModificationDateTime ?? x.CreationDateTime)
                           .FirstOrDefault();
        }

        public void Save(LocalCertificate certificate, string plainPassword)
        {
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));
            if (string.IsNullOrWhiteSpace(certificate.InstitutionNo))
                throw new ArgumentException("요양기관번호가 없습니다.", nameof(certificate));

            LocalCertificate existing = Get(certificate.InstitutionNo);
            DateTime now = DateTime.Now;

            // A new row is inserted with the caller's other fields as given. ModificationDateTime
            // stays null, so GetCurrent ranks the row by CreationDateTime.
            if (existing == null)
            {
                certificate.ProtectedPassword = LocalSecretProtector.Protect(plainPassword);
                certificate.CreationDateTime = now;
                certificate.ModificationDateTime = null;
                _context.LocalCertificates.Add(certificate);
            }
            else
            {
                // Fields are copied one by one onto the tracked row instead of attaching the
                // argument, so InstitutionNo and CreationDateTime keep their stored values.
                // LastSyncDate is cleared until MarkCollected sets it again.
                existing.BizNo = certificate.BizNo;
                existing.CertName = certificate.CertName;
                existing.ExpDate = certificate.ExpDate;
                existing.CertType = certificate.CertType;
                existing.CertFile = certificate.CertFile;
                existing.KeyFile = certificate.KeyFile;
                existing.ProtectedPassword = LocalSecretProtector.Protect(plainPassword);
                existing.ModificationDateTime = now;
                existing.LastSyncDate = null;
            }

            _context.SaveChanges();
        }

        public string GetPassword(string institutionNo)
        {
            LocalCertificate certificate = Get(institutionNo);
            // A missing row gives null. A null or empty stored value is returned unchanged,
            // because Unprotect passes such values through.
            return certificate == null ? null : LocalSecretProtector.Unprotect(certificate.ProtectedPassword);
        }

        public void Delete(string institutionNo)
        {
            LocalCertificate certificate = Get(institutionNo);
            if (certificate == null)
                return;

            _context.LocalCertificates.Remove(certificate);
            _context.SaveChanges();
        }

        public void MarkCollected(string institutionNo, DateTime collectedAt)
        {
            LocalCertificate certificate = Get(institutionNo);
            if (certificate == null)
                return;

            // Unknown institutions are ignored without error. ModificationDateTime is not touched,
            // so this call does not change the order GetCurrent uses.
            certificate.LastSyncDate = collectedAt;
            _context.SaveChanges();
        }

        public CertificateMeta GetMeta(string institutionNo)
        {
            LocalCertificate certificate = Get(institutionNo);
            if (certificate == null)
                return null;

            return new CertificateMeta
            {
                InstitutionNo = certificate.InstitutionNo,
                CertName = certificate.CertName,
                ExpDate = certificate.ExpDate,
                LastSyncDate = certificate.LastSyncDate
            };
        }
    }
}
