/*
 * Builds an in-memory zip of declaration files, one entry per file, plus helpers that make
 * indented JSON entries and a readme entry that starts with a fixed draft warning.
 */
using System.Collections.Generic; using System.IO.Compression; using System.Text; using Newtonsoft.Json; using Almefen.Application.DTO;
namespace Almefen.Infrastructure.Repositories {
 internal static class ReviewPackage {
  /// <summary>
  /// The archive is disposed before ToArray so its directory is written, and leaveOpen keeps the
  /// stream usable.
  /// </summary>
  internal static byte[] Create(IEnumerable<DeclarationFile> files){using(var m=new System.IO.MemoryStream()){using(var a=new ZipArchive(m,ZipArchiveMode.Create,true))foreach(var f in files){using(var s=a.CreateEntry(f.Name,CompressionLevel.Optimal).Open())s.Write(f.Bytes,0,f.Bytes.Length);}return m.ToArray();}}
  internal static DeclarationFile Json(string name,object value)=>new DeclarationFile{Name=name,Bytes=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value,Formatting.Indented))};
  /// <summary>
  /// Uses a fixed entry name and puts the warning line plus CRLF before the caller's text.
  /// </summary>
  internal static DeclarationFile Readme(string text)=>new DeclarationFile{Name="LIRE-AVANT-VALIDATION.txt",Bytes=Encoding.UTF8.GetBytes("BROUILLON — NON VALIDÉ PAR UN COMPTABLE — NE PAS DÉPOSER\r\n"+text)};
 }
}
