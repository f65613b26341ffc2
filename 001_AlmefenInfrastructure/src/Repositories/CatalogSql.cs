/*
 * Reads and writes a fixed set of catalog and stock entity types by reflection. Each type maps to
 * the table named after it, with one column per public property. Encode and Read apply matching
 * conversions. Stamp must run before an update Write, because the update only matches the row
 * whose Revision is one below the entity's.
 */
using Almefen.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Repositories {
 internal static class CatalogSql {
 /// <summary>
 /// Only these types pass Properties, so no other type name can become a table name in Read or
 /// Write.
 /// </summary>
 static readonly Type[] Types={typeof(Product),typeof(ProductVariant),typeof(UnitConversion),typeof(Barcode),typeof(ProductPrice),typeof(ProductImage),typeof(AttributeValue),typeof(Category),typeof(Unit),typeof(Brand),typeof(AttributeDefinition),typeof(Warehouse),typeof(Lot),typeof(SerialNumber),typeof(InventorySession),typeof(InventoryLine),typeof(StockTransfer),typeof(StockMovement)};
 /// <summary>
 /// Decimal properties are stored as integers in columns with a Micros suffix. NumberValue maps to
 /// NumberMicros, and any other name is its own column.
 /// </summary>
 static string Column(PropertyInfo property){switch(property.Name){case "PurchasePrice":case "SalePrice":case "TaxRate":case "MinimumStock":case "MaximumStock":case "Price":return property.Name+"Micros";case "NumberValue":return "NumberMicros";case "Quantity":case "UnitCost":case "SystemQuantity":case "CountedQuantity":return property.Name+"Micros";default:return property.Name;}}
 static PropertyInfo[] Properties(Type type){if(!Types.Contains(type))throw new ArgumentException("Unsupported catalog entity.");return type.GetProperties();}
 /// <summary>
 /// These names are full UTC timestamps; any other DateTime is stored as a date only, so its time
 /// of day is dropped on write.
 /// </summary>
 static bool IsUtc(PropertyInfo p){return p.Name=="CreatedAt" || p.Name=="UpdatedAt" || p.Name=="OccurredAt" || p.Name=="ReferenceAt" || p.Name=="ValidatedAt" || p.Name=="CancelledAt";}
 /// <summary>
 /// Decimals become fixed-point integers with six decimals, booleans 0 or 1, and enums their
 /// integer value. Strings are trimmed, so a value read back can differ from the one written.
 /// </summary>
 static object Encode(PropertyInfo p,object value){ if(value==null)return null; Type u=Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType; if(u==typeof(decimal))return Almefen.Domain.ValueObjects.FixedPoint.EncodeExact((decimal)value,6); if(u==typeof(bool))return ((bool)value)?1:0; if(u==typeof(DateTime))return IsUtc(p)?SqliteCommands.Utc((DateTime)value):((DateTime)value).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); if(u.IsEnum)return Convert.ToInt32(value,CultureInfo.InvariantCulture); if(u==typeof(string))return ((string)value).Trim(); return value;}
 public static List<T> Read<T>(SQLiteConnection connection,SQLiteTransaction transaction,string where="",params object[] parameters) where T:Entity,new(){ var props=Properties(typeof(T));var list=new List<T>(); using(var cmd=SqliteCommands.Create(connection,"SELECT * FROM \""+typeof(T).Name+"\" "+where,transaction)){for(int i=0;i<parameters.Length;i++)SqliteCommands.Add(cmd,"@p"+i,parameters[i]);using(var r=cmd.ExecuteReader()){while(r.Read()){var e=new T();foreach(var p in props){var value=r[Column(p)];if(value==DBNull.Value)p.SetValue(e,null);else{Type u=Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType;object converted; if(u==typeof(decimal))converted=Almefen.Domain.ValueObjects.FixedPoint.Decode(Convert.ToInt64(value),6); else if(u==typeof(bool))converted=Convert.ToInt64(value)!=0;else if(u==typeof(DateTime))converted=IsUtc(p)?SqliteCommands.ReadUtc(Convert.ToString(value)):DateTime.ParseExact(Convert.ToString(value),"yyyy-MM-dd",CultureInfo.InvariantCulture);else if(u.IsEnum)converted=Enum.ToObject(u,value);else converted=Convert.ChangeType(value,u,CultureInfo.InvariantCulture);p.SetValue(e,converted);}}list.Add(e);}}} return list;}
 /// <summary>
 /// An update needs the item's Revision to be one above the stored one: after Stamp moves an item
 /// from 3 to 4, only a row still at 3 changes, and any other row count throws CatalogConflict. All
 /// properties but Id are written, Revision included. An insert sets item.Id from
 /// last_insert_rowid.
 /// </summary>
 public static void Write(SQLiteConnection connection,SQLiteTransaction transaction,Entity item,bool update=false){var p=Properties(item.GetType()).Where(x=>x.Name!="Id").ToArray();string table="\""+item.GetType().Name+"\"";string sql=update?"UPDATE "+table+" SET "+string.Join(",",p.Select(x=>"\""+Column(x)+"\"=@"+x.Name))+" WHERE Id=@id AND Revision=@expected;":"INSERT INTO "+table+"("+string.Join(",",p.Select(x=>"\""+Column(x)+"\""))+") VALUES("+string.Join(",",p.Select(x=>"@"+x.Name))+"); SELECT last_insert_rowid();";using(var cmd=SqliteCommands.Create(connection,sql,transaction)){foreach(var x in p)SqliteCommands.Add(cmd,"@"+x.Name,Encode(x,x.GetValue(item)));if(update){SqliteCommands.Add(cmd,"@id",item.Id);SqliteCommands.Add(cmd,"@expected",item.Revision-1);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("CatalogConflict");}else item.Id=Convert.ToInt64(cmd.ExecuteScalar(),CultureInfo.InvariantCulture);}}
 /// <summary>
 /// New items start at revision 0. Otherwise CreatedAt is kept from previous and the revision rises
 /// by one, with checked arithmetic so an overflow throws instead of wrapping.
 /// </summary>
 public static void Stamp(Entity item,Entity previous=null){item.CreatedAt=previous?.CreatedAt??DateTime.UtcNow;item.UpdatedAt=DateTime.UtcNow;item.Revision=previous==null?0:checked(previous.Revision+1);}
 public static object Scalar(SQLiteConnection c,SQLiteTransaction t,string sql,params object[] values){using(var cmd=SqliteCommands.Create(c,sql,t)){for(int i=0;i<values.Length;i++)SqliteCommands.Add(cmd,"@p"+i,values[i]);return cmd.ExecuteScalar();}}
 public static void Execute(SQLiteConnection c,SQLiteTransaction t,string sql,params object[] values){using(var cmd=SqliteCommands.Create(c,sql,t)){for(int i=0;i<values.Length;i++)SqliteCommands.Add(cmd,"@p"+i,values[i]);cmd.ExecuteNonQuery();}}
 }
}
