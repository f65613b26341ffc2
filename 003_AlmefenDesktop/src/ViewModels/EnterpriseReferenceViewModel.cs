/*
 * Exports record lists to CSV or to a PDF made of rendered page images, turns records into
 * one-line labels for WPF bindings, and gives enterprise page view models a shared base. Export
 * flattens each record into strings, Choose asks for a target file, and Write saves to a temporary
 * file before putting it in place. For PDF output, Pages wraps cells, splits rows across pages and
 * renders each page to a JPEG that RasterReportPdf.Write receives. Payroll builds a payslip as
 * label and value rows and sends them down the same PDF path.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Infrastructure.Reports;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Almefen.Desktop.ViewModels;
public static class EnterpriseExport
{
 /// <summary>
 /// Walks the dotted path by reflection, so a missing property or a null part yields null and then
 /// an empty string. Dates become yyyy-MM-dd and decimals use invariant two places (1234.5 gives
 /// "1234.50"); other values use the current culture.
 /// </summary>
 static string Value(object row,string field){object value=row;foreach(var part in field.Split('.')) value=value?.GetType().GetProperty(part)?.GetValue(value);return value is DateTime d?d.ToString("yyyy-MM-dd"):value is decimal amount?amount.ToString("0.00",CultureInfo.InvariantCulture):Convert.ToString(value,CultureInfo.CurrentCulture)??"";}
 /// <summary>
 /// Header keys are "EnterpriseField_" plus the field with dots turned into underscores, so
 /// "Employee.Name" looks up "EnterpriseField_Employee_Name". Rows are built before the save dialog
 /// opens.
 /// </summary>
 public static void Export<T>(string title,IEnumerable<T> records,string[] fields,bool pdf){var rows=records.Select(row=>fields.Select(f=>Value(row,f)).ToArray()).ToArray();Choose(title,fields.Select(f=>Text.Get("EnterpriseField_"+f.Replace('.','_'))).ToArray(),rows,pdf);}
 /// <summary>
 /// A value whose first non-space character is =, +, @ or - gets an apostrophe unless it parses as
 /// an invariant number. "-12.50" stays as it is, but "=SUM(A1)" becomes "'=SUM(A1)". The cell is
 /// then quoted, with inner quotes doubled.
 /// </summary>
 static string Cell(string value){if(value.Length>0&&"=+@-".Contains(value.TrimStart().FirstOrDefault())&&!decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out _))value="'"+value;return"\""+value.Replace("\"","\"\"")+"\"";}
 /// <summary>
 /// The default file name carries the current timestamp. Cancelling the dialog returns without
 /// writing anything.
 /// </summary>
 static void Choose(string title,string[] headers,string[][] rows,bool pdf){var dialog=new SaveFileDialog{Filter=pdf?"PDF|*.pdf":"CSV|*.csv",FileName="Almefen-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"),DefaultExt=pdf?".pdf":".csv",AddExtension=true};if(dialog.ShowDialog()!=true)return;Write(dialog.FileName,title,headers,rows,pdf);}
 /// <summary>
 /// The temporary name is unique and opened with CreateNew, so an existing file is never
 /// overwritten midway. CSV is UTF-8 with a byte order mark and semicolon separators, and the
 /// writer leaves the stream open so Flush(true) can push it to disk before the file is swapped in.
 /// The finally block removes the temporary file if a write or the replace failed.
 /// </summary>
 public static void Write(string path,string title,string[] headers,string[][] rows,bool pdf){string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(FileStream stream=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(pdf)RasterReportPdf.Write(stream,Pages(title,headers,rows));else using(var writer=new StreamWriter(stream,new UTF8Encoding(true),4096,true)){writer.WriteLine(string.Join(";",headers.Select(Cell)));foreach(var row in rows)writer.WriteLine(string.Join(";",row.Select(Cell)));writer.Flush();}stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Throws when Input is null. For a correction (CorrectionOf set), the entered amounts and rubrics
 /// are negated, while computed amounts such as Base, Gross and Net are shown as stored. The state
 /// row names the corrected record, and a Draft gets a marked title. Without a path a save dialog
 /// opens, otherwise it writes straight to the path as PDF.
 /// </summary>
 public static void Payroll(PayrollRecord p,string path=null){if(p.Input==null)throw new ArgumentException("PayrollMissing");var lines=new List<string[]>{new[]{Text.Get("HrCompany"),p.CompanyName},new[]{"NIF",p.CompanyNif},new[]{Text.Get("HrEmployee"),p.Employee.Code+" — "+p.Employee.Name},new[]{"NIN",p.Employee.NationalId},new[]{"CNAS",p.Employee.SocialNumber},new[]{Text.Get("HrJob"),p.Employee.Job},new[]{Text.Get("HrPeriod"),p.Input.Year+"-"+p.Input.Month.ToString("D2")},new[]{Text.Get("HrHours"),p.Input.PaidHours.ToString("0.##")+" h"},new[]{Text.Get("HrOvertimeHours"),p.Input.OvertimeHours.ToString("0.##")+" h"},new[]{Text.Get("HrDependants"),p.Employee.Dependants.ToString()},new[]{Text.Get("HrRule"),p.Rule.Name+" · "+p.Rule.From.ToString("yyyy-MM-dd")}};foreach(var amount in new[]{Tuple.Create("HrBase",p.Base),Tuple.Create("HrOvertime",p.Overtime),Tuple.Create("HrMonthlyBonus",p.Input.MonthlyBonus*(p.CorrectionOf==null?1:-1)),Tuple.Create("HrNonMonthlyBonus",p.Input.NonMonthlyBonus*(p.CorrectionOf==null?1:-1)),Tuple.Create("HrExemptAllowance",p.Input.ExemptAllowance*(p.CorrectionOf==null?1:-1)),Tuple.Create("HrGross",p.Gross),Tuple.Create("HrContributionBase",p.ContributionBase),Tuple.Create("HrEmployeeContribution",p.EmployeeContribution),Tuple.Create("HrEmployerContribution",p.EmployerContribution),Tuple.Create("HrTaxable",p.Taxable),Tuple.Create("HrIrg",p.Irg),Tuple.Create("HrAdvance",p.Input.Advance*(p.CorrectionOf==null?1:-1)),Tuple.Create("HrOtherDeduction",p.Input.OtherDeduction*(p.CorrectionOf==null?1:-1)),Tuple.Create("HrNet",p.Net),Tuple.Create("HrEmployerCost",p.EmployerCost)})lines.Add(new[]{Text.Get(amount.Item1),amount.Item2.ToString("N2")+" DZD"});foreach(var rubric in p.Input.Rubrics)lines.Add(new[]{rubric.Name,(rubric.Amount*(p.CorrectionOf==null?1:-1)).ToString("N2")+" DZD"});lines.Add(new[]{Text.Get("HrState"),p.State+(p.CorrectionOf==null?"":" — Extourne "+p.CorrectionOf)});string title=Text.Get("HrPayslip")+(p.State=="Draft"?" — "+Text.Get("PrintDraft"):"");var headers=new[]{Text.Get("HrRubric"),Text.Get("EnterpriseField_Amount")};if(path==null)Choose(title,headers,lines.ToArray(),true);else Write(path,title,headers,lines.ToArray(),true);}
 /// <summary>
 /// Breaks at the last space at or before limit, or hard at limit if that space lies before
 /// limit/2. With limit 10, "abcd efghijklmno" has its space at 4, which is under 5, so it splits
 /// into "abcd efghi" and "jklmno". Null gives one empty chunk.
 /// </summary>
 static List<string> Chunks(string value,int limit){var parts=new List<string>();value=value??"";while(value.Length>limit){int cut=value.LastIndexOf(' ',limit);if(cut<limit/2)cut=limit;parts.Add(value.Substring(0,cut));value=value.Substring(cut).TrimStart(' ');}parts.Add(value);return parts;}
 static IEnumerable<ReportRasterPage> Pages(string title,string[] headers,string[][] rows)
 {
  // Up to three columns use portrait A4 at 96 units per inch, and wider tables use landscape.
  // Columns share the width inside 40-unit margins, so five landscape columns are 208.5 wide each.
  bool portrait=headers.Length<=3;double width=portrait?793.7:1122.52,height=portrait?1122.52:793.7,column=(width-80)/headers.Length;
  Func<string,double> measure=v=>Measure(v,column-10,10);
  var body=new List<string[]>();
  // A row grows into as many body rows as its longest cell has chunks. Shorter cells are padded
  // with empty strings, except the first column, which repeats its first chunk. Cells missing from
  // a short row are empty.
  foreach(var row in rows){var cells=headers.Select((_,i)=>Chunks(i<row.Length?row[i]:"",portrait?800:140)).ToArray();for(int i=0;i<cells.Max(c=>c.Count);i++)body.Add(cells.Select((c,idx)=>i<c.Count?c[i]:idx==0?c[0]:"").ToArray());}
  var blocks=new List<List<Tuple<string[],double>>>();var current=new List<Tuple<string[],double>>();double used=0;
  // Row height is at least 28, or the tallest cell plus 12. A new page starts only when the
  // current one already holds rows, so an oversized row still gets its own page. No rows at all
  // still gives one page with headers only.
  foreach(var row in body){double h=Math.Max(28,row.Select(measure).Max()+12);if(used+h>height-230&&current.Count>0){blocks.Add(current);current=new List<Tuple<string[],double>>();used=0;}current.Add(Tuple.Create(row,h));used+=h;}if(current.Count>0||blocks.Count==0)blocks.Add(current);
  for(int number=0;number<blocks.Count;number++)
  {
   // Draws the background, title, tinted header band (at least 40 high) and row bands, then a
   // footer with the time and "page / total".
   DrawingVisual visual=new();using(DrawingContext d=visual.RenderOpen()){d.DrawRectangle(Brushes.White,null,new Rect(0,0,width,height));Draw(d,title,40,35,width-80,70,23,true);double y=125,hHeight=Math.Max(40,headers.Max(h=>Measure(h,column-10,11))+12);d.DrawRectangle(new SolidColorBrush(Color.FromRgb(231,244,237)),null,new Rect(40,y,width-80,hHeight));for(int i=0;i<headers.Length;i++)Draw(d,headers[i],45+i*column,y+6,column-10,hHeight-10,11,true);y+=hHeight;foreach(var row in blocks[number]){d.DrawRectangle(new SolidColorBrush(Color.FromRgb(248,250,253)),null,new Rect(40,y,width-80,row.Item2));for(int i=0;i<headers.Length;i++)Draw(d,row.Item1[i],45+i*column,y+6,column-10,row.Item2-10,10,false);y+=row.Item2;}Draw(d,"Almefen · "+DateTime.Now.ToString("yyyy-MM-dd HH:mm")+" · "+(number+1)+" / "+blocks.Count,40,height-45,width-80,25,10,false);}
   // Rendering at 192 dpi doubles the pixel size, and the page size in points is width times 0.75.
   // Because of yield, each page is rendered while RasterReportPdf.Write reads it.
   var bitmap=new RenderTargetBitmap((int)Math.Ceiling(width*2),(int)Math.Ceiling(height*2),192,192,PixelFormats.Pbgra32);bitmap.Render(visual);var encoder=new JpegBitmapEncoder{QualityLevel=95};encoder.Frames.Add(BitmapFrame.Create(bitmap));using MemoryStream stream=new();encoder.Save(stream);yield return new ReportRasterPage{Jpeg=stream.ToArray(),PixelWidth=bitmap.PixelWidth,PixelHeight=bitmap.PixelHeight,WidthPoints=width*.75,HeightPoints=height*.75};
  }
 }
 /// <summary>
 /// Returns the wrapped height in regular-weight, left-to-right Segoe UI.
 /// </summary>
 static double Measure(string value,double width,double font)
 {
  FormattedText text=new(value??"",CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),font,Brushes.Black,1)
  {MaxTextWidth=Math.Max(1,width)};
  return text.Height;
 }
 static void Draw(DrawingContext d,string value,double x,double y,double width,double height,double font,bool bold)
 {
  // Arabic UI cultures draw right to left, and text taller than the box is cut with an ellipsis.
  FormattedText text=new(value??"",CultureInfo.CurrentUICulture,CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="ar"?FlowDirection.RightToLeft:FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),font,Brushes.Black,1)
  {MaxTextWidth=Math.Max(1,width),MaxTextHeight=height,Trimming=TextTrimming.CharacterEllipsis};
  d.DrawText(text,new Point(x,y));
 }
}
public sealed class EnterpriseLabelConverter : IValueConverter, IMultiValueConverter
{
 /// <summary>
 /// Unknown types give an empty string, and an open-ended contract shows ∞ as its end.
 /// </summary>
 public object Convert(object value,Type type,object parameter,CultureInfo culture)
 {
  if(value is EmployeeRecord employee)return employee.Code+" — "+employee.Name+" · "+employee.Job;
  if(value is ContractRecord contract)return contract.Type+" · "+contract.Start.ToString("yyyy-MM-dd")+" → "+(contract.End?.ToString("yyyy-MM-dd")??"∞")+" · "+contract.BaseSalary.ToString("N2")+" DZD";
  if(value is LeaveRecord leave)return leave.Type+" · "+leave.Start.ToString("yyyy-MM-dd")+" → "+leave.End.ToString("yyyy-MM-dd")+" · "+leave.Days+" · "+leave.State;
  if(value is AttendanceRecord work)return work.Date.ToString("yyyy-MM-dd")+" · "+work.Hours+" h · "+work.Overtime+" h+";
  if(value is PayrollRule rule)return rule.Name+" · "+rule.From.ToString("yyyy-MM-dd")+" → "+rule.Until.ToString("yyyy-MM-dd");
  if(value is PayrollRecord payroll)return payroll.Employee?.Name+" · "+payroll.Input?.Year+"-"+payroll.Input?.Month+" · "+payroll.Net.ToString("N2")+" DZD · "+payroll.State;
  return "";
 }
 public object Convert(object[] values,Type type,object parameter,CultureInfo culture)
 {
  // values[0] is the record and values[1] is an employee list. The employee id comes from a
  // contract, leave or attendance record, and a name found for it is put before the label.
  object data=values[0];string id=(data is ContractRecord c?c.EmployeeId:(data is LeaveRecord l?l.EmployeeId:(data is AttendanceRecord a?a.EmployeeId:null)));
  IEnumerable<EmployeeRecord> employees=values.Length>1?values[1] as IEnumerable<EmployeeRecord>:null;string name=employees?.FirstOrDefault(e=>e.Id==id)?.Name;
  return(name==null?"":name+" — ")+Convert(data,type,parameter,culture);
 }
 /// <summary>
 /// Conversion works one way only.
 /// </summary>
 public object[] ConvertBack(object value,Type[] types,object parameter,CultureInfo culture){throw new NotSupportedException();}
 public object ConvertBack(object value,Type type,object parameter,CultureInfo culture){throw new NotSupportedException();}
}
public abstract class EnterprisePageViewModel:PageViewModel
{
 protected readonly IAppLogger Logger;protected string Baseline;protected bool Loading;
 public string Status{get=>status;protected set=>SetProperty(ref status,value);}string status="";
 protected EnterprisePageViewModel(NavigationRoute route,IAppLogger logger):base(route){Logger=logger;}
 public abstract bool IsDirty{get;}
 /// <summary>
 /// On success, shows the saved status and asks commands to check again whether they can run.
 /// Exceptions are logged and shown through CatalogUi.Failure rather than passed on.
 /// </summary>
 protected void Run(Action action){try{action();Status=Text.Get("CatalogSaved");CommandManager.InvalidateRequerySuggested();}catch(Exception exc){Status=CatalogUi.Failure(Logger,exc);}}
 /// <summary>
 /// Makes a deep copy through a JSON round trip, so only members that Newtonsoft.Json serializes
 /// are kept.
 /// </summary>
 protected static T Copy<T>(T value)=>JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
 /// <summary>
 /// Fills the same collection instance, so bindings that already hold it see the new items.
 /// </summary>
 protected static void Replace<T>(ObservableCollection<T> list,IEnumerable<T> values){list.Clear();foreach(var item in values)list.Add(item);}
 /// <summary>
 /// Refuses while there are unsaved changes and asks the user to save or cancel first.
 /// </summary>
 protected bool CanReplace(){if(!IsDirty)return true;Status=Text.Get("InventorySaveOrCancel");return false;}
}
