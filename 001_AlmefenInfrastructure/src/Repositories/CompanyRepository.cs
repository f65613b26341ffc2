/*
 * Keeps the single company profile in the row with Id 1 and runs every change through one
 * transaction. Save and Initialize both reach SaveCore, which copies the input and checks it
 * against the stored row and revision. It then imports any logo, writes the row, applies the
 * chosen activity profile's attributes and units, and appends an audit entry. Initialize also
 * creates the first administrator account in that same transaction. The saved row is read back and
 * returned, and an imported logo is removed if anything fails.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Almefen.Application.Contracts;
using Almefen.Domain.Entities;
using Almefen.Infrastructure.Files;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.Security;
using Almefen.Application.DTO;
using Newtonsoft.Json;
using Almefen.Domain.ValueObjects;
using Almefen.Infrastructure.Import;
using System.Text.RegularExpressions;
using System.Data.SQLite;
using Almefen.Domain.BusinessRules;

namespace Almefen.Infrastructure.Repositories {
 public sealed class CompanyRepository:ICompanyRepository {
  readonly SqliteConnectionFactory factory;readonly ImageAssetStore logos;
  /// <summary>
  /// Logos are copied into an image store under a logos folder, which this repository uses both to
  /// import and to clean up.
  /// </summary>
  public CompanyRepository(SqliteConnectionFactory factory,IApplicationPaths paths){this.factory=factory??throw new ArgumentNullException("factory");logos=new ImageAssetStore(paths??throw new ArgumentNullException("paths"),"logos");}
  /// <summary>
  /// Returns null while the company has not been created.
  /// </summary>
  public Company Get(){using(var c=factory.Open(true,false))return Read(c,null);} 
  /// <summary>
  /// Every string property of Company maps to a column of the same name, in Read and in both write
  /// statements, so adding one needs a matching column.
  /// </summary>
  static readonly PropertyInfo[] TextFields=typeof(Company).GetProperties().Where(p=>p.PropertyType==typeof(string)).ToArray();
  static Company Read(System.Data.SQLite.SQLiteConnection connection,SQLiteTransaction transaction){
   // Only the row with Id 1 is read. TaxEnabled is true only for a stored 1, and NULL text columns
   // stay null.
   using(var cmd=SqliteCommands.Create(connection,"SELECT * FROM Company WHERE Id=1;",transaction)){using(var r=cmd.ExecuteReader()){if(!r.Read())return null;var c=new Company{Id=1,Revision=Convert.ToInt64(r["Revision"]),CurrencyDecimals=Convert.ToInt32(r["CurrencyDecimals"]),TaxEnabled=Convert.ToInt64(r["TaxEnabled"])==1,DefaultTaxRate=Domain.ValueObjects.FixedPoint.Decode(Convert.ToInt64(r["DefaultTaxRateMicros"]),Domain.ValueObjects.FixedPoint.RateDecimals),CreatedAt=SqliteCommands.ReadUtc(Convert.ToString(r["CreatedAt"])),UpdatedAt=SqliteCommands.ReadUtc(Convert.ToString(r["UpdatedAt"]))};foreach(var f in TextFields)f.SetValue(c,r[f.Name]==DBNull.Value?null:Convert.ToString(r[f.Name]));return c;}}
  }
  public Company Save(Company company,string logoSourcePath=null){return SaveCore(company,logoSourcePath,null,null);}
  /// <summary>
  /// Creates the company together with its first administrator; the company must still be unsaved,
  /// with Id 0.
  /// </summary>
  public Company Initialize(InitialCompanySetup setup,string logoSourcePath=null){
   if(setup==null||setup.Company==null||setup.Company.Id!=0)throw new ArgumentException("SetupInvalid");
   CompanyRules.Validate(setup.Company);
   // The username must be 3 to 64 letters, digits, underscores, dots or dashes. The display name
   // must be non-blank and at most 200 characters.
   if(!Regex.IsMatch(setup.Username??"","^[a-zA-Z0-9_.-]{3,64}$")||string.IsNullOrWhiteSpace(setup.DisplayName)||setup.DisplayName.Length>200)throw new ArgumentException("SetupAccountInvalid");
   // A backup directory is optional, but when given it must be an absolute path that already
   // exists.
   if(setup.BackupDirectory!=null&&(!Path.IsPathRooted(setup.BackupDirectory)||!Directory.Exists(setup.BackupDirectory)))throw new ArgumentException("SetupBackupInvalid");
   // Hashing happens before the transaction opens, and SaveCore validates the company again.
   string hash=new PasswordHasher().Hash(setup.Password); return SaveCore(setup.Company,logoSourcePath,setup,hash);
  }
  Company SaveCore(Company company,string logoSourcePath,InitialCompanySetup setup,string passwordHash){
   // The JSON round trip gives a separate copy, so the Id, revision, timestamps and logo path set
   // below never change the caller's object.
   CompanyRules.Validate(company);var draft=JsonConvert.DeserializeObject<Company>(JsonConvert.SerializeObject(company));string imported=null;
   try{return new SqliteUnitOfWork(factory).Execute(delegate(System.Data.SQLite.SQLiteConnection connection,SQLiteTransaction transaction){
    var previous=Read(connection,transaction);
    // Initial setup is refused once a company row or any user exists, so it can succeed only on an
    // empty database.
    if(setup!=null){using(var count=SqliteCommands.Create(connection,"SELECT COUNT(*) FROM User;",transaction)) if(previous!=null||Convert.ToInt64(count.ExecuteScalar())>0) throw new InvalidOperationException("CompanyConflict");}
    // Optimistic check: a first save needs Id 0, and later saves need Id 1 and the stored
    // revision. With a stored revision of 5, a draft at 5 is saved as 6, while a stale draft at 4
    // throws CompanyConflict.
    if(previous==null&&draft.Id!=0||previous!=null&&(draft.Id!=1||draft.Revision!=previous.Revision))throw new InvalidOperationException("CompanyConflict");
    // The currency or its decimal count can change only while every listed table is empty; a
    // single row in any of them throws CurrencyLocked.
    if(previous!=null&&(draft.Currency!=previous.Currency||draft.CurrencyDecimals!=previous.CurrencyDecimals)){foreach(var table in "Quote,SalesOrder,DeliveryNote,Invoice,CreditNote,SalesReturn,PurchaseOrder,GoodsReceipt,SupplierInvoice,SupplierCreditNote,PurchaseReturn,CustomerPayment,SupplierPayment,Expense,CashSession,CashMovement,Product,Customer,Supplier".Split(','))using(var c=SqliteCommands.Create(connection,"SELECT EXISTS(SELECT 1 FROM \""+table+"\");",transaction))if(Convert.ToInt64(c.ExecuteScalar())!=0)throw new InvalidOperationException("CurrencyLocked");}
    // The logo is imported only after all checks pass. If any later step throws, the catch below
    // removes the imported file.
    if(logoSourcePath!=null)draft.LogoPath=imported=logos.Import(logoSourcePath);
    draft.Id=1;draft.CreatedAt=previous?.CreatedAt??DateTime.UtcNow;draft.UpdatedAt=DateTime.UtcNow;draft.Revision=previous==null?0:checked(previous.Revision+1);
    string cols=string.Join(",",TextFields.Select(f=>"\""+f.Name+"\"")),pars=string.Join(",",TextFields.Select(f=>"@"+f.Name));
    // The update leaves CreatedAt as stored; only the insert writes it.
    string sql=previous==null?"INSERT INTO Company(Id,"+cols+",CurrencyDecimals,DefaultTaxRateMicros,TaxEnabled,CreatedAt,UpdatedAt,Revision) VALUES(1,"+pars+",@decimals,@tax,@enabled,@created,@updated,@revision);":"UPDATE Company SET "+string.Join(",",TextFields.Select(f=>"\""+f.Name+"\"=@"+f.Name))+",CurrencyDecimals=@decimals,DefaultTaxRateMicros=@tax,TaxEnabled=@enabled,UpdatedAt=@updated,Revision=@revision WHERE Id=1;";
    // Text values are trimmed before binding, and null text stays null.
    using(var cmd=SqliteCommands.Create(connection,sql,transaction)){foreach(var f in TextFields)SqliteCommands.Add(cmd,"@"+f.Name,((string)f.GetValue(draft))?.Trim());SqliteCommands.Add(cmd,"@decimals",draft.CurrencyDecimals);SqliteCommands.Add(cmd,"@tax",Domain.ValueObjects.FixedPoint.EncodeExact(draft.DefaultTaxRate,Domain.ValueObjects.FixedPoint.RateDecimals));SqliteCommands.Add(cmd,"@enabled",draft.TaxEnabled?1:0);SqliteCommands.Add(cmd,"@created",SqliteCommands.Utc(draft.CreatedAt));SqliteCommands.Add(cmd,"@updated",SqliteCommands.Utc(draft.UpdatedAt));SqliteCommands.Add(cmd,"@revision",draft.Revision);cmd.ExecuteNonQuery();}
    // The profile's attributes and units are applied on every save, not only the first.
    ApplyProfile(connection,transaction,ActivityProfiles.Find(draft.ActivityProfile),SqliteCommands.Utc(draft.UpdatedAt));
    if(setup!=null)CreateInitialAccount(connection,transaction,setup,passwordHash,SqliteCommands.Utc(draft.UpdatedAt));
    // The actor falls back to LocalSetup when S2Actor() yields NULL. Old and new values are whole
    // JSON snapshots, with no old value on creation.
    using(var audit=SqliteCommands.Create(connection,"INSERT INTO AuditLog(OccurredAt,UserId,Actor,Action,EntityName,EntityId,OldValue,NewValue,Workstation) VALUES(@time,S2User(),COALESCE(S2Actor(),'LocalSetup'),@action,'Company','1',@old,@new,@station);",transaction)){SqliteCommands.Add(audit,"@time",SqliteCommands.Utc(draft.UpdatedAt));SqliteCommands.Add(audit,"@action",previous==null?"Create":"Update");SqliteCommands.Add(audit,"@old",previous==null?null:JsonConvert.SerializeObject(previous));SqliteCommands.Add(audit,"@new",JsonConvert.SerializeObject(draft));SqliteCommands.Add(audit,"@station",Environment.MachineName);audit.ExecuteNonQuery();}
    // Re-reading returns the row as stored, with trimmed text and the decoded tax rate.
    return Read(connection,transaction);
   });}catch{if(imported!=null)logos.RemoveFailedImport(imported);throw;}
  }
  /// <summary>
  /// Runs in the save's transaction as one command with several statements. It inserts the user
  /// with hash version 1 and creates the Administrateur role only if no role has that name in any
  /// letter case. It then links the two by username and logs the user's creation.
  /// </summary>
  static void CreateInitialAccount(System.Data.SQLite.SQLiteConnection connection,SQLiteTransaction transaction,InitialCompanySetup setup,string hash,string now){
   using(var cmd=SqliteCommands.Create(connection,"INSERT INTO User(Username,DisplayName,PasswordHash,HashVersion,CreatedAt,UpdatedAt) VALUES(@username,@display,@hash,1,@now,@now); INSERT INTO Role(Name,CreatedAt,UpdatedAt) SELECT 'Administrateur',@now,@now WHERE NOT EXISTS(SELECT 1 FROM Role WHERE Name='Administrateur' COLLATE NOCASE); INSERT INTO UserRole(UserId,RoleId,CreatedAt,UpdatedAt) SELECT u.Id,r.Id,@now,@now FROM User u,Role r WHERE u.Username=@username AND r.Name='Administrateur' COLLATE NOCASE; INSERT INTO AuditLog(OccurredAt,UserId,Actor,Action,EntityName,EntityId,NewValue,Workstation) SELECT @now,Id,'LocalSetup','Create','User',CAST(Id AS TEXT),Username,@station FROM User WHERE Username=@username;",transaction)){SqliteCommands.Add(cmd,"@username",setup.Username);SqliteCommands.Add(cmd,"@display",setup.DisplayName.Trim());SqliteCommands.Add(cmd,"@hash",hash);SqliteCommands.Add(cmd,"@now",now);SqliteCommands.Add(cmd,"@station",Environment.MachineName);cmd.ExecuteNonQuery();}
   // The backup directory is only recorded as a proposed-directory setting for company 1.
   if(setup.BackupDirectory!=null)using(var cmd=SqliteCommands.Create(connection,"INSERT INTO CompanySetting(CompanyId,Key,Value,CreatedAt,UpdatedAt) VALUES(1,'Backup.ProposedDirectory',@path,@now,@now);",transaction)){SqliteCommands.Add(cmd,"@path",setup.BackupDirectory);SqliteCommands.Add(cmd,"@now",now);cmd.ExecuteNonQuery();}
  }
  /// <summary>
  /// Ensures the profile's attribute definitions and units exist without duplicating any.
  /// </summary>
  static void ApplyProfile(System.Data.SQLite.SQLiteConnection connection,SQLiteTransaction transaction,ActivityProfile profile,string now){
   // An attribute whose code already exists, in any letter case, is kept only if its data type
   // matches the profile. A different type throws ProfileConflict and aborts the save.
   foreach(var a in profile.Attributes){using(var c=SqliteCommands.Create(connection,"SELECT DataType FROM AttributeDefinition WHERE Code=@code COLLATE NOCASE;",transaction)){SqliteCommands.Add(c,"@code",a.Code);var v=c.ExecuteScalar();if(v!=null){if(Convert.ToInt32(v)!=(int)a.Type)throw new InvalidOperationException("ProfileConflict");continue;}}
    using(var ins=SqliteCommands.Create(connection,"INSERT INTO AttributeDefinition(Code,Name,DataType,CreatedAt,UpdatedAt) VALUES(@code,@name,@type,@now,@now);",transaction)){SqliteCommands.Add(ins,"@code",a.Code);SqliteCommands.Add(ins,"@name",a.Name);SqliteCommands.Add(ins,"@type",(int)a.Type);SqliteCommands.Add(ins,"@now",now);ins.ExecuteNonQuery();}}
   // Codes and names pair by index. The wholesale profile gets all four units, and any other
   // profile gets only PCE, named Pièce.
   string[] codes=profile.Code=="wholesale"?new[]{"PCE","PACK","CARTON","PALETTE"}:new[]{"PCE"};string[] names={"Pièce","Paquet","Carton","Palette"};
   // A unit is inserted only when no unit already has its code in any letter case.
   for(int i=0;i<codes.Length;i++){using(var cmd=SqliteCommands.Create(connection,"INSERT INTO Unit(Code,Name,CreatedAt,UpdatedAt) SELECT @code,@name,@now,@now WHERE NOT EXISTS(SELECT 1 FROM Unit WHERE Code=@code COLLATE NOCASE);",transaction)){SqliteCommands.Add(cmd,"@code",codes[i]);SqliteCommands.Add(cmd,"@name",names[i]);SqliteCommands.Add(cmd,"@now",now);cmd.ExecuteNonQuery();}}
  }
 }
}
