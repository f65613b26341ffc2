/*
 * Writes a PDF by hand in which each captured page is one full-page JPEG image. Write emits the
 * header and then, for each page, three objects numbered from 3 (page, content stream, image),
 * recording each object's byte offset. The catalog follows as object 1 and the page tree as object
 * 2. The cross-reference table and trailer are built last from the recorded offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace Almefen.Infrastructure.Reports {
/// <summary>One report page as JPEG bytes with its pixel and point size.</summary>
public sealed class ReportRasterPage { public byte[] Jpeg { get; set; } public double WidthPoints { get; set; } = 841.89; public double HeightPoints { get; set; } = 595.28; public int PixelWidth { get; set; } public int PixelHeight { get; set; } }
/// <summary>Minimal PDF writer for captured report pages. The JPEG stream is
/// copied byte-for-byte.</summary>
public static class RasterReportPdf {
    /// <summary>Writes the captured JPEG pages and a complete PDF cross-reference table.</summary>
    public static void Write(Stream output, IEnumerable<ReportRasterPage> pages) {
        // Offsets are read from output.Position, so the stream must be seekable.
        if (output==null || !output.CanSeek) throw new ArgumentException("Seekable output required.");
        // Ids 1 and 2 are kept for the catalog and page tree, which are written last, once all
        // page ids are known.
        var offsets=new Dictionary<int,long>(); var pageRefs=new List<int>(); int next=3;
        Action<string> write=text => { var bytes=Encoding.ASCII.GetBytes(text); output.Write(bytes,0,bytes.Length); };
        Action<int,string> obj=(id,value)=>{ offsets[id]=output.Position; write(id+" 0 obj\n"+value+"\nendobj\n"); };
        write("%PDF-1.4\n%Almefen\n");
        foreach (var page in pages) {
            if (page?.Jpeg==null || page.Jpeg.Length<4 || page.PixelWidth<1 || page.PixelHeight<1) throw new ArgumentException("ReportPdfInvalid");
            // Each page takes three consecutive ids: the first page uses 3, 4 and 5, and the
            // second uses 6, 7 and 8.
            int pageId=next++, contentId=next++, imageId=next++; pageRefs.Add(pageId);
            // Page sizes must be finite and lie between 20 and 5000 points.
            if (double.IsNaN(page.WidthPoints) || double.IsInfinity(page.WidthPoints) || double.IsNaN(page.HeightPoints) || double.IsInfinity(page.HeightPoints) || page.WidthPoints<20 || page.HeightPoints<20 || page.WidthPoints>5000 || page.HeightPoints>5000) throw new ArgumentException("ReportPdfInvalid");
            string w=page.WidthPoints.ToString("0.###",CultureInfo.InvariantCulture), h=page.HeightPoints.ToString("0.###",CultureInfo.InvariantCulture);
            obj(pageId,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "+w+" "+h+"] /Resources << /XObject << /Im0 "+imageId+" 0 R >> >> /Contents "+contentId+" 0 R >>");
            // Scales the unit image to the page size, so the JPEG fills the MediaBox.
            string content="q "+w+" 0 0 "+h+" 0 0 cm /Im0 Do Q\n";
            obj(contentId,"<< /Length "+Encoding.ASCII.GetByteCount(content)+" >>\nstream\n"+content+"endstream");
            // The image object is written in pieces so the JPEG bytes go out unchanged, declared
            // as DCTDecode with their exact length.
            offsets[imageId]=output.Position;
            write(imageId+" 0 obj\n<< /Type /XObject /Subtype /Image /Width "+page.PixelWidth+" /Height "+page.PixelHeight+" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length "+page.Jpeg.Length+" >>\nstream\n");
            output.Write(page.Jpeg,0,page.Jpeg.Length); write("\nendstream\nendobj\n");
        }
        if (pageRefs.Count==0) throw new ArgumentException("ReportPdfInvalid");
        obj(1,"<< /Type /Catalog /Pages 2 0 R >>");
        obj(2,"<< /Type /Pages /Count "+pageRefs.Count+" /Kids ["+string.Join(" ",pageRefs.ConvertAll(id=>id+" 0 R").ToArray())+"] >>");
        // The table covers ids 0 to next-1 and every one must have an offset. With two pages, next
        // is 9, so entries 1 to 8 follow the free entry 0, each offset padded to ten digits.
        long xref=output.Position; write("xref\n0 "+next+"\n0000000000 65535 f \n");
        for (int i=1;i<next;i++) write(offsets[i].ToString("D10",CultureInfo.InvariantCulture)+" 00000 n \n");
        write("trailer\n<< /Size "+next+" /Root 1 0 R >>\nstartxref\n"+xref.ToString(CultureInfo.InvariantCulture)+"\n%%EOF\n");
    }
}
}
