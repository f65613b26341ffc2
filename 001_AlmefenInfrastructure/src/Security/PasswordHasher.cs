/*
 * Hashes passwords with PBKDF2-HMAC-SHA256, using a random 16-byte salt and a 32-byte key. The
 * result is "pbkdf2-sha256$1$600000$<salt base64>$<key base64>". Verify parses that string and
 * recomputes the key with the stored salt and iteration count.
 */
using System; using System.Security.Cryptography;
namespace Almefen.Infrastructure.Security
{
 public sealed class PasswordHasher
 {
  public const int Version=1; const int Iterations=600000;
  public string Hash(string password)
  {
   if(password==null||password.Length<8||password.Length>128)throw new ArgumentException("SetupPasswordInvalid");
   byte[] salt=new byte[16]; using(var rng=RandomNumberGenerator.Create())rng.GetBytes(salt);
   using(var pbkdf=new Rfc2898DeriveBytes(password,salt,Iterations,HashAlgorithmName.SHA256))return "pbkdf2-sha256$1$"+Iterations.ToString(System.Globalization.CultureInfo.InvariantCulture)+"$"+Convert.ToBase64String(salt)+"$"+Convert.ToBase64String(pbkdf.GetBytes(32));
  }
  public bool Verify(string password,string encoded)
  {
   if(password==null||password.Length>128||encoded==null||encoded.Length>256)return false;
   // Stored counts from 600000 to 1200000 are accepted, so hashes made with a raised count still
   // verify. The comparison ORs every byte difference instead of stopping at the first mismatch.
   // Bad base64 ends in the FormatException catch, which returns false.
   try{var p=encoded.Split('$');int iterations;if(p.Length!=5||p[0]!="pbkdf2-sha256"||p[1]!="1"||!int.TryParse(p[2],out iterations)||iterations<Iterations||iterations>1200000)return false;byte[] salt=Convert.FromBase64String(p[3]),hash=Convert.FromBase64String(p[4]);if(salt.Length!=16||hash.Length!=32)return false;using(var pbkdf=new Rfc2898DeriveBytes(password,salt,iterations,HashAlgorithmName.SHA256)){byte[] probe=pbkdf.GetBytes(32);int diff=0;for(int i=0;i<probe.Length;i++)diff|=probe[i]^hash[i];Array.Clear(probe,0,probe.Length);return diff==0;}}
   catch(FormatException){return false;}
  }
 }
}
