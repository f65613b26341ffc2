/*
 * Wraps a repository interface in a remoting transparent proxy, so every call goes through Invoke.
 * Holding security.Gate, Invoke first demands the permissions RepositoryPolicy lists and runs
 * FeaturePolicy. It then checks that user ids in the arguments match the current user and applies
 * the sale discount, price and cancel permissions. After calling the target, it narrows user lists
 * and redacts purchase costs. Report snapshots are wrapped so each page read repeats the
 * permission and feature checks. Exceptions are unwrapped from TargetInvocationException and
 * returned in the message. Authorization failures are also audited as AccessDenied, and an audit
 * failure is only traced.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Reflection; using System.Linq; using System.Runtime.Remoting.Messaging; using System.Runtime.Remoting.Proxies; using Almefen.Application.Contracts; using Almefen.Application.DTO; using Almefen.Domain.Entities;

namespace Almefen.Infrastructure.Security
{
 public sealed class SecuredRepository<T> : RealProxy where T : class
 {
  readonly T target; readonly SecurityService security; readonly IFeatureService features;
  SecuredRepository(T target,SecurityService security,IFeatureService features):base(typeof(T)){this.target=target;this.security=security;this.features=features;}
  /// <summary>
  /// Callers use the returned proxy as T in place of target. Omitting features skips all feature
  /// checks.
  /// </summary>
  public static T Wrap(T target,SecurityService security,IFeatureService features=null){return (T)new SecuredRepository<T>(target,security,features).GetTransparentProxy();}
  public override IMessage Invoke(IMessage message)
  {
   var call=(IMethodCallMessage)message;
   // Checks and the target call run as one step under Gate, serialising calls across every proxy
   // sharing this SecurityService.
   try { lock(security.Gate) {
    var method=(MethodInfo)call.MethodBase;var args=call.Args;var required=RepositoryPolicy.Permissions(typeof(T),method.Name,args);foreach(var permission in required)security.Demand(permission);
    FeaturePolicy.Check(typeof(T),method.Name,args,target,features,security.Factory);
    // Applies both to a long parameter named userId and to any argument with a long UserId
    // property. For example, with current user 5, passing userId 6 throws SecurityActorMismatch.
    var current=security.Current;if(current!=null)for(int i=0;i<args.Length;i++){if(method.GetParameters()[i].Name=="userId"&&args[i] is long&&(long)args[i]!=current.Id)throw new UnauthorizedAccessException("SecurityActorMismatch");var p=args[i]?.GetType().GetProperty("UserId");if(p?.PropertyType==typeof(long)&&Convert.ToInt64(p.GetValue(args[i]))!=current.Id)throw new UnauthorizedAccessException("SecurityActorMismatch");}
    if(target is ISalesRepository sr){
     var document=args.OfType<SalesDocument>().FirstOrDefault();
     if(document!=null&&!DocumentKinds.IsPurchase(document.Kind)&&document.Lines!=null)
     {
      var before=document.Id>0?sr.Get(document.Kind,document.Id):null;
      // Old lines are matched by Id, variant and unit, and unmatched lines compare against 0. So a
      // new line at a 10% discount demands ApplyDiscount.
      if(!security.Has("ApplyDiscount")&&(document.GlobalDiscountRate!=(before?.GlobalDiscountRate??0)||document.Lines.Any(l=>l.DiscountRate!=(before?.Lines.SingleOrDefault(old=>old.Id==l.Id&&old.ProductVariantId==l.ProductVariantId&&old.UnitId==l.UnitId)?.DiscountRate??0))))security.Demand("ApplyDiscount");
      // For new or unmatched lines, the baseline is the catalog price from sr.Product for that
      // variant, unit and document kind.
      if(!security.Has("ChangeSalePrice"))foreach(var line in document.Lines)if(line.UnitPrice!=(before?.Lines.SingleOrDefault(l=>l.Id==line.Id&&l.ProductVariantId==line.ProductVariantId&&l.UnitId==line.UnitId)?.UnitPrice??sr.Product(line.ProductVariantId,line.UnitId,document.Kind).Price))security.Demand("ChangeSalePrice");
     }
     // Cancelling a draft needs DeleteDocument. A posted sale needs CancelSale, and a posted
     // purchase needs neither.
     if(method.Name=="Cancel"){var kind=args.OfType<SalesKind>().First();if(sr.Get(kind,(long)args[2]).State==Domain.Enums.DocumentState.Draft)security.Demand("DeleteDocument");else if(!DocumentKinds.IsPurchase(kind))security.Demand("CancelSale");}
    }
    // For users without ViewPurchasePrice, each supplied unit cost is replaced by the variant's
    // catalog purchase price.
    if(target is IStockRepository st&&!security.Has("ViewPurchasePrice"))foreach(var request in args.OfType<StockRequest>()){var view=st.Options();foreach(var line in request.Lines)line.UnitCost=view.Variants.Single(v=>v.Id==line.ProductVariantId).PurchasePrice;}
    // Report opens are recorded before the target runs.
    if(typeof(T)==typeof(IReportRepository)&&method.Name=="Open")security.RecordAccess("PreviewExportReport","Report",args[0].ToString());
    var result=method.Invoke(target,args);
    // Option lists are cut down to the current user only.
    if(result is StockOptions stock&&current!=null)stock.Users=stock.Users.Where(u=>u.Id==current.Id).ToArray();
    if(result is FinanceOptions finance&&current!=null)finance.Users=finance.Users.Where(u=>u.Id==current.Id).ToArray();
    if(result is SalesDocument createdDocument&&method.Name=="NewDraft"&&current!=null)createdDocument.UserId=current.Id;
    // Args are cloned so later reads re-check against the arguments as they were at open time.
    if(result is IReportSnapshot snapshot)result=new SecuredSnapshot(snapshot,security,required,features,(object[])args.Clone());
    if(!security.Has("ViewPurchasePrice"))Redact(result,new HashSet<object>());
    return new ReturnMessage(result,args,args.Length,call.LogicalCallContext,call);
   }}
   catch(Exception ex){var actual=ex is TargetInvocationException&&ex.InnerException!=null?ex.InnerException:ex;if(actual is UnauthorizedAccessException){try{security.RecordAccess("AccessDenied",typeof(T).Name,call.MethodName);}catch(Exception audit){Trace.WriteLine(audit);}} return new ReturnMessage(actual,call);}
  }
  /// <summary>
  /// Walks the result graph through public non-indexed properties and sets writable decimal
  /// PurchasePrice, UnitCost and CatalogUnitCost to 0. The seen set stops cycles and revisits.
  /// Collections recurse into their items only, and strings and value types are skipped.
  /// </summary>
  static void Redact(object value,HashSet<object> seen)
  {
   if(value==null||value is string||value.GetType().IsValueType||!seen.Add(value))return;
   if(value is IEnumerable items){foreach(var item in items)Redact(item,seen);return;}
   foreach(var property in value.GetType().GetProperties(BindingFlags.Instance|BindingFlags.Public).Where(p=>p.GetIndexParameters().Length==0))
    if(property.CanWrite&&property.PropertyType==typeof(decimal)&&new[]{"PurchasePrice","UnitCost","CatalogUnitCost"}.Contains(property.Name))property.SetValue(value,0m);
    else if(property.CanRead)Redact(property.GetValue(value),seen);
  }
  sealed class SecuredSnapshot:IReportSnapshot
  {
   readonly IReportSnapshot source;readonly SecurityService security;readonly IReadOnlyList<string> permissions;readonly IFeatureService features;readonly object[] args;
   public SecuredSnapshot(IReportSnapshot source,SecurityService security,IReadOnlyList<string> permissions,IFeatureService features,object[] args){this.source=source;this.security=security;this.permissions=permissions;this.features=features;this.args=args;}
   /// <summary>
   /// Every page read demands the permissions again and re-runs the report feature check with a
   /// null target before reading from the source.
   /// </summary>
   public ReportResult Read(PageRequest page){lock(security.Gate){foreach(var permission in permissions)security.Demand(permission);FeaturePolicy.Check(typeof(IReportRepository),"Open",args,null,features,security.Factory);return source.Read(page);}}
   public void Dispose(){source.Dispose();}
  }
 }
}
