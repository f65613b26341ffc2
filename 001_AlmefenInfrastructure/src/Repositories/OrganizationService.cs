/*
 * Runs the organization side of the accounting workspace: the company registry file, branches tied
 * to warehouses, and group consolidation built from per-company financial snapshots. A snapshot is
 * read from a company's own database, given a digest and copied into the current company's
 * ConsolidationSnapshot table. Consolidation records then move from Draft to Reviewed. Each save,
 * calculation and review rebuilds the report from stored snapshots, checks their digests, merges
 * balances and ledgers, and applies adjustments. Review writes JSON, PDF and CSV files to the
 * declaration archive. Database writes take the factory's WriteGate lock and re-check permissions
 * inside it; registry writes use a lock file and a temp-file swap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Data;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Files;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.Reports;
using Almefen.Infrastructure.Security;
using Newtonsoft.Json;

namespace Almefen.Infrastructure.Repositories
{
    /// <summary>
    /// Combines the current company's connection factory and security context with the install
    /// paths. Consolidation methods open other companies' databases only while capturing a
    /// snapshot.
    /// </summary>
    public sealed class OrganizationService : IOrganizationService
    {
        /// <summary>
        /// features may be null, because the constructor defaults it. It is passed as is to
        /// FeaturePolicy and to every AccountingService created here.
        /// </summary>
        readonly SqliteConnectionFactory factory; readonly SecurityService security; readonly IFeatureService features; readonly IApplicationPaths paths;
        /// <summary>
        /// Reading consolidation data needs both the organization and the accounting view
        /// permissions.
        /// </summary>
        void ConsolidationRead() { security.Demand("ViewOrganization"); security.Demand("ViewAccounting"); }
        /// <summary>
        /// Writing adds both manage permissions and both feature checks on top of the read checks.
        /// </summary>
        void ConsolidationWrite() { ConsolidationRead(); security.Demand("ManageOrganization"); security.Demand("ManageAccounting"); FeaturePolicy.Demand(features, Feature.Organization); FeaturePolicy.Demand(features, Feature.Accounting); }
        public CompanyFinancialSnapshot CaptureFinancialSnapshot(string companyId, int year, string username, string password)
        {
            ConsolidationWrite();
            // Accepts years 2002–2099 only, for a company that is listed in the registry and whose
            // id has the registry's id shape.
            if (year < 2002 || year > 2099 || !Companies().Any(v => v.Id == companyId) || !Regex.IsMatch(companyId ?? "", "^(default|company-[a-f0-9]{32})$"))
                throw new ArgumentException("ConsolidationInvalid");
            // The target workspace paths are built from the grandparent of the installation
            // directory plus the company id.
            Almefen.Infrastructure.Files.ApplicationPaths target = new Almefen.Infrastructure.Files.ApplicationPaths(Directory.GetParent(Directory.GetParent(paths.InstallationDirectory).FullName).FullName, companyId);
            // For the current company, the existing factory and security session are reused, so no
            // second login happens.
            SqliteConnectionFactory targetFactory = companyId == CurrentCompanyId ? factory : new SqliteConnectionFactory(target);
            SecurityService targetSecurity = companyId == CurrentCompanyId ? security : new SecurityService(targetFactory, features);
            // Any other company needs valid credentials in that company's own user database before
            // its data is read.
            if (companyId != CurrentCompanyId && !targetSecurity.Login(username, password))
                throw new UnauthorizedAccessException("ConsolidationCompanyAuthentication");
            try
            {
                targetSecurity.Demand("ViewAccounting");
                AccountingService remote = new AccountingService(targetFactory, targetSecurity, features);
                CompanyFinancialSnapshot snap;
                // The snapshot is built in a transaction while holding the target factory's
                // WriteGate, so it is read without interleaving writes through that factory.
                lock (targetFactory.WriteGate) { using (SQLiteConnection c = targetFactory.Open(true)) { using (SQLiteTransaction t = c.BeginTransaction()) { snap = remote.FinancialSnapshot(c, t, companyId, year); t.Commit(); } }
                targetSecurity.Demand("ViewAccounting"); }
                // The digest covers every content field but leaves out Id, Digest and CapturedAt.
                // BuildConsolidation must recompute it over the same anonymous shape, in the same
                // member order.
                snap.Digest = DeclarationArchiveRepository.Digest(new { snap.CompanyId, snap.CompanyName, snap.Currency, snap.Year, snap.Current, snap.Previous, snap.Ledger });
                string json = JsonConvert.SerializeObject(snap);
                // Payloads over 16,000,000 characters of JSON are rejected before anything is
                // stored.
                if (json.Length > 16_000_000) throw new ArgumentException("ConsolidationTooLarge");
                // The export is logged in the source company, and the import is logged in the
                // current company below.
                targetSecurity.RecordAccess("ExportFinancialSnapshot", "ConsolidationSnapshot", snap.Id);
                lock (factory.WriteGate)
                {
                    // Permissions are checked again inside the lock, because they may have changed
                    // while the remote read ran.
                    ConsolidationWrite(); using (SQLiteConnection c = factory.Open(false)) using (SQLiteTransaction t = c.BeginTransaction())
                    { CatalogSql.Execute(c, t, "INSERT INTO ConsolidationSnapshot(Id,CompanyId,Year,Payload,Digest,ActorId,CreatedAt) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)", snap.Id, companyId, year, json, snap.Digest, security.ActorId, SqliteCommands.Utc(snap.CapturedAt)); SecurityService.Log(c, t, security.ActorId, security.ActorName, "ImportFinancialSnapshot", "ConsolidationSnapshot", snap.Id, null, new { companyId, year, snap.Digest }); t.Commit(); }
                }
                return snap;
            }
            finally { if (companyId != CurrentCompanyId) targetSecurity.Logout(); }
        }
        /// <summary>
        /// Returns every stored payload, newest first by rowid. The table name is concatenated into
        /// the SQL, and callers pass only the fixed table names used in this class.
        /// </summary>
        static List<T> ConsolidationList<T>(SQLiteConnection c, SQLiteTransaction t, string table) { var all = new List<T>(); using (var q = SqliteCommands.Create(c, "SELECT Payload FROM " + table + " ORDER BY rowid DESC", t)) using (var r = q.ExecuteReader()) while (r.Read()) all.Add(JsonConvert.DeserializeObject<T>(r.GetString(0))); return all; }
        public IReadOnlyList<CompanyFinancialSnapshot> FinancialSnapshots() { ConsolidationRead(); using (var c = factory.Open(true)) return ConsolidationList<CompanyFinancialSnapshot>(c, null, "ConsolidationSnapshot"); }
        public IReadOnlyList<ConsolidationRecord> Consolidations() { ConsolidationRead(); using (var c = factory.Open(true)) return ConsolidationList<ConsolidationRecord>(c, null, "ConsolidationRecord"); }
        static void ValidateConsolidation(ConsolidationRecord value)
        {
            // A savable record is a Draft with a GUID "N" id, a title of 1–200 characters, and
            // notes of up to 20000 characters. It also needs 2 to 100 distinct snapshot ids and at
            // most 1000 adjustments, none null, with unique ids.
            if (value == null || !Guid.TryParseExact(value.Id, "N", out _) || value.Revision < 0 || value.State != "Draft" || value.Year < 2002 || value.Year > 2099 || string.IsNullOrWhiteSpace(value.Title) || value.Title.Length > 200 || value.Notes == null || value.Notes.Length > 20000 || value.SnapshotIds == null || value.SnapshotIds.Count > 100 || value.SnapshotIds.Count < 2 || value.SnapshotIds.Distinct().Count() != value.SnapshotIds.Count || value.Adjustments == null || value.Adjustments.Count > 1000 || value.Adjustments.Any(a => a == null) || value.Adjustments.Select(a => a.Id).Distinct().Count() != value.Adjustments.Count) throw new ArgumentException("ConsolidationInvalid");
            // Each adjustment line must set exactly one side: debit 100 with credit 0 passes, but
            // both zero or both non-zero fails. The lines must sum to zero, and the date must fall
            // in the record's year or the year before.
            foreach(var a in value.Adjustments) if(a == null || !Guid.TryParseExact(a.Id, "N", out _) || string.IsNullOrWhiteSpace(a.Label) || a.Label.Length > 250 || string.IsNullOrWhiteSpace(a.EvidenceReference) || a.EvidenceReference.Length > 500 || !new[]{"Both","Balance","Income"}.Contains(a.Target) || (a.Date.Year != value.Year && a.Date.Year != value.Year - 1) || a.Lines == null || a.Lines.Count < 2 || a.Lines.Count > 1000 || a.Lines.Any(l=>l==null || !Regex.IsMatch(l.Account??"","^[1-9][0-9]{1,11}$") || (AccountingService.Minor(l.Debit)==0)==(AccountingService.Minor(l.Credit)==0)) || a.Lines.Sum(l=>l.Debit-l.Credit)!=0) throw new ArgumentException("ConsolidationAdjustmentInvalid");
        }
        /// <summary>
        /// BuildConsolidation runs only to prove the record still builds and balances; its report
        /// is dropped. Revisions use optimistic checks: a new id must arrive with revision 0, and
        /// an existing Draft stored at revision 3 accepts only 3 and is saved as 4. The JSON round
        /// trip leaves the caller's object unchanged.
        /// </summary>
        public ConsolidationRecord SaveConsolidation(ConsolidationRecord value) { ValidateConsolidation(value); lock(factory.WriteGate) { ConsolidationWrite(); using(var c=factory.Open(false)) using(var t=c.BeginTransaction()) { BuildConsolidation(c,t,value); var old=ConsolidationList<ConsolidationRecord>(c,t,"ConsolidationRecord").SingleOrDefault(v=>v.Id==value.Id); if(old==null? value.Revision!=0:(old.Revision!=value.Revision || old.State!="Draft")) throw new InvalidOperationException("EnterpriseConflict"); var n=JsonConvert.DeserializeObject<ConsolidationRecord>(JsonConvert.SerializeObject(value)); n.Revision++; StoreConsolidation(c,t,n,old==null); t.Commit(); return n; } } }
        /// <summary>
        /// create chooses between INSERT and UPDATE. The caller decides it from whether the id was
        /// already stored, and payloads over 4,000,000 characters are refused.
        /// </summary>
        void StoreConsolidation(SQLiteConnection c,SQLiteTransaction t,ConsolidationRecord value,bool create){string payload=JsonConvert.SerializeObject(value); if(payload.Length>4000000) throw new ArgumentException("ConsolidationTooLarge"); if(create) CatalogSql.Execute(c,t,"INSERT INTO ConsolidationRecord(Id,Revision,Year,Title,Payload,State,ActorId,UpdatedAt) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",value.Id,value.Revision,value.Year,value.Title,payload,value.State,security.ActorId,SqliteCommands.Utc(DateTime.UtcNow)); else CatalogSql.Execute(c,t,"UPDATE ConsolidationRecord SET Revision=@p1,Year=@p2,Title=@p3,Payload=@p4,State=@p5,ActorId=@p6,UpdatedAt=@p7 WHERE Id=@p0",value.Id,value.Revision,value.Year,value.Title,payload,value.State,security.ActorId,SqliteCommands.Utc(DateTime.UtcNow)); SecurityService.Log(c,t,security.ActorId,security.ActorName,"SaveConsolidation","ConsolidationRecord",value.Id,null,new{value.Revision,value.State});}
        ConsolidationReport BuildConsolidation(SQLiteConnection c,SQLiteTransaction t,ConsolidationRecord value)
        {
            // Snapshots are resolved in SnapshotIds order, and any id not found in the table
            // aborts the build.
            var all=ConsolidationList<CompanyFinancialSnapshot>(c,t,"ConsolidationSnapshot"); var snaps=value.SnapshotIds.Select(id=>all.SingleOrDefault(s=>s.Id==id)??throw new ArgumentException("ConsolidationSnapshotMissing")).ToList();
            // Every source must match the record's year, use DZD, and come from a different
            // company.
            if(snaps.Count<2 || snaps.Any(s=>s.Year!=value.Year || s.Currency!="DZD") || snaps.Select(s=>s.CompanyId).Distinct().Count()!=snaps.Count) throw new ArgumentException("ConsolidationScopeInvalid");
            // A stored snapshot whose content no longer matches the digest taken at capture stops
            // the build.
            if(snaps.Any(s=>s.Digest!=DeclarationArchiveRepository.Digest(new{s.CompanyId,s.CompanyName,s.Currency,s.Year,s.Current,s.Previous,s.Ledger}))) throw new InvalidDataException("DeclarationDigestMismatch");
            // merge groups rows by account code and sums Opening, Debit and Credit, keeping the
            // first name seen. For example, two companies with code 512 and openings 100 and 50
            // become one row with opening 150.
            var report=new ConsolidationReport{Year=value.Year,Sources=snaps};Func<IEnumerable<BalanceRow>,List<BalanceRow>> merge=data=>data.GroupBy(b=>b.Code).Select(g=>new BalanceRow{Code=g.Key,Name=g.First().Name,Opening=g.Sum(b=>b.Opening),Debit=g.Sum(b=>b.Debit),Credit=g.Sum(b=>b.Credit)}).OrderBy(b=>b.Code).ToList();
            // Ledger rows are copied, and each source entry gets a new sequential number across
            // all companies. Company A's entries 7 and 9 become 1 and 2, then company B's entry 7
            // becomes 3. References are prefixed with the company name.
            report.Current=merge(snaps.SelectMany(s=>s.Current));report.Previous=merge(snaps.SelectMany(s=>s.Previous));long entry=0;foreach(var s in snaps)foreach(var e in s.Ledger.GroupBy(l=>l.EntryId)){var n=++entry;foreach(var l in e){var x=JsonConvert.DeserializeObject<LedgerRow>(JsonConvert.SerializeObject(l));x.EntryId=n;x.Reference=s.CompanyName+" / "+x.Reference;report.Ledger.Add(x);}}
            // Adjustments targeting Both or Balance post into the current or previous year's rows
            // by their date year. A missing account is added as a new row at the end of the list.
            foreach(var a in value.Adjustments){ if(a.Target!="Income"){var b=a.Date.Year==value.Year?report.Current:report.Previous;foreach(var line in a.Lines){var r=b.SingleOrDefault(x=>x.Code==line.Account);if(r==null){r=new BalanceRow{Code=line.Account,Name="Retraitement de consolidation"};b.Add(r);}r.Debit+=line.Debit;r.Credit+=line.Credit;}}
                // Adjustments targeting Both or Income become OD journal entries, continuing the
                // same entry counter after the copied ledger.
                if(a.Target!="Balance"){var n=++entry;foreach(var line in a.Lines)report.Ledger.Add(new LedgerRow{EntryId=n,Account=line.Account,Debit=line.Debit,Credit=line.Credit,Date=a.Date,Journal="OD",Source="Consolidation:"+a.Id,Label=a.Label,Reference=a.EvidenceReference,Auxiliary=line.Auxiliary});}}
            // Both the current and previous merged trial balances must net to zero after
            // adjustments.
            if(report.Current.Sum(b=>b.Balance)!=0 || report.Previous.Sum(b=>b.Balance)!=0) throw new InvalidOperationException("ConsolidationUnbalanced");
            // The balance sheet and income statement are derived by AccountingService from the
            // merged report, running under the current company's security.
            var service=new AccountingService(factory,security,features);report.Balance=service.ConsolidatedStatements(report,"balance").ToList();report.Income=service.ConsolidatedStatements(report,"income").ToList();
            return report;
        }
        /// <summary>
        /// A Draft is validated and calculated from the caller's data. Any other state must equal,
        /// in JSON form, a stored Reviewed record, and it is then calculated from the stored copy.
        /// </summary>
        public ConsolidationReport CalculateConsolidation(ConsolidationRecord value){ConsolidationRead();if(value==null) throw new ArgumentException("ConsolidationInvalid");if(value.State=="Draft") ValidateConsolidation(value);using(var c=factory.Open(true))using(var t=c.BeginTransaction()){if(value.State!="Draft"){var old=ConsolidationList<ConsolidationRecord>(c,t,"ConsolidationRecord").SingleOrDefault(v=>v.Id==value.Id);if(old==null||old.State!="Reviewed"||JsonConvert.SerializeObject(value)!=JsonConvert.SerializeObject(old)) throw new InvalidOperationException("EnterpriseConflict");value=old;}var report=BuildConsolidation(c,t,value);t.Commit();return report;}}
        /// <summary>
        /// Review works from the stored record, not from caller data, and needs the matching
        /// revision while it is still a Draft. The archive entry under GROUP-SCF is created in the
        /// same transaction that marks the record Reviewed and stores its ArchiveId. So if anything
        /// fails, neither the archive nor the state change is committed.
        /// </summary>
        public ConsolidationRecord ReviewConsolidation(string id,int revision,PayrollReview review){lock(factory.WriteGate){ConsolidationWrite();using(var c=factory.Open(false))using(var t=c.BeginTransaction()){var value=ConsolidationList<ConsolidationRecord>(c,t,"ConsolidationRecord").SingleOrDefault(v=>v.Id==id)??throw new ArgumentException("ConsolidationInvalid");if(value.Revision!=revision||value.State!="Draft") throw new InvalidOperationException("EnterpriseConflict");var report=BuildConsolidation(c,t,value);var files=new[]{new DeclarationFile{Name="consolidation-et-sources.json",Bytes=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new{record=value,report},Formatting.Indented))},new DeclarationFile{Name="bilan-consolide.pdf",Bytes=ConsolidationPdf.Write(report,true)},new DeclarationFile{Name="resultat-consolide.pdf",Bytes=ConsolidationPdf.Write(report,false)},new DeclarationFile{Name="bilan-consolide.csv",Bytes=StatementCsv(report.Balance)},new DeclarationFile{Name="resultat-consolide.csv",Bytes=StatementCsv(report.Income)}};var cd=DeclarationArchiveRepository.Create(c,t,security,"GROUP-SCF",value.Year,value.Year.ToString(),value,DeclarationArchiveRepository.Digest(report),files,review);value.State="Reviewed";value.ArchiveId=cd.Id;value.Revision++;StoreConsolidation(c,t,value,false);t.Commit();return value;}}}
        /// <summary>
        /// Writes a UTF-8 CSV with a BOM, semicolon separators and CRLF rows. Amounts use invariant
        /// two-decimal format, such as 1234.5 written as 1234.50. Only labels are quoted, with
        /// inner quotes doubled, and a label starting with = + - or @ after spaces gets a leading
        /// apostrophe, so "-Total" becomes "'-Total".
        /// </summary>
        static byte[] StatementCsv(IEnumerable<StatementRow> rows){Func<string,string> cell=s=>"\""+(( s ?? "").TrimStart().StartsWith("=") || (s ?? "").TrimStart().StartsWith("+") || (s ?? "").TrimStart().StartsWith("-") || (s ?? "").TrimStart().StartsWith("@") ? "'"+s : s ?? "").Replace("\"","\"\"")+"\"";return new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("Rubrique;Brut;Amortissements;Net N;Net N-1\r\n"+string.Join("\r\n",rows.Select(r=>cell(r.Label)+";"+r.Gross.ToString("0.00",CultureInfo.InvariantCulture)+";"+r.Depreciation.ToString("0.00",CultureInfo.InvariantCulture)+";"+r.Current.ToString("0.00",CultureInfo.InvariantCulture)+";"+r.Previous.ToString("0.00",CultureInfo.InvariantCulture))))).ToArray();}
        /// <summary>
        /// Downloading archived files also needs ExportReports, and only archives of kind GROUP-SCF
        /// are returned.
        /// </summary>
        public byte[] ConsolidationFiles(string archiveId){ConsolidationRead();security.Demand("ExportReports");using(var c=factory.Open(true))return DeclarationArchiveRepository.Files(c,archiveId,"GROUP-SCF");}
        public OrganizationService(SqliteConnectionFactory factory,SecurityService security,IApplicationPaths paths,IFeatureService features=null)
        {
            this.factory=factory;this.security=security;this.paths=paths;this.features=features;
        }
        /// <summary>
        /// The company id is the last folder name of the workspace directory, such as company-
        /// followed by 32 hex digits, or default.
        /// </summary>
        public string CurrentCompanyId{get{return new DirectoryInfo(paths.WorkspaceDirectory).Name;}}
        public IReadOnlyList<BranchRecord> Branches()
        {
            security.Demand("ViewOrganization");
            // Branches come back sorted by code, with a NULL warehouse mapped to null and Archived
            // stored as 1 for true.
            using(SQLiteConnection connection=factory.Open(true)){using(var cmd=SqliteCommands.Create(connection,"SELECT Id,Revision,Code,Name,Kind,Address,Registration,WarehouseId,Archived FROM OrganizationBranch ORDER BY Code",null))using(var reader=cmd.ExecuteReader()){var values=new List<BranchRecord>();while(reader.Read())values.Add(new BranchRecord{Id=reader.GetInt64(0),Revision=reader.GetInt32(1),Code=reader.GetString(2),Name=reader.GetString(3),Kind=reader.GetString(4),Address=reader.GetString(5),Registration=reader.GetString(6),WarehouseId=reader.IsDBNull(7)?(long?)null:reader.GetInt64(7),Archived=reader.GetInt32(8)==1});return values;}}
        }
        public BranchRecord SaveBranch(BranchRecord value)
        {
            // Kind must be exactly one of the two listed French labels. Code is 1–30 letters,
            // digits, underscores or hyphens.
            if(value==null||!Regex.IsMatch(value.Code??"","^[A-Za-z0-9_-]{1,30}$")||string.IsNullOrWhiteSpace(value.Name)||value.Name.Length>150||value.Address==null||value.Address.Length>500||value.Registration==null||value.Registration.Length>100||!new[]{"Agence","Établissement"}.Contains(value.Kind))throw new ArgumentException("OrganizationInvalid");
            // A warehouse may belong to only one non-archived branch. Once documents reference a
            // branch, its warehouse cannot change, with NULL compared as 0. New branches need
            // revision 0 and are stored at revision 1. Updates need the stored revision to match.
            // The returned copy carries the new id and the incremented revision.
            lock(factory.WriteGate){security.Demand("ManageOrganization");FeaturePolicy.Demand(features,Feature.Organization);using(SQLiteConnection connection=factory.Open())using(SQLiteTransaction transaction=connection.BeginTransaction()){if(value.WarehouseId.HasValue&&Convert.ToInt64(CatalogSql.Scalar(connection,transaction,"SELECT COUNT(*) FROM OrganizationBranch WHERE WarehouseId=@p0 AND Id<>@p1 AND Archived=0",value.WarehouseId,value.Id))>0)throw new ArgumentException("OrganizationWarehouseAssigned");var old=JsonConvert.DeserializeObject<BranchRecord>(JsonConvert.SerializeObject(value));if(value.Id==0){if(value.Revision!=0)throw new InvalidOperationException("EnterpriseConflict");CatalogSql.Execute(connection,transaction,"INSERT INTO OrganizationBranch(Code,Name,Kind,Address,Registration,WarehouseId,Archived,Revision) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,1)",value.Code,value.Name.Trim(),value.Kind,value.Address,value.Registration,value.WarehouseId,value.Archived?1:0);old.Id=Convert.ToInt64(CatalogSql.Scalar(connection,transaction,"SELECT last_insert_rowid()"));}else{if(Convert.ToInt64(CatalogSql.Scalar(connection,transaction,"SELECT COUNT(*) FROM OrganizationBranch WHERE Id=@p0 AND Revision=@p1",value.Id,value.Revision))!=1)throw new InvalidOperationException("EnterpriseConflict");if(Convert.ToInt64(CatalogSql.Scalar(connection,transaction,"SELECT COUNT(*) FROM DocumentBranch WHERE BranchId=@p0",value.Id))>0&&Convert.ToInt64(CatalogSql.Scalar(connection,transaction,"SELECT COALESCE(WarehouseId,0) FROM OrganizationBranch WHERE Id=@p0",value.Id))!=(value.WarehouseId??0))throw new InvalidOperationException("OrganizationWarehouseImmutable");CatalogSql.Execute(connection,transaction,"UPDATE OrganizationBranch SET Code=@p1,Name=@p2,Kind=@p3,Address=@p4,Registration=@p5,WarehouseId=@p6,Archived=@p7,Revision=Revision+1 WHERE Id=@p0",value.Id,value.Code,value.Name.Trim(),value.Kind,value.Address,value.Registration,value.WarehouseId,value.Archived?1:0);}old.Revision++;SecurityService.Log(connection,transaction,security.ActorId,security.ActorName,"SaveBranch","OrganizationBranch",old.Id.ToString(),null,new{old.Code,old.Kind});transaction.Commit();return old;}}
        }
        /// <summary>
        /// The registry file sits in the installation directory, shared by all company workspaces.
        /// </summary>
        string Registry{get{return Path.Combine(paths.InstallationDirectory,"companies.json");}}
        /// <summary>
        /// The display name comes from the single Company row with Id 1 in the current workspace
        /// database.
        /// </summary>
        string CurrentName(){using(var connection=factory.Open(true))return Convert.ToString(CatalogSql.Scalar(connection,null,"SELECT LegalName FROM Company WHERE Id=1"));}
        List<CompanyWorkspace> ReadRegistry()
        {
            // Without a registry file, the only known company is the current workspace.
            if(!File.Exists(Registry))return new List<CompanyWorkspace>{new CompanyWorkspace{Id=CurrentCompanyId,Name=CurrentName()}};
            // Registry files over 1 MiB are rejected before parsing.
            if(new FileInfo(Registry).Length>1048576)throw new InvalidDataException("OrganizationRegistryInvalid");
            var list=JsonConvert.DeserializeObject<List<CompanyWorkspace>>(File.ReadAllText(Registry,new UTF8Encoding(false)));
            // Accepts at most 100 entries, each with a well-formed unique id and a name of 1–150
            // characters.
            if(list==null||list.Count>100||list.Any(v=>v==null||!Regex.IsMatch(v.Id??"","^(default|company-[a-f0-9]{32})$")||string.IsNullOrWhiteSpace(v.Name)||v.Name.Length>150)||list.Select(v=>v.Id).Distinct().Count()!=list.Count)throw new InvalidDataException("OrganizationRegistryInvalid");
            return list;
        }
        public IReadOnlyList<CompanyWorkspace> Companies()
        {
            // The current workspace is appended when the registry does not list it, so it is
            // always selectable.
            security.Demand("ViewOrganization");var list=ReadRegistry();if(list.All(v=>v.Id!=CurrentCompanyId))list.Add(new CompanyWorkspace{Id=CurrentCompanyId,Name=CurrentName()});return list;
        }
        internal static void AtomicWrite(string path,string text)
        {
            // The temp file is created next to the target, so Replace or Move stays within one
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            // The data is flushed to disk before the swap, so readers see either the old file or
            // the full new one.
            try{using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] data=new UTF8Encoding(false).GetBytes(text);stream.Write(data,0,data.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
        public CompanyWorkspace CreateCompany(string name)
        {
            if(string.IsNullOrWhiteSpace(name)||name.Length>150)throw new ArgumentException("OrganizationInvalid");
            security.Demand("ManageOrganization");FeaturePolicy.Demand(features,Feature.Organization);Directory.CreateDirectory(paths.InstallationDirectory);
            // Opening the lock file with FileShare.None blocks another process from doing the same
            // until it is disposed. This keeps the read-modify-write of the registry from
            // interleaving.
            using(var mutex=new FileStream(Registry+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                // Names must be unique ignoring case and surrounding spaces, up to 100 companies.
                var list=ReadRegistry();if(list.Count>=100||list.Any(v=>string.Equals(v.Name,name.Trim(),StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("OrganizationDuplicate");
                var item=new CompanyWorkspace{Id="company-"+Guid.NewGuid().ToString("N"),Name=name.Trim()};list.Add(item);AtomicWrite(Registry,JsonConvert.SerializeObject(list));security.RecordAccess("CreateCompanyWorkspace","CompanyWorkspace",item.Id);return item;}
        }
        public void SelectCompany(string id)
        {
            // Only active-company.txt is written; this service keeps its current paths and
            // connection.
            security.Demand("ManageOrganization");if(!Companies().Any(v=>v.Id==id))throw new ArgumentException("OrganizationInvalid");if(!Regex.IsMatch(id??"","^(default|company-[a-f0-9]{32})$"))throw new ArgumentException("OrganizationInvalid");AtomicWrite(Path.Combine(paths.InstallationDirectory,"active-company.txt"),id);security.RecordAccess("SelectCompanyWorkspace","CompanyWorkspace",id);
        }
    }
}
