/*
 * Fills an embedded official tax form PDF with one string per field and returns the resulting
 * bytes. Resource loads the PDF template or JSON field list only for codes listed in Choices. Fill
 * checks the values against that field list, writes them into the AcroForm tree through SetFields,
 * and gives each widget with a non-empty rectangle a new appearance stream. That appearance shows
 * the value as a PNG image drawn by BitmapText. The optional draft watermark is stamped over each
 * page last.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using Almefen.Application.DTO;
namespace Almefen.Infrastructure.Reports {
public static class OfficialFiscalPdf {
    /// <summary>
    /// Resource rejects any code not listed here, so embedded resource names are only ever built
    /// from these codes.
    /// </summary>
    public static readonly FiscalFormChoice[] Choices = new[] {
        new FiscalFormChoice{Code="G2",Name="G2 — Liasse fiscale (24 pages)",Regime="Real"},
        new FiscalFormChoice{Code="G4",Name="G4 — Déclaration IBS",Regime="Real"},
        new FiscalFormChoice{Code="G50",Name="G50 — Déclaration périodique",Regime="Real"},
        new FiscalFormChoice{Code="G12",Name="G12 — IFU prévisionnel",Regime="IFU"},
        new FiscalFormChoice{Code="G12Bis",Name="G12 bis — IFU définitif",Regime="IFU"},
        new FiscalFormChoice{Code="G50Ter",Name="G50 ter — IRG salaires IFU",Regime="IFU"},
        new FiscalFormChoice{Code="G29",Name="G29 — Déclaration annuelle des salaires",Regime="Both"}
    };
    private static byte[] Resource(string code, string extension) {
        if (!Choices.Any(c => c.Code==code)) throw new ArgumentException("FiscalFormInvalid");
        // Single throws unless exactly one embedded resource name ends with ".Forms." plus the
        // code and extension, for example ".Forms.G4.pdf".
        var name=typeof(OfficialFiscalPdf).Assembly.GetManifestResourceNames().Single(n=>n.EndsWith(".Forms."+code+extension,StringComparison.Ordinal));
        using (var s=typeof(OfficialFiscalPdf).Assembly.GetManifestResourceStream(name)) using (var m=new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
    public static byte[] Template(string code) { return Resource(code,".pdf"); }
    public static IReadOnlyList<FiscalFormField> Fields(string code) {
        // The JSON resource is decoded as UTF-8 and lists the field definitions whose names Fill
        // requires as keys.
        return JsonConvert.DeserializeObject<List<FiscalFormField>>(Encoding.UTF8.GetString(Resource(code,".json")));
    }
    /// <summary>
    /// Resolves an indirect reference to its target, and returns null when the item or its target
    /// is not a dictionary; callers skip those items.
    /// </summary>
    private static PdfDictionary Dictionary(PdfItem item) { var r=item as PdfReference; return r==null ? item as PdfDictionary : r.Value as PdfDictionary; }
    /// <summary>
    /// Walks the field tree depth first. It stores a value on each node whose /T name has an entry
    /// and strips /AA from every node, including nodes that get no value.
    /// </summary>
    private static void SetFields(PdfArray fields, IReadOnlyDictionary<string,string> values) {
        foreach (var item in fields) {
            var field=Dictionary(item); if (field==null) continue;
            string name=field.Elements.GetString("/T"); string value;
            if (values.TryGetValue(name,out value)) field.Elements.SetString("/V",value);
            field.Elements.Remove("/AA");
            var kids=field.Elements.GetArray("/Kids"); if (kids!=null) SetFields(kids,values);
        }
    }
    /// <summary>Inserts one value per form field into the embedded official template,
    /// regenerates field appearances and can add a draft watermark.</summary>
    public static byte[] Fill(string code,IReadOnlyDictionary<string,string> values,bool draft=false) {
        var definitions=Fields(code);
        // Fill needs exactly one value per defined field: every defined name must be present and
        // the counts must match, so extra keys are rejected. Each value must be non-null, at most
        // 2000 characters long, and free of control characters other than CR and LF.
        if (definitions.Any(f=>!values.ContainsKey(f.Name)) || values.Count != definitions.Count || values.Values.Any(v=>v==null || v.Length>2000 || v.Any(ch=>char.IsControl(ch) && ch!='\n' && ch!='\r'))) throw new ArgumentException("FiscalFieldInvalid");
        using (var template=new MemoryStream(Template(code)))
        using (var output=PdfReader.Open(template,PdfDocumentOpenMode.Modify)) {
            var generatedImages=new Dictionary<string,PdfItem>();
            var catalog=output.Internals.Catalog; var acroForm=catalog.Elements.GetDictionary("/AcroForm");
            if (acroForm==null) throw new InvalidDataException("FiscalFormInvalid");
            // Appearances are generated below, so viewers are told not to rebuild them. The
            // calculation order, the open action and the document actions are removed as well.
            acroForm.Elements.SetBoolean("/NeedAppearances",false);
            acroForm.Elements.Remove("/CO");
            catalog.Elements.Remove("/OpenAction");
            catalog.Elements.Remove("/AA");
            SetFields(acroForm.Elements.GetArray("/Fields"),values);
            foreach (PdfPage page in output.Pages) {
                var annots=page.Elements.GetArray("/Annots"); if (annots==null) continue;
                using (var gfx=XGraphics.FromPdfPage(page)) foreach (PdfItem item in annots) {
                    var widget=Dictionary(item);
                    if (widget?.Elements.GetName("/Subtype")!="/Widget") continue;
                    var owner=widget;
                    while (string.IsNullOrEmpty(owner.Elements.GetString("/T")) && owner.Elements.GetValue("/Parent")!=null) owner=Dictionary(owner.Elements.GetValue("/Parent"));
                    var name=owner.Elements.GetString("/T"); string value;
                    if (!values.TryGetValue(name,out value)) throw new InvalidDataException("FiscalFieldInvalid");
                    // A child widget without its own name loses its own /V, which leaves the value
                    // set on the field by SetFields; a named or standalone widget carries the value itself.
                    if (owner!=widget) widget.Elements.Remove("/V"); else widget.Elements.SetString("/V",value);
                    widget.Elements.Remove("/AA");
                    var rect=widget.Elements.GetRectangle("/Rect");
                    if (rect.Width<=0 || rect.Height<=0) continue;
                    using (var image=BitmapText(value,rect.Width,rect.Height)) using (var imageStream=new MemoryStream()) {
                        image.Save(imageStream,ImageFormat.Png);
                        string key;
                        // The SHA-256 of the PNG bytes identifies identical renderings, so an
                        // image that is already embedded can be found again.
                        using (var sha=SHA256.Create()) key=Convert.ToBase64String(sha.ComputeHash(imageStream.ToArray()));
                        imageStream.Position=0;
                        using (var xImage=XImage.FromStream(imageStream)) {
                            var existing=page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject")?.Elements.Keys.ToArray() ?? new string[0];
                            // Drawing far outside the page makes PDFsharp add the image to the
                            // page's XObject resources. That resource entry is then referenced
                            // from the widget appearance.
                            gfx.DrawImage(xImage,-100000,-100000,rect.Width,rect.Height);
                            var xobjects=page.Elements.GetDictionary("/Resources").Elements.GetDictionary("/XObject");
                            // A name that did not exist before the draw is the new image. When
                            // there is no new name, the image must have been recorded earlier
                            // under the same hash, or the fill fails.
                            var newName=xobjects.Elements.Keys.SingleOrDefault(k=>!existing.Contains(k));
                            PdfItem generatedImage;
                            if (newName!=null) { generatedImage=xobjects.Elements[newName]; generatedImages[key]=generatedImage; }
                            else if (!generatedImages.TryGetValue(key,out generatedImage)) throw new InvalidDataException("FiscalAppearanceMissing");
                            var appearance=new PdfDictionary(output); appearance.Elements.SetName("/Type","/XObject"); appearance.Elements.SetName("/Subtype","/Form"); appearance.Elements.SetInteger("/FormType",1);
                            // The box matches the widget size in points; a 120 by 18 rectangle
                            // gives [0 0 120 18]. The content stream "q 120 0 0 18 0 0 cm /Img Do
                            // Q" then stretches the unit image over it.
                            appearance.Elements["/BBox"]=new PdfLiteral("[0 0 "+D(rect.Width)+" "+D(rect.Height)+"]");
                            var resources=new PdfDictionary(output); var xobject=new PdfDictionary(output);
                            xobject.Elements["/Img"]=generatedImage; resources.Elements["/XObject"]=xobject; appearance.Elements["/Resources"]=resources;
                            appearance.CreateStream(Encoding.ASCII.GetBytes("q "+D(rect.Width)+" 0 0 "+D(rect.Height)+" 0 0 cm /Img Do Q"));
                            output.Internals.AddObject(appearance);
                            // Setting /N replaces any appearance dictionary the template already
                            // had for this widget.
                            var appearanceRoot=new PdfDictionary(output); appearanceRoot.Elements["/N"]=appearance.Reference; widget.Elements["/AP"]=appearanceRoot;
                        }
                    }
                }
            }
            if (draft) foreach (var page in output.Pages) using (var gfx=XGraphics.FromPdfPage(page)) {
                // The origin moves to the page centre and the axes rotate by -35 degrees, so the
                // 500 by 50 box centred on the origin places the text diagonally across the middle
                // in translucent red.
                gfx.TranslateTransform(page.Width.Point/2,page.Height.Point/2); gfx.RotateTransform(-35);
                gfx.DrawString("BROUILLON — À VÉRIFIER",new XFont("Arial",34),new XSolidBrush(XColor.FromArgb(55,200,30,30)),new XRect(-250,-25,500,50),XStringFormats.Center);
            }
            using (var result=new MemoryStream()) { output.Save(result,false); return result.ToArray(); }
        }
    }
    /// <summary>
    /// Uses invariant culture with up to three decimals, so 120.5 gives "120.5" and 18 gives "18",
    /// and PDF numbers never contain a comma.
    /// </summary>
    private static string D(double number) { return number.ToString("0.###",CultureInfo.InvariantCulture); }
    private static Bitmap BitmapText(string value,double width,double height) {
        // Renders at three pixels per point, never below 1 by 1; a 120 by 18 point field gives a
        // 360 by 54 bitmap.
        var bitmap=new Bitmap(Math.Max(1,(int)Math.Ceiling(width*3)),Math.Max(1,(int)Math.Ceiling(height*3)));
        using (var g=Graphics.FromImage(bitmap)) using (var format=new StringFormat()) {
            g.Clear(Color.Transparent); g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
            format.LineAlignment=StringAlignment.Center;
            // Values made only of digits, separators and an optional sign stay on one line. Values
            // that parse as invariant numbers are right-aligned, and text with Arabic characters
            // runs right to left.
            if (Regex.IsMatch(value??"",@"^[+-]?[0-9.,]+$")) format.FormatFlags|=StringFormatFlags.NoWrap;
            decimal ignored;
            format.Alignment=decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out ignored)?StringAlignment.Far:StringAlignment.Near;
            if (value.Any(ch=>ch>='\u0600' && ch<='\u06FF')) format.FormatFlags|=StringFormatFlags.DirectionRightToLeft;
            // The font size starts at 68% of the pixel height, capped at 27; for 54 pixels that is
            // min(27, 36.72) = 27. It shrinks by 0.5 until the text fits and stops at 12. A
            // starting size already at or below 12 is used unchanged.
            var fontSize=(float)Math.Min(27,height*3*0.68);
            var rect=new RectangleF(2,0,Math.Max(1,bitmap.Width-4),bitmap.Height);
            for (; fontSize>12; fontSize-=0.5f) using (var measureFont=new Font("Arial",fontSize,FontStyle.Regular,GraphicsUnit.Pixel)) {
                // Text that does not wrap is measured with an unbounded width. Wrapping text is
                // measured against the drawing width, so an overflow shows up as extra height.
                var measured=g.MeasureString(value,measureFont,new SizeF((format.FormatFlags & StringFormatFlags.NoWrap)!=0?100000:rect.Width,100000),format);
                if (measured.Height<=rect.Height+1 && measured.Width<=rect.Width+1) break;
            }
            using (var font=new Font("Arial",fontSize,FontStyle.Regular,GraphicsUnit.Pixel)) {
                var measured=g.MeasureString(value,font,new SizeF((format.FormatFlags & StringFormatFlags.NoWrap)!=0?100000:rect.Width,100000),format);
                // The bitmap is disposed before throwing because the caller never receives it. An
                // empty value never throws.
                if ((measured.Height>rect.Height+1 || measured.Width>rect.Width+1) && value.Length>0) { bitmap.Dispose(); throw new ArgumentException("FiscalFieldTooLong"); }
                g.DrawString(value,font,Brushes.Black,rect,format);
            }
        }
        return bitmap;
    }
}
}
