/*
 * Maps a fixed set of finance entity types to SQLite tables by reflection, with each table named
 * after its type and one column per public property. Read builds entities from SELECT rows and
 * Write inserts a row or updates it under a revision check. Decimal properties are stored as
 * integer minor units, and DateTime properties are stored as UTC timestamps or as date-only text
 * depending on their name. Both methods run inside the caller's connection and transaction.
 */
using System; using System.Collections.Generic; using System.Data.SQLite; using System.Globalization; using System.Linq; using System.Reflection; using Almefen.Application.DTO; using Almefen.Domain.Entities; using Almefen.Domain.ValueObjects; using Almefen.Infrastructure.SQLite;
namespace Almefen.Infrastructure.Repositories {
 internal static class FinanceSql {
  static readonly Type[] Types={typeof(PaymentMethod),typeof(CashRegister),typeof(CashSession),typeof(CustomerPayment),typeof(SupplierPayment),typeof(PaymentAllocation),typeof(SupplierPaymentAllocation),typeof(ExpenseCategory),typeof(Expense),typeof(CashMovement),typeof(Attachment),typeof(ExpenseAttachment)};
  /// <summary>
  /// Only the listed types are accepted, so the table and column names spliced into SQL come from
  /// those types alone.
  /// </summary>
  static PropertyInfo[] Properties(Type type){ if(!Types.Contains(type))throw new ArgumentException("FinanceKindInvalid"); return type.GetProperties();}
  static Type TypeOf(PropertyInfo p)=>Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType;
  /// <summary>
  /// Decimal properties use a suffixed column, e.g. Amount is stored in AmountMinor.
  /// </summary>
  static string Column(PropertyInfo p)=>TypeOf(p)==typeof(decimal)?p.Name+"Minor":p.Name;
  static object Encode(PropertyInfo p,object value,int decimals){ if(value==null)return null; Type t=TypeOf(p);
   if(t==typeof(decimal))return FixedPoint.EncodeExact((decimal)value,decimals);
   // Names ending in "At" are stored through SqliteCommands.Utc; other dates keep only yyyy-MM-dd,
   // so any time of day is lost.
   if(t==typeof(DateTime))return p.Name.EndsWith("At",StringComparison.Ordinal)?SqliteCommands.Utc((DateTime)value):((DateTime)value).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
   if(t==typeof(bool))return ((bool)value)?1:0;
   return value;
  }
  public static List<T> Read<T>(SQLiteConnection c,SQLiteTransaction t,int decimals=2,string where="",params object[] args) where T:Entity,new(){
   PropertyInfo[] ps=Properties(typeof(T)); var result=new List<T>(); using(var cmd=SqliteCommands.Create(c,"SELECT * FROM ["+typeof(T).Name+"] "+where,t)){for(int i=0;i<args.Length;i++)SqliteCommands.Add(cmd,"@p"+i,args[i]);
   // When the entity has a CurrencyDecimals property, each row's own value overrides the decimals
   // argument for decoding that row's amounts.
   using(var r=cmd.ExecuteReader()) while(r.Read()){ T e=new T(); int d=ps.Any(p=>p.Name=="CurrencyDecimals")?Convert.ToInt32(r["CurrencyDecimals"]):decimals;
    foreach(var p in ps){ object raw=r[Column(p)]; if(raw==DBNull.Value){p.SetValue(e,null);continue;} Type tp=TypeOf(p); object v;
     if(tp==typeof(decimal))v=FixedPoint.Decode(Convert.ToInt64(raw),d);
     else if(tp==typeof(DateTime))v=p.Name.EndsWith("At",StringComparison.Ordinal)?SqliteCommands.ReadUtc(Convert.ToString(raw)):DateTime.ParseExact(Convert.ToString(raw),"yyyy-MM-dd",CultureInfo.InvariantCulture);
     else if(tp==typeof(bool))v=Convert.ToInt64(raw)!=0;
     else v=Convert.ChangeType(raw,tp,CultureInfo.InvariantCulture);
     p.SetValue(e,v);
    } result.Add(e);
   }}
   return result;
  }
  public static void Write(SQLiteConnection c,SQLiteTransaction t,Entity item,int decimals=2,bool update=false){ PropertyInfo[] ps=Properties(item.GetType()).Where(p=>p.Name!="Id").ToArray(); string table="["+item.GetType().Name+"]";
   string sql=update?"UPDATE "+table+" SET "+string.Join(",",ps.Select(p=>"["+Column(p)+"]=@"+p.Name))+" WHERE Id=@id AND Revision=@revision":"INSERT INTO "+table+"("+string.Join(",",ps.Select(p=>"["+Column(p)+"]"))+") VALUES("+string.Join(",",ps.Select(p=>"@"+p.Name))+"); SELECT last_insert_rowid();";
   // An update expects Revision already incremented and matches the stored row at Revision-1, e.g.
   // revision 5 updates the row saved at 4. If no row matches, FinanceConflict is thrown; an
   // insert copies last_insert_rowid into Id.
   PropertyInfo cd=ps.FirstOrDefault(p=>p.Name=="CurrencyDecimals"); int d=cd!=null?Convert.ToInt32(cd.GetValue(item)):decimals;
   using(var cmd=SqliteCommands.Create(c,sql,t)){foreach(var p in ps)SqliteCommands.Add(cmd,"@"+p.Name,Encode(p,p.GetValue(item),d)); if(update){SqliteCommands.Add(cmd,"@id",item.Id);SqliteCommands.Add(cmd,"@revision",item.Revision-1);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("FinanceConflict");} else item.Id=Convert.ToInt64(cmd.ExecuteScalar());}
  }
 }
}
