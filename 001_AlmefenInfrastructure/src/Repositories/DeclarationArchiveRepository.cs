/*
 * Bundles declaration files, a JSON summary of an accountant's review and the review's evidence
 * file into one ZIP, and stores it in SQLite with a SHA-256 fingerprint of the exact ZIP bytes.
 * Create and Receipt write inside the caller's connection and transaction and add an audit log
 * entry in that same transaction. List and Files read archives whose Kind starts with a given
 * prefix. Files hands back bytes only after recomputing the fingerprint. Receipt attaches a
 * submission receipt to an existing archive, and List reports an archive with a receipt as
 * submitted.
 */
using Newtonsoft.Json;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Almefen.Infrastructure.Repositories
{
    internal static class DeclarationArchiveRepository
    {
        /// <summary>
        /// Produces the SHA-256 hash as 64 lowercase hex characters; BitConverter yields "AB-CD",
        /// which becomes "abcd".
        /// </summary>
        internal static string Digest(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the Json.NET serialization, so the result follows how that
        /// serializer writes the object's members.
        /// </summary>
        internal static string Digest(object value) { return Digest(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value))); }

        /// <summary>
        /// Rejects null, blank or over-long text and any control character, including tabs and
        /// newlines, with the same error code the other review checks use.
        /// </summary>
        static void Text(string value, int max)
        { if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Any(char.IsControl)) throw new ArgumentException("DeclarationReviewInvalid"); }

        internal static DeclarationArchive Create(SQLiteConnection c, SQLiteTransaction t, SecurityService security,
            string kind, int year, string period, object payload, string sourceDigest, IReadOnlyList<DeclarationFile> files, PayrollReview review)
        {
            // Evidence must be 1 to 8,000,000 bytes, and the review date can't be after today's
            // local date or before year 2000. There must be 1 to 10 caller files, none over
            // 20,000,000 bytes and 25,000,000 in total, summed as long. Names must be unique
            // ignoring case.
            if (review == null || review.Evidence == null || review.Evidence.Length < 1 || review.Evidence.Length > 8000000 ||
                review.ReviewedOn.Date > DateTime.Today || review.ReviewedOn.Year < 2000 || files == null || files.Count < 1 || files.Count > 10 ||
                files.Any(f => f == null || f.Bytes == null || f.Bytes.Length > 20000000) ||
                files.Sum(f => (long)f.Bytes.Length) > 25000000 || files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
                throw new ArgumentException("DeclarationReviewInvalid");
            Text(review.AccountantName, 150); Text(review.ProfessionalRegistration, 100); Text(review.Opinion, 4000); Text(review.EvidenceName, 150);
            // Appends two generated entries: the opinion summary, which holds the evidence hash
            // rather than its bytes, and the evidence itself, named with the extension of
            // EvidenceName. The ZIP can therefore hold up to 12 entries.
            files = files.Concat(new[] { new DeclarationFile { Name = "avis-comptable.json", Bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { review.AccountantName, review.ProfessionalRegistration, review.ReviewedOn, review.Opinion, review.EvidenceName, sha256 = Digest(review.Evidence) }, Formatting.Indented)) }, new DeclarationFile { Name = "justificatif-avis" + Path.GetExtension(review.EvidenceName), Bytes = review.Evidence } }).ToArray();
            // Checked again because a caller file such as "AVIS-COMPTABLE.json" would collide with
            // a generated name.
            if (files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count) throw new ArgumentException("DeclarationReviewInvalid");
            byte[] zip;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the archive is disposed. Disposing writes the
                // ZIP's central directory, so ToArray must run only after this block ends.
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var f in files)
                    {
                        // Each name is checked here, so the generated evidence name is covered
                        // too. A throw here happens before anything is written to the database.
                        Text(f.Name, 150);
                        // Separators and colons are refused, which keeps every entry at the
                        // archive root.
                        if (f.Name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) throw new ArgumentException("DeclarationReviewInvalid");
                        using (var stream = archive.CreateEntry(f.Name, CompressionLevel.Optimal).Open()) stream.Write(f.Bytes, 0, f.Bytes.Length);
                    }
                }
                zip = ms.ToArray();
            }
            // FilesDigest covers the exact bytes stored in Files, and Files recomputes it when
            // reading.
            var item = new DeclarationArchive { Id = Guid.NewGuid().ToString("N"), Kind = kind, Year = year, Period = period, State = "Reviewed", AccountantName = review.AccountantName, ReviewedOn = review.ReviewedOn.Date, SourceDigest = sourceDigest, FilesDigest = Digest(zip), CreatedAt = DateTime.UtcNow };
            // ReviewedOn is stored as invariant yyyy-MM-dd, the format List and Receipt parse
            // back. ReviewPayload repeats the same summary that went into the ZIP.
            CatalogSql.Execute(c, t, "INSERT INTO DeclarationArchive(Id,Kind,Year,Period,Payload,Files,FilesDigest,SourceDigest,AccountantName,ReviewedOn,ReviewPayload,ReviewEvidence,ActorId,CreatedAt) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13)", item.Id, kind, year, period, JsonConvert.SerializeObject(payload), zip, item.FilesDigest, sourceDigest, item.AccountantName, review.ReviewedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), JsonConvert.SerializeObject(new { review.AccountantName, review.ProfessionalRegistration, review.ReviewedOn, review.Opinion, review.EvidenceName, sha256 = Digest(review.Evidence) }), review.Evidence, security.ActorId, SqliteCommands.Utc(item.CreatedAt));
            SecurityService.Log(c, t, security.ActorId, security.ActorName, "ReviewDeclaration", "DeclarationArchive", item.Id, null, new { kind, year, period, item.FilesDigest, sourceDigest });
            return item;
        }

        internal static IReadOnlyList<DeclarationArchive> List(SQLiteConnection c, string kindPrefix)
        {
            var r = new List<DeclarationArchive>();
            // Newest first. A row with no joined receipt is reported as "Reviewed", with a null
            // reference and submission date. Otherwise the state becomes
            // "SubmissionReceiptRecorded".
            using (var q = SqliteCommands.Create(c, "SELECT a.Id,a.Kind,a.Year,a.Period,a.AccountantName,a.ReviewedOn,a.SourceDigest,a.FilesDigest,a.CreatedAt,r.Reference,r.SubmittedOn FROM DeclarationArchive a LEFT JOIN DeclarationReceipt r ON r.ArchiveId=a.Id WHERE a.Kind LIKE @p0 ORDER BY a.CreatedAt DESC")) { SqliteCommands.Add(q, "@p0", kindPrefix + "%"); using (var x = q.ExecuteReader()) while (x.Read()) r.Add(new DeclarationArchive { Id = x.GetString(0), Kind = x.GetString(1), Year = x.GetInt32(2), Period = x.GetString(3), AccountantName = x.GetString(4), ReviewedOn = DateTime.ParseExact(x.GetString(5), "yyyy-MM-dd", CultureInfo.InvariantCulture), SourceDigest = x.GetString(6), FilesDigest = x.GetString(7), CreatedAt = SqliteCommands.ReadUtc(x.GetString(8)), State = x.IsDBNull(9) ? "Reviewed" : "SubmissionReceiptRecorded", ReceiptReference = x.IsDBNull(9) ? null : x.GetString(9), SubmittedOn = x.IsDBNull(10) ? (DateTime?)null : DateTime.ParseExact(x.GetString(10), "yyyy-MM-dd", CultureInfo.InvariantCulture) }); }
            return r;
        }
        /// <summary>
        /// An unknown id, or one outside the kind prefix, throws ArgumentException. A fingerprint
        /// mismatch throws InvalidDataException and returns no bytes.
        /// </summary>
        internal static byte[] Files(SQLiteConnection c, string id, string prefix) { using (var q = SqliteCommands.Create(c, "SELECT Files,FilesDigest FROM DeclarationArchive WHERE Id=@p0 AND Kind LIKE @p1")) { SqliteCommands.Add(q, "@p0", id); SqliteCommands.Add(q, "@p1", prefix + "%"); using (var r = q.ExecuteReader()) { if (!r.Read()) throw new ArgumentException("DeclarationMissing"); var bytes = (byte[])r[0]; if (Digest(bytes) != r.GetString(1)) throw new InvalidDataException("DeclarationDigestMismatch"); return bytes; } } }

        internal static void Receipt(SQLiteConnection c, SQLiteTransaction t, SecurityService security, string id, string prefix, DeclarationReceipt receipt)
        {
            // Receipt files must be 1 to 8,000,000 bytes, and the submission date must be no later
            // than today and not before year 2000.
            if (receipt == null || receipt.Bytes == null || receipt.Bytes.Length < 1 || receipt.Bytes.Length > 8000000 ||
                receipt.SubmittedOn.Date > DateTime.Today || receipt.SubmittedOn.Year < 2000) throw new ArgumentException("DeclarationReceiptInvalid");
            Text(receipt.Reference, 150); Text(receipt.FileName, 150);
            // The archive must exist under the caller's kind prefix, so an id of another kind
            // counts as missing.
            if (Convert.ToInt64(CatalogSql.Scalar(c, t, "SELECT COUNT(*) FROM DeclarationArchive WHERE Id=@p0 AND Kind LIKE @p1", id, prefix + "%")) != 1) throw new ArgumentException("DeclarationMissing");
            var reviewed = Convert.ToString(CatalogSql.Scalar(c, t, "SELECT ReviewedOn FROM DeclarationArchive WHERE Id=@p0", id));
            // A submission dated the same day as the review passes. One dated a day earlier is
            // rejected.
            if (receipt.SubmittedOn.Date < DateTime.ParseExact(reviewed, "yyyy-MM-dd", CultureInfo.InvariantCulture)) throw new ArgumentException("DeclarationReceiptInvalid");
            // The receipt's own SHA-256 is stored beside its bytes, and the same hash goes into
            // the audit entry.
            CatalogSql.Execute(c, t, "INSERT INTO DeclarationReceipt(ArchiveId,Reference,SubmittedOn,FileName,Bytes,Digest,ActorId,RecordedAt) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)", id, receipt.Reference, receipt.SubmittedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), receipt.FileName, receipt.Bytes, Digest(receipt.Bytes), security.ActorId, SqliteCommands.Utc(DateTime.UtcNow));
            SecurityService.Log(c, t, security.ActorId, security.ActorName, "RecordDeclarationReceipt", "DeclarationArchive", id, null, new { receipt.Reference, receipt.SubmittedOn, digest = Digest(receipt.Bytes) });
        }
    }
}
