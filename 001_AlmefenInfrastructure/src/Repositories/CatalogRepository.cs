/*
 * Keeps the product catalogue in SQLite: lookups (categories, units, brands, attribute
 * definitions), suppliers, and full product records with their variants, barcodes, prices,
 * conversions, images and attributes. Each write runs inside SqliteUnitOfWork.Execute. Validation
 * (ValidateRecord, ValidateAttributes, ParseAttribute, Choices) first checks the input against the
 * current rows in that same transaction and throws ArgumentException or InvalidOperationException
 * carrying a code string. Then WriteRecord or CatalogSql.Write stores the data, and Audit appends
 * an AuditLog row. Reads open a connection through factory.Open(true) and run their queries in one
 * transaction. Save, Import and ValidateImport first make JSON clones, so their normalising and Id
 * stamping never touch the caller's objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.BusinessRules;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Domain.ValueObjects;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.Files;

namespace Almefen.Infrastructure.Repositories
{
    /// <summary>
    /// Stored products can only change under matching revisions, which gives optimistic
    /// concurrency: a stale Revision yields "CatalogConflict" rather than overwriting newer data.
    /// </summary>
    public sealed class CatalogRepository : ICatalogRepository
    {
        /// <summary>
        /// factory supplies every connection. images is the file store for product pictures, rooted
        /// at "products" by the constructor.
        /// </summary>
        private readonly SqliteConnectionFactory factory; private readonly ImageAssetStore images;
        /// <summary>
        /// Archived lookups are hidden unless includeArchived is set. The list is read-only.
        /// </summary>
        public IReadOnlyList<CatalogLookup> Lookups(CatalogLookupKind kind, bool includeArchived=false) {
            using(var c=factory.Open(true)) return ReadLookups(c,null,kind,includeArchived).AsReadOnly();
        }
        /// <summary>
        /// filter is handed to CatalogSql.Read as the SQL fragment that follows its base query, so
        /// it carries the archive condition and the name-then-Id ordering.
        /// </summary>
        private static List<CatalogLookup> ReadLookups(SQLiteConnection c, SQLiteTransaction t, CatalogLookupKind kind, bool archived) {
            string filter=archived?"ORDER BY Name COLLATE NOCASE,Id;":"WHERE IsArchived=0 ORDER BY Name COLLATE NOCASE,Id;"; IEnumerable<Entity> rows;
            switch(kind){case CatalogLookupKind.Category:rows=CatalogSql.Read<Category>(c,t,filter);break;case CatalogLookupKind.Unit:rows=CatalogSql.Read<Unit>(c,t,filter);break;case CatalogLookupKind.Brand:rows=CatalogSql.Read<Brand>(c,t,filter);break;case CatalogLookupKind.AttributeDefinition:rows=CatalogSql.Read<AttributeDefinition>(c,t,filter);break;default:throw new ArgumentException("CatalogLookupInvalid");}
            // Name and IsArchived are read by reflection, so each of the four entity types must
            // expose public properties with those names. Fields that belong to one kind only are
            // filled through as-casts; other kinds get null, 0 or AttributeDataType.Text.
            return rows.Select(e=>new CatalogLookup{Id=e.Id,Revision=e.Revision,Name=(string)e.GetType().GetProperty("Name").GetValue(e),Code=(e as Unit)?.Code??(e as AttributeDefinition)?.Code,ParentId=(e as Category)?.ParentId,QuantityDecimals=(e as Unit)?.QuantityDecimals??0,DataType=(e as AttributeDefinition)?.DataType??AttributeDataType.Text,Configuration=(e as AttributeDefinition)?.Configuration,IsArchived=(bool)e.GetType().GetProperty("IsArchived").GetValue(e)}).ToList();
        }
        /// <summary>
        /// Archived suppliers are included and ordered by name without case. Code and Name are read
        /// with GetString, so a NULL in either column would throw.
        /// </summary>
        public IReadOnlyList<CatalogLookup> Suppliers() { var items=new List<CatalogLookup>(); using(var c=factory.Open(true))using(var q=SqliteCommands.Create(c,"SELECT Id,Code,Name,IsArchived FROM Supplier ORDER BY Name COLLATE NOCASE;")) using(var r=q.ExecuteReader()) while(r.Read()) items.Add(new CatalogLookup{Id=r.GetInt64(0),Code=r.GetString(1),Name=r.GetString(2),IsArchived=r.GetInt64(3)!=0}); return items.AsReadOnly(); }
        /// <summary>
        /// Checks that need no database come first. Id and Revision must not be negative, and Name
        /// must be 1–128 characters. Units and attribute definitions need a Code of up to 64
        /// characters. Units allow 0–6 quantity decimals. Configuration is capped at 4000
        /// characters, and a Choice configuration is parsed through Choices so malformed JSON fails
        /// before a transaction opens.
        /// </summary>
        public CatalogLookup SaveLookup(CatalogLookupKind kind,CatalogLookup item) { if(item==null||item.Id<0||item.Revision<0||string.IsNullOrWhiteSpace(item.Name)||item.Name.Length>128||((kind==CatalogLookupKind.Unit||kind==CatalogLookupKind.AttributeDefinition)&&(string.IsNullOrWhiteSpace(item.Code)||item.Code.Length>64))) throw new ArgumentException("CatalogLookupInvalid"); if(kind==CatalogLookupKind.Unit&&(item.QuantityDecimals<0||item.QuantityDecimals>6)||kind==CatalogLookupKind.AttributeDefinition&&(!Enum.IsDefined(typeof(AttributeDataType),item.DataType)||item.Configuration?.Length>4000))throw new ArgumentException("CatalogLookupInvalid"); if(kind==CatalogLookupKind.AttributeDefinition&&item.DataType==AttributeDataType.Choice)Choices(item.Configuration);
          // Id 0 creates a row; any other Id must match a stored row with the same Revision.
          // Categories are unique by name within one parent, where coalesce makes a null parent
          // count as 0. Brands are unique by name, and units and attribute definitions by code,
          // always ignoring case and the row itself. The recursive query climbs from the proposed
          // parent; finding the item's own Id means a cycle. For example, if 1 is the parent of 2,
          // setting 1's parent to 2 visits 2 and then 1, and throws. LookupIsUsed is false for Id
          // 0, so previous is dereferenced only when it exists.
          return new SqliteUnitOfWork(factory).Execute(delegate(SQLiteConnection c,SQLiteTransaction t){ string table=kind.ToString(); CatalogLookup previous=ReadLookups(c,t,kind,true).SingleOrDefault(i=>i.Id==item.Id); if(item.Id!=0 && (previous==null || previous.Revision!=item.Revision)) throw new InvalidOperationException("CatalogConflict"); string cond=kind==CatalogLookupKind.Category?"Name=@p0 COLLATE NOCASE AND coalesce(ParentId,0)=coalesce(@p1,0)":kind==CatalogLookupKind.Brand?"Name=@p0 COLLATE NOCASE":"Code=@p0 COLLATE NOCASE"; if(Exists(c,t,"SELECT EXISTS(SELECT 1 FROM "+table+" WHERE "+cond+" AND Id<>@p2);",kind==CatalogLookupKind.Category||kind==CatalogLookupKind.Brand?item.Name.Trim():item.Code.Trim(),item.ParentId,item.Id))throw new ArgumentException("CatalogLookupDuplicate"); if(kind==CatalogLookupKind.Category&&item.ParentId.HasValue) {ActiveLookup(c,t,"Category",item.ParentId); if(Exists(c,t,"WITH RECURSIVE Parents(Id,ParentId) AS (SELECT Id,ParentId FROM Category WHERE Id=@p0 UNION SELECT c.Id,c.ParentId FROM Category c JOIN Parents p ON c.Id=p.ParentId) SELECT EXISTS(SELECT 1 FROM Parents WHERE Id=@p1);",item.ParentId,item.Id))throw new ArgumentException("CatalogCategoryCycle");} if(LookupIsUsed(c,t,kind,item.Id)&&(item.IsArchived||(kind==CatalogLookupKind.Unit&&item.QuantityDecimals!=previous.QuantityDecimals)||(kind==CatalogLookupKind.AttributeDefinition&&(item.DataType!=previous.DataType||item.Configuration!=previous.Configuration))))throw new InvalidOperationException("CatalogLookupUsed"); Entity e;switch(kind){case CatalogLookupKind.Category:e=new Category{Name=item.Name,ParentId=item.ParentId,IsArchived=item.IsArchived};break;case CatalogLookupKind.Unit:e=new Unit{Name=item.Name,Code=item.Code,QuantityDecimals=item.QuantityDecimals,IsArchived=item.IsArchived};break;case CatalogLookupKind.Brand:e=new Brand{Name=item.Name,IsArchived=item.IsArchived};break;case CatalogLookupKind.AttributeDefinition:e=new AttributeDefinition{Name=item.Name,Code=item.Code,DataType=item.DataType,Configuration=item.Configuration,IsArchived=item.IsArchived};break;default:throw new ArgumentException("CatalogLookupInvalid");}e.Id=item.Id;e.Revision=item.Revision;Entity old=null;if(previous!=null)old=new Category{CreatedAt=SqliteCommands.ReadUtc(Convert.ToString(CatalogSql.Scalar(c,t,"SELECT CreatedAt FROM "+table+" WHERE Id=@p0;",item.Id))),Revision=previous.Revision};CatalogSql.Stamp(e,old);CatalogSql.Write(c,t,e,previous!=null);var saved = ReadLookups(c,t,kind,true).Single(i=>i.Id==e.Id);Audit(c,t,table,e.Id,previous,saved);return saved; }); }
        /// <summary>
        /// Id 0 is never used. A category counts as used by products or child categories. A unit
        /// counts as used by products, conversions in either direction, barcodes or prices. Used
        /// lookups cannot be archived or have their meaning-bearing fields changed.
        /// </summary>
        private static bool LookupIsUsed(SQLiteConnection c,SQLiteTransaction t,CatalogLookupKind kind,long id){if(id==0)return false;switch(kind){case CatalogLookupKind.Category:return Exists(c,t,"SELECT EXISTS(SELECT 1 FROM Product WHERE CategoryId=@p0 UNION SELECT 1 FROM Category WHERE ParentId=@p0);",id);case CatalogLookupKind.Brand:return Exists(c,t,"SELECT EXISTS(SELECT 1 FROM Product WHERE BrandId=@p0);",id);case CatalogLookupKind.AttributeDefinition:return Exists(c,t,"SELECT EXISTS(SELECT 1 FROM AttributeValue WHERE AttributeDefinitionId=@p0);",id);case CatalogLookupKind.Unit:return Exists(c,t,"SELECT EXISTS(SELECT 1 FROM Product WHERE UnitId=@p0 UNION SELECT 1 FROM UnitConversion WHERE FromUnitId=@p0 OR ToUnitId=@p0 UNION SELECT 1 FROM Barcode WHERE UnitId=@p0 UNION SELECT 1 FROM ProductPrice WHERE UnitId=@p0);",id);default:throw new ArgumentException("CatalogLookupInvalid");}}
        /// <summary>
        /// Both dependencies are required; the image store is built here from the application
        /// paths.
        /// </summary>
        public CatalogRepository(SqliteConnectionFactory factory,IApplicationPaths paths) { this.factory=factory ?? throw new ArgumentNullException("factory"); images=new ImageAssetStore(paths ?? throw new ArgumentNullException("paths"),"products"); }
        /// <summary>
        /// The query is limited to 256 characters. Backslash, % and _ are escaped for LIKE, so
        /// "50%" matches that literal text inside a reference or designation. An empty query
        /// becomes "%%" and matches everything. Barcodes match only exactly, against the trimmed
        /// query without escaping. The count and the page use the same predicate, and ordering by
        /// reference then Id keeps paging stable.
        /// </summary>
        public Page<Product> Search(CatalogFilter filter,PageRequest page) { if(filter==null||page==null||filter.Query?.Length>256) throw new ArgumentException("CatalogFilterInvalid"); string q=(filter.Query??"").Trim().Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_"); using(var c=factory.Open(true)) using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)) { long total=Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT COUNT(*) FROM Product p WHERE (@p0=1 OR p.IsArchived=0) AND (@p1 IS NULL OR p.CategoryId=@p1) AND (p.Reference LIKE @p2 ESCAPE '\\' OR p.Designation LIKE @p2 ESCAPE '\\' OR EXISTS(SELECT 1 FROM ProductVariant v JOIN Barcode b ON b.ProductVariantId=v.Id WHERE v.ProductId=p.Id AND b.Value=@p3))",filter.IncludeArchived?1:0,filter.CategoryId,"%"+q+"%",(filter.Query??"").Trim())); var items=CatalogSql.Read<Product>(c,t,"p WHERE (@p0=1 OR p.IsArchived=0) AND (@p1 IS NULL OR p.CategoryId=@p1) AND (p.Reference LIKE @p2 ESCAPE '\\' OR p.Designation LIKE @p2 ESCAPE '\\' OR EXISTS(SELECT 1 FROM ProductVariant v JOIN Barcode b ON b.ProductVariantId=v.Id WHERE v.ProductId=p.Id AND b.Value=@p3)) ORDER BY p.Reference COLLATE NOCASE,p.Id LIMIT @p4 OFFSET @p5;",filter.IncludeArchived?1:0,filter.CategoryId,"%"+q+"%",(filter.Query??"").Trim(),page.Size,page.Offset); t.Commit(); return new Page<Product>(items.AsReadOnly(),total); } }
        /// <summary>
        /// Ids below 1 are rejected. A missing product returns null, not an exception.
        /// </summary>
        public CatalogRecord Get(long id) { if(id<1) throw new ArgumentOutOfRangeException("id"); using(var c=factory.Open(true)) using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)) { var record=ReadRecord(c,t,id); t.Commit(); return record; } }
        private static CatalogRecord ReadRecord(SQLiteConnection c,SQLiteTransaction t,long id) {
            var product=CatalogSql.Read<Product>(c,t,"WHERE Id=@p0;",id).SingleOrDefault(); if(product==null) return null;
            // Images are listed with the main image first. Conversions are listed in insertion
            // order.
            var result=new CatalogRecord{Product=product,Conversions=CatalogSql.Read<UnitConversion>(c,t,"WHERE ProductId=@p0 ORDER BY Id;",id),Images=CatalogSql.Read<ProductImage>(c,t,"WHERE ProductId=@p0 ORDER BY IsMain DESC,Id;",id),Attributes=ReadAttributes(c,t,"ProductAttribute","ProductId",id)};
            // The base variant comes first. Prices are grouped by unit and level, then by start
            // date.
            foreach(var variant in CatalogSql.Read<ProductVariant>(c,t,"WHERE ProductId=@p0 ORDER BY IsBase DESC,Id;",id)) result.Variants.Add(new VariantRecord{Variant=variant,Attributes=ReadAttributes(c,t,"VariantAttribute","ProductVariantId",variant.Id),Barcodes=CatalogSql.Read<Barcode>(c,t,"WHERE ProductVariantId=@p0 ORDER BY Id;",variant.Id),Prices=CatalogSql.Read<ProductPrice>(c,t,"WHERE ProductVariantId=@p0 ORDER BY UnitId,PriceLevel,ValidFrom;",variant.Id)});
            return result;
        }
        private static List<AttributeEntry> ReadAttributes(SQLiteConnection c,SQLiteTransaction t,string table,string column,long id) {
            // Each typed value becomes a string again, trying text first, then number (invariant
            // culture, e.g. 2.5 → "2.5"), then date as yyyy-MM-dd, then boolean. A row with no
            // value set reads as "false".
            return CatalogSql.Read<AttributeValue>(c,t,"WHERE Id IN(SELECT AttributeValueId FROM "+table+" WHERE "+column+"=@p0) ORDER BY AttributeDefinitionId;",id).Select(v=>new AttributeEntry{DefinitionId=v.AttributeDefinitionId,Value=v.TextValue??(v.NumberValue.HasValue?v.NumberValue.Value.ToString(CultureInfo.InvariantCulture):v.DateValue.HasValue?v.DateValue.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):(v.BooleanValue.GetValueOrDefault()?"true":"false"))}).ToList();
        }
        public CatalogRecord Save(CatalogRecord record) {
            if(record==null) throw new ArgumentNullException("record");
            // draft is what validation and writing modify. imported remembers the stored image
            // file so a failure can remove it.
            CatalogRecord draft=Clone(record); string imported=null;
            // The image file is imported only after validation passes. The new image becomes the
            // only main one and its source path is cleared. Any exception, including a failed
            // write or commit, deletes the imported file before it is rethrown. The result is read
            // back from the database, so it carries the stamped Ids and revisions.
            try{return new SqliteUnitOfWork(factory).Execute(delegate(SQLiteConnection c,SQLiteTransaction t){var existing=draft.Product.Id==0?null:ReadRecord(c,t,draft.Product.Id);ValidateRecord(c,t,draft,existing);if(draft.ImageSourcePath!=null){imported=images.Import(draft.ImageSourcePath);foreach(var i in draft.Images)i.IsMain=false;draft.Images.Add(new ProductImage{RelativePath=imported,IsMain=true});draft.ImageSourcePath=null;}WriteRecord(c,t,draft,existing);return ReadRecord(c,t,draft.Product.Id);});}catch{if(imported!=null)images.RemoveFailedImport(imported);throw;}
        }
        /// <summary>
        /// A JSON round trip gives a deep copy; only members Json.NET serialises survive it.
        /// </summary>
        private static CatalogRecord Clone(CatalogRecord record) { return JsonConvert.DeserializeObject<CatalogRecord>(JsonConvert.SerializeObject(record)); }
        /// <summary>
        /// A null before marks the action "Create", and a non-null one marks "Update". Both states
        /// are stored as JSON, along with a UTC timestamp and the machine name.
        /// </summary>
        private static void Audit(SQLiteConnection c,SQLiteTransaction t,string entity,long id,object before,object after){CatalogSql.Execute(c,t,"INSERT INTO AuditLog(OccurredAt,UserId,Actor,Action,EntityName,EntityId,OldValue,NewValue,Workstation) VALUES(@p0,S2User(),COALESCE(S2Actor(),'LocalCatalog'),@p1,@p2,@p3,@p4,@p5,@p6);",SqliteCommands.Utc(DateTime.UtcNow),before==null?"Create":"Update",entity,id.ToString(CultureInfo.InvariantCulture),before==null?null:JsonConvert.SerializeObject(before),JsonConvert.SerializeObject(after),Environment.MachineName);}
        private static void WriteRecord(SQLiteConnection c,SQLiteTransaction t,CatalogRecord draft,CatalogRecord previous) {
            // The product is written first so that its Id exists for the child rows. All barcodes
            // and prices of its variants are deleted and inserted again, not updated one by one.
            CatalogSql.Stamp(draft.Product,previous==null?null:previous.Product); CatalogSql.Write(c,t,draft.Product,previous!=null); CatalogSql.Execute(c,t,"DELETE FROM Barcode WHERE ProductVariantId IN(SELECT Id FROM ProductVariant WHERE ProductId=@p0); DELETE FROM ProductPrice WHERE ProductVariantId IN(SELECT Id FROM ProductVariant WHERE ProductId=@p0);",draft.Product.Id);
            // Variants are updated in place when they already exist, which is possible because
            // validation forbids dropping them. The base variant is forced to copy the product's
            // reference, designation and archive flag. Barcodes and prices are stamped as new
            // rows.
            foreach(var item in draft.Variants){var old=previous==null?null:previous.Variants.FirstOrDefault(v=>v.Variant.Id==item.Variant.Id)?.Variant;item.Variant.ProductId=draft.Product.Id;if(item.Variant.IsBase){item.Variant.Reference=draft.Product.Reference;item.Variant.Designation=draft.Product.Designation;item.Variant.IsArchived=draft.Product.IsArchived;}CatalogSql.Stamp(item.Variant,old);CatalogSql.Write(c,t,item.Variant,old!=null);foreach(var b in item.Barcodes){b.ProductVariantId=item.Variant.Id;CatalogSql.Stamp(b);CatalogSql.Write(c,t,b,false);}foreach(var p in item.Prices){p.ProductVariantId=item.Variant.Id;CatalogSql.Stamp(p);CatalogSql.Write(c,t,p,false);}WriteAttributes(c,t,"VariantAttribute","ProductVariantId",item.Variant.Id,item.Attributes);}
            // Conversions and images are also replaced wholesale. Images keep their RelativePath,
            // so the stored files stay.
            CatalogSql.Execute(c,t,"DELETE FROM UnitConversion WHERE ProductId=@p0; DELETE FROM ProductImage WHERE ProductId=@p0;",draft.Product.Id);
            foreach(var x in draft.Conversions){x.ProductId=draft.Product.Id;CatalogSql.Stamp(x);CatalogSql.Write(c,t,x,false);}
            foreach(var i in draft.Images){i.ProductId=draft.Product.Id;CatalogSql.Stamp(i);CatalogSql.Write(c,t,i,false);}
            // The audit compares the whole previous record with the draft as written.
            WriteAttributes(c,t,"ProductAttribute","ProductId",draft.Product.Id,draft.Attributes); Audit(c,t,"Product",draft.Product.Id,previous,draft);
        }
        private static void WriteAttributes(SQLiteConnection c,SQLiteTransaction t,string table,string column,long owner,List<AttributeEntry> entries) {
            // The owner's value rows and their link rows are deleted here. New value rows are
            // inserted for each entry below.
            CatalogSql.Execute(c,t,"DELETE FROM AttributeValue WHERE Id IN(SELECT AttributeValueId FROM "+table+" WHERE "+column+"=@p0); DELETE FROM "+table+" WHERE "+column+"=@p0;",owner);
            // Each entry is parsed again against its definition to build the typed value row. The
            // link row then reuses that value's CreatedAt for both timestamps.
            foreach(var e in entries){var d=CatalogSql.Read<AttributeDefinition>(c,t,"WHERE Id=@p0;",e.DefinitionId).Single();var v=ParseAttribute(d,e.Value);CatalogSql.Stamp(v);CatalogSql.Write(c,t,v,false);CatalogSql.Execute(c,t,"INSERT INTO "+table+"("+column+",AttributeDefinitionId,AttributeValueId,CreatedAt,UpdatedAt) VALUES(@p0,@p1,@p2,@p3,@p3);",owner,d.Id,v.Id,SqliteCommands.Utc(v.CreatedAt));}
        }
        /// <summary>
        /// Returns one entry per input row: an empty string if the row is valid, else the error
        /// code. A count outside 1–10000 returns the single code "ImportCountInvalid". Only new
        /// products without an image source are allowed. References and barcodes are also checked
        /// across rows, and a row that fails part-way keeps the ones it already added. Nothing is
        /// written.
        /// </summary>
        public IReadOnlyList<string> ValidateImport(IReadOnlyList<CatalogRecord> records) { var errors=new List<string>(); if(records==null||records.Count==0||records.Count>10000)return new[]{"ImportCountInvalid"}; using(var c=factory.Open(true)) using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){var refs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var barcodes=new HashSet<string>(StringComparer.Ordinal);for(int i=0;i<records.Count;i++)try{var r=Clone(records[i]);if(r.Product.Id!=0||r.ImageSourcePath!=null)throw new ArgumentException("ImportNewOnly");ValidateRecord(c,t,r,null);foreach(var v in r.Variants){if(!refs.Add(v.Variant.Reference.Trim()))throw new ArgumentException("DuplicateReference");foreach(var b in v.Barcodes)if(!barcodes.Add(b.Value.Trim()))throw new ArgumentException("DuplicateBarcode");}errors.Add("");}catch(Exception ex)when(ex is ArgumentException||ex is InvalidOperationException||ex is OverflowException){errors.Add(ex.Message);}t.Commit();return errors.AsReadOnly();} }
        /// <summary>
        /// All rows share one unit of work, and the first failing row throws out of Execute.
        /// Earlier rows are already written in that transaction, so ValidateRecord's database
        /// queries catch duplicates between rows of the batch. The return value is the number of
        /// rows.
        /// </summary>
        public int Import(IReadOnlyList<CatalogRecord> records) { if(records==null||records.Count==0||records.Count>10000)throw new ArgumentException("ImportCountInvalid"); var drafts=records.Select(Clone).ToList();return new SqliteUnitOfWork(factory).Execute(delegate(SQLiteConnection c,SQLiteTransaction t){foreach(var r in drafts){if(r.Product.Id!=0||r.ImageSourcePath!=null)throw new ArgumentException("ImportNewOnly");ValidateRecord(c,t,r,null);WriteRecord(c,t,r,null);}return drafts.Count;});}
        private static bool Exists(SQLiteConnection c,SQLiteTransaction t,string sql,params object[] values){return Convert.ToInt64(CatalogSql.Scalar(c,t,sql,values))!=0;}
        /// <summary>
        /// A null Id passes. Otherwise the row must exist and not be archived, unless it equals
        /// previous. This lets a record keep an archived lookup it already used: a product on
        /// archived brand 7 may be saved with brand 7, but not moved to archived brand 8.
        /// </summary>
        private static void ActiveLookup(SQLiteConnection c,SQLiteTransaction t,string table,long? id,long? previous=null){if(id==null)return;if(!Exists(c,t,"SELECT EXISTS(SELECT 1 FROM "+table+" WHERE Id=@p0 AND (IsArchived=0 OR Id=@p1));",id,previous))throw new ArgumentException("CatalogLookupInvalid");}
        private static void ValidateRecord(SQLiteConnection c,SQLiteTransaction t,CatalogRecord record,CatalogRecord previous) {
            // ProductRules receives whether the product is new. An existing product needs a loaded
            // previous record with the same Revision, so previous is non-null in every later check
            // where p.Id > 0.
            var p=record.Product??throw new ArgumentException("ProductInvalid"); ProductRules.Validate(p,p.Id==0); if(p.Id>0&&(previous==null||previous.Product.Revision!=p.Revision))throw new InvalidOperationException("CatalogConflict");
            // The unit must exist before ActiveLookup runs, because ActiveLookup skips nulls and
            // reports a different code. Product references are unique without case, excluding the
            // product itself.
            if(!Exists(c,t,"SELECT EXISTS(SELECT 1 FROM Unit WHERE Id=@p0)",p.UnitId))throw new ArgumentException("ProductUnitInvalid"); ActiveLookup(c,t,"Unit",p.UnitId,previous?.Product.UnitId);ActiveLookup(c,t,"Category",p.CategoryId,previous?.Product.CategoryId);ActiveLookup(c,t,"Brand",p.BrandId,previous?.Product.BrandId);ActiveLookup(c,t,"Supplier",p.MainSupplierId,previous?.Product.MainSupplierId);if(Exists(c,t,"SELECT EXISTS(SELECT 1 FROM Product WHERE Reference=@p0 COLLATE NOCASE AND Id<>@p1);",p.Reference.Trim(),p.Id))throw new ArgumentException("DuplicateReference");
            // Once any stock movement exists for the product, its unit and lot, serial and expiry
            // tracking are fixed.
            if(p.Id>0&&Exists(c,t,"SELECT EXISTS(SELECT 1 FROM StockMovement m JOIN ProductVariant v ON v.Id=m.ProductVariantId WHERE v.ProductId=@p0);",p.Id))if(p.UnitId!=previous.Product.UnitId||p.TracksLots!=previous.Product.TracksLots||p.TracksSerialNumbers!=previous.Product.TracksSerialNumbers||p.TracksExpiration!=previous.Product.TracksExpiration)throw new InvalidOperationException("CatalogTrackingLocked");
            // A product cannot be archived while any of its variants holds a non-zero balance.
            if(p.IsArchived&&p.Id>0&&Exists(c,t,"SELECT EXISTS(SELECT 1 FROM StockBalance b JOIN ProductVariant v ON v.Id=b.ProductVariantId WHERE v.ProductId=@p0 AND b.QuantityMicros<>0);",p.Id))throw new InvalidOperationException("CatalogStockRemaining");
            // Limits: 200 variants, 100 conversions, 20 images. The collections must not be null.
            if(record.Variants==null||record.Conversions==null||record.Attributes==null||record.Images==null||record.Variants.Count>200||record.Conversions.Count>100||record.Images.Count>20)throw new ArgumentException("CatalogSizeInvalid");
            // A new product with no variants gets an empty base variant. Its reference and
            // designation are copied from the product below.
            if(p.Id==0&&record.Variants.Count==0)record.Variants.Add(new VariantRecord{Variant=new ProductVariant{IsBase=true}});
            if(record.Variants.Count(v=>v.Variant.IsBase)!=1)throw new ArgumentException("CatalogBaseVariantRequired");
            // Existing variants may not disappear from the record; they must be archived instead.
            if(previous!=null&&previous.Variants.Any(old=>!record.Variants.Any(v=>v.Variant.Id==old.Variant.Id)))throw new ArgumentException("CatalogArchiveVariantInstead");
            // The units dictionary holds every unit, archived ones too. ConvertExact at a 1/1
            // ratio between equal decimal counts is called only for its checks on the stock
            // limits; its result is discarded. Serial-tracked products need a unit with 0
            // decimals.
            var references=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var barcodes=new HashSet<string>(StringComparer.Ordinal);var touched=new HashSet<long>();var units=CatalogSql.Read<Unit>(c,t,"").ToDictionary(u=>u.Id);UnitQuantity.ConvertExact(p.MinimumStock,1,1,units[p.UnitId].QuantityDecimals,units[p.UnitId].QuantityDecimals);if(p.MaximumStock!=null)UnitQuantity.ConvertExact(p.MaximumStock.Value,1,1,units[p.UnitId].QuantityDecimals,units[p.UnitId].QuantityDecimals);if(p.TracksSerialNumbers&&units[p.UnitId].QuantityDecimals!=0)throw new ArgumentException("CatalogSerialUnitInvalid");
            // Changing the unit is also blocked once any sales or purchase document line refers to
            // one of the product's variants.
            if(previous!=null&&p.UnitId!=previous.Product.UnitId)foreach(var table in new[]{"QuoteLine","SalesOrderLine","DeliveryNoteLine","InvoiceLine","CreditNoteLine","SalesReturnLine","PurchaseOrderLine","GoodsReceiptLine","SupplierInvoiceLine","SupplierCreditNoteLine","PurchaseReturnLine"})if(Exists(c,t,"SELECT EXISTS(SELECT 1 FROM "+table+" l JOIN ProductVariant v ON v.Id=l.ProductVariantId WHERE v.ProductId=@p0);",p.Id))throw new InvalidOperationException("CatalogTrackingLocked");
            // Each conversion must lead to the product's unit from a different unit, with at most
            // one conversion per source unit. The source unit must exist and not be archived,
            // unless the previous record already converted from it. The ratio is tested by
            // converting one source unit.
            var converted=new HashSet<long>();foreach(var conversion in record.Conversions){if(conversion.ToUnitId!=p.UnitId||conversion.FromUnitId==p.UnitId||!converted.Add(conversion.FromUnitId))throw new ArgumentException("CatalogConversionInvalid");if(!units.ContainsKey(conversion.FromUnitId)||units[conversion.FromUnitId].IsArchived&&!(previous?.Conversions.Any(x=>x.FromUnitId==conversion.FromUnitId)??false))throw new ArgumentException("CatalogConversionInvalid");UnitQuantity.ConvertExact(1,conversion.Numerator,conversion.Denominator,units[conversion.FromUnitId].QuantityDecimals,units[p.UnitId].QuantityDecimals);}
            // An existing variant must appear in previous, be listed once (touched), keep its
            // revision and keep its base flag. References are trimmed, at most 64 characters, and
            // unique within the record and across all variants of every product, ignoring case. A
            // variant with a non-zero balance cannot be archived.
            foreach(var item in record.Variants){var v=item.Variant??throw new ArgumentException("CatalogVariantInvalid");if(v.Id<0||v.Revision<0)throw new ArgumentException("CatalogVariantInvalid");var old=previous?.Variants.FirstOrDefault(x=>x.Variant.Id==v.Id);if(v.Id>0&&(old==null||!touched.Add(v.Id)||old.Variant.Revision!=v.Revision||old.Variant.IsBase!=v.IsBase))throw new InvalidOperationException("CatalogConflict");if(v.IsBase){v.Reference=p.Reference;v.Designation=p.Designation;v.IsArchived=p.IsArchived;}if(string.IsNullOrWhiteSpace(v.Reference)||v.Reference.Trim().Length>64||string.IsNullOrWhiteSpace(v.Designation)||v.Designation.Length>256||!references.Add(v.Reference.Trim()))throw new ArgumentException("CatalogVariantInvalid");if(Exists(c,t,"SELECT EXISTS(SELECT 1 FROM ProductVariant WHERE Reference=@p0 COLLATE NOCASE AND Id<>@p1);",v.Reference.Trim(),v.Id))throw new ArgumentException("DuplicateReference");if(v.IsArchived&&v.Id>0&&Exists(c,t,"SELECT EXISTS(SELECT 1 FROM StockBalance WHERE ProductVariantId=@p0 AND QuantityMicros<>0);",v.Id))throw new InvalidOperationException("CatalogStockRemaining");
                if(item.Barcodes==null||item.Prices==null||item.Attributes==null||item.Barcodes.Count>100||item.Prices.Count>100)throw new ArgumentException("CatalogSizeInvalid");
                // Barcodes are compared trimmed and case-sensitively. They must use the product's
                // unit or a unit with a conversion. A barcode already on this same product is
                // allowed, because WriteRecord rewrites them all.
                foreach(var b in item.Barcodes){if(string.IsNullOrWhiteSpace(b.Value)||b.Value.Length>128||!barcodes.Add(b.Value.Trim())||(b.UnitId!=p.UnitId&&!converted.Contains(b.UnitId)))throw new ArgumentException("CatalogBarcodeInvalid");if(Exists(c,t,"SELECT EXISTS(SELECT 1 FROM Barcode b JOIN ProductVariant v ON v.Id=b.ProductVariantId WHERE b.Value=@p0 AND v.ProductId<>@p1);",b.Value.Trim(),p.Id))throw new ArgumentException("DuplicateBarcode");}
                // Dates must be at midnight, and prices must fit six decimals. Two prices overlap
                // when they share a unit and a level (trimmed, ignoring case) and their inclusive
                // ranges meet; an open end counts as DateTime.MaxValue. For example, 1–31 Jan and
                // 31 Jan–open overlap on 31 Jan.
                foreach(var price in item.Prices){if(price.Price<0||string.IsNullOrWhiteSpace(price.PriceLevel)||price.PriceLevel.Length>64||(price.ValidUntil!=null&&price.ValidUntil<price.ValidFrom)||price.ValidFrom.TimeOfDay!=TimeSpan.Zero||(price.ValidUntil.HasValue&&price.ValidUntil.Value.TimeOfDay!=TimeSpan.Zero)||(price.UnitId!=p.UnitId&&!converted.Contains(price.UnitId)))throw new ArgumentException("CatalogPriceInvalid");FixedPoint.EncodeExact(price.Price,FixedPoint.PriceDecimals);if(item.Prices.Any(other=>other!=price&&other.UnitId==price.UnitId&&string.Equals(other.PriceLevel.Trim(),price.PriceLevel.Trim(),StringComparison.OrdinalIgnoreCase)&&other.ValidFrom<=(price.ValidUntil??DateTime.MaxValue)&&price.ValidFrom<=(other.ValidUntil??DateTime.MaxValue)))throw new ArgumentException("CatalogPriceOverlap");}
                // Variant attributes are compared with that variant's previous attributes, so an
                // archived definition it already had stays allowed.
                ValidateAttributes(c,t,item.Attributes,old?.Attributes);
            }
            ValidateAttributes(c,t,record.Attributes,previous==null?null:previous.Attributes);
            // At most one image may be main, and each path must be Assets/products/ followed by 32
            // lowercase hex characters and .png. Each path must also already exist in the previous
            // record. A new record therefore cannot carry images, and Save adds the imported one
            // only after this check.
            if(record.Images.Count(i=>i.IsMain)>1||record.Images.Any(i=>!Regex.IsMatch(i.RelativePath??"","^Assets/products/[a-f0-9]{32}\\.png$"))||record.Images.Any(i=>previous==null||!previous.Images.Any(old=>old.RelativePath==i.RelativePath)))throw new ArgumentException("CatalogImageInvalid");
        }
        /// <summary>
        /// Limits are 100 entries with one per definition. Each definition must be active unless
        /// the same definition was already set, and each value must parse, though the parsed result
        /// is discarded here.
        /// </summary>
        private static void ValidateAttributes(SQLiteConnection c,SQLiteTransaction t,List<AttributeEntry> entries,List<AttributeEntry> previous) { if(entries.Count>100||entries.Select(e=>e.DefinitionId).Distinct().Count()!=entries.Count)throw new ArgumentException("CatalogAttributeInvalid");foreach(var entry in entries){ActiveLookup(c,t,"AttributeDefinition",entry.DefinitionId,previous?.FirstOrDefault(e=>e.DefinitionId==entry.DefinitionId)?.DefinitionId);ParseAttribute(CatalogSql.Read<AttributeDefinition>(c,t,"WHERE Id=@p0;",entry.DefinitionId).Single(),entry.Value);}}
        /// <summary>
        /// The value is trimmed and must be 1–2000 characters. Choices match exactly and are
        /// case-sensitive. Numbers accept a comma as the decimal point ("3,5" → 3.5) and a leading
        /// sign, but no thousands separators or exponent, and must fit six decimals. Dates must be
        /// exactly yyyy-MM-dd. Booleans use bool.TryParse.
        /// </summary>
        private static AttributeValue ParseAttribute(AttributeDefinition definition,string input){string value=(input??"").Trim();if(value.Length==0||value.Length>2000)throw new ArgumentException("CatalogAttributeInvalid");var av=new AttributeValue{AttributeDefinitionId=definition.Id};switch(definition.DataType){case AttributeDataType.Text:av.TextValue=value;break;case AttributeDataType.Choice:if(!Choices(definition.Configuration).Contains(value,StringComparer.Ordinal))throw new ArgumentException("CatalogChoiceInvalid");av.TextValue=value;break;case AttributeDataType.Number:decimal n;if(!decimal.TryParse(value.Replace(',','.'),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out n))throw new ArgumentException("CatalogAttributeInvalid");FixedPoint.EncodeExact(n,6);av.NumberValue=n;break;case AttributeDataType.Date:DateTime d;if(!DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new ArgumentException("CatalogAttributeInvalid");av.DateValue=d;break;case AttributeDataType.Boolean:bool b;if(!bool.TryParse(value,out b))throw new ArgumentException("CatalogAttributeInvalid");av.BooleanValue=b;break;default:throw new ArgumentException("CatalogAttributeInvalid");}return av;}
        /// <summary>
        /// The configuration must be a JSON string array of 1–100 distinct, non-blank entries. A
        /// null configuration is read as "[]" and so fails. JSON parse errors are reported as
        /// "CatalogChoiceInvalid".
        /// </summary>
        private static string[] Choices(string configuration){try{var choices=JsonConvert.DeserializeObject<string[]>(configuration??"[]");if(choices==null||choices.Length==0||choices.Length>100||choices.Any(string.IsNullOrWhiteSpace)||choices.Distinct().Count()!=choices.Length)throw new ArgumentException("CatalogChoiceInvalid");return choices;}catch(JsonException){throw new ArgumentException("CatalogChoiceInvalid");}}
    }
}
