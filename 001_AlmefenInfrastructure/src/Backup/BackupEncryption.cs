/*
 * Encrypts a file with AES-256-GCM under a key derived from the password by PBKDF2-SHA256, and
 * reverses it. The output is a 48-byte header, then the ciphertext, then a 16-byte tag. Encrypt
 * builds the header and Decrypt reads and checks it. Both then call Transform, which takes the
 * salt and iteration count from the header and authenticates the whole header as associated data.
 * Decrypt deletes the output when Transform fails. Two data classes describe a backup manifest and
 * its files.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Almefen.Infrastructure.Backup
{
    public static class BackupEncryption
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("S2ENC001");
        public const int Iterations = 600000;
        /// <summary>
        /// 21474836480 bytes is 20 GiB; Encrypt and Decrypt both apply this limit to the plaintext
        /// length.
        /// </summary>
        private const long MaximumBytes = 21474836480;
        /// <summary>
        /// A file shorter than eight bytes returns false instead of throwing.
        /// </summary>
        public static bool IsEncrypted(string file){using(var s=File.OpenRead(file)){var b=new byte[8];return s.Read(b,0,8)==8&&Equal(b,Magic);}}
        public static void Encrypt(string input,string output,string password)
        {
            ValidatePassword(password);
            // Header offsets: 0 marker, 8 iteration count, 12 salt, 28 nonce, 40 plaintext length;
            // the numbers are written with BitConverter.
            var header=new byte[48];
            Buffer.BlockCopy(Magic,0,header,0,8);
            Buffer.BlockCopy(BitConverter.GetBytes(Iterations),0,header,8,4);
            var salt=new byte[16];
            var nonce=new byte[12];
            using(var rng=RandomNumberGenerator.Create()){rng.GetBytes(salt);rng.GetBytes(nonce);}
            Buffer.BlockCopy(salt,0,header,12,16);
            Buffer.BlockCopy(nonce,0,header,28,12);
            // This is the input file's length, which is also the plaintext length; GCM ciphertext
            // has the same length, and the tag is added after it.
            var cipherLength=new FileInfo(input).Length;
            if(cipherLength>MaximumBytes) throw new InvalidDataException("BackupInvalid");
            Buffer.BlockCopy(BitConverter.GetBytes(cipherLength),0,header,40,8);
            Transform(input,output,password,header,true);
        }
        public static void Decrypt(string input,string output,string password)
        {
            // This check refuses only null and over-long passwords; it does not apply the
            // eight-character minimum from ValidatePassword.
            if(password==null||password.Length>128) throw new ArgumentException("BackupPasswordRequired");
            var header=new byte[48];
            using(var source=File.OpenRead(input)) ReadExactly(source,header);
            var iterations=BitConverter.ToInt32(header,8);
            var cipherLength=BitConverter.ToInt64(header,40);
            // The file must be exactly 48 header bytes plus the length plus a 16-byte tag, so a
            // 1000-byte backup is 1064 bytes; the iteration bounds limit the cost of key
            // derivation.
            if(!Equal(Slice(header,0,8),Magic)||iterations<Iterations||iterations>1200000||cipherLength<0||cipherLength>MaximumBytes||new FileInfo(input).Length!=cipherLength+64)
                throw new InvalidDataException("BackupInvalid");
            // BouncyCastle reports a tag mismatch from DoFinal as InvalidCipherTextException, and
            // plaintext already written must then be deleted.
            var existed=File.Exists(output);
            try { Transform(input,output,password,header,false); }
            catch(InvalidCipherTextException) { if(!existed&&File.Exists(output)) File.Delete(output); throw new InvalidDataException("BackupAuthenticationFailed"); }
            catch { if(!existed&&File.Exists(output)) File.Delete(output); throw; }
        }
        private static void Transform(string input,string output,string password,byte[] header,bool encrypt)
        {
            byte[] key;
            using(var derive=new Rfc2898DeriveBytes(password,Slice(header,12,16),BitConverter.ToInt32(header,8),HashAlgorithmName.SHA256)) key=derive.GetBytes(32);
            try{
                var cipher=new GcmBlockCipher(new AesEngine());
                cipher.Init(encrypt,new AeadParameters(new KeyParameter(key),128,Slice(header,28,12),header));
                // The target is opened with CreateNew, so an existing output file makes this throw
                // instead of being overwritten.
                using(var source=new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.Read))
                using(var target=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    // Decryption starts reading after the header, because the header is already
                    // fed in as associated data.
                    if(encrypt) target.Write(header,0,header.Length); else source.Position=header.Length;
                    // The 32 extra bytes hold output that GCM releases from input it buffered on
                    // earlier calls.
                    var readBuffer=new byte[65536]; var writeBuffer=new byte[readBuffer.Length+32]; int n;
                    while((n=source.Read(readBuffer,0,readBuffer.Length))>0){var count=cipher.ProcessBytes(readBuffer,0,n,writeBuffer,0);target.Write(writeBuffer,0,count);}
                    // When encrypting, DoFinal writes the last bytes and the tag; when decrypting,
                    // it checks the tag. Flush(true) also flushes to disk.
                    var final=cipher.DoFinal(writeBuffer,0); target.Write(writeBuffer,0,final); target.Flush(true);
                }
            }finally{Array.Clear(key,0,key.Length);}
        }
        public static void ValidatePassword(string password){if(password==null||password.Length<8||password.Length>128) throw new ArgumentException("BackupPasswordRequired");}
        private static byte[] Slice(byte[] value,int start,int count){var r=new byte[count];Buffer.BlockCopy(value,start,r,0,count);return r;}
        /// <summary>
        /// Every byte is compared with no early exit, so the running time does not depend on where
        /// a mismatch occurs.
        /// </summary>
        private static bool Equal(byte[] a,byte[] b){if(a.Length!=b.Length)return false;int diff=0;for(int i=0;i<a.Length;i++)diff|=a[i]^b[i];return diff==0;}
        private static void ReadExactly(Stream stream,byte[] buffer)
        {
            int offset=0,n;
            while(offset<buffer.Length&&(n=stream.Read(buffer,offset,buffer.Length-offset))>0) offset+=n;
            // If the stream ends before the buffer is full, the header is truncated.
            if(offset!=buffer.Length) throw new InvalidDataException("BackupInvalid");
        }
    }
    /// <summary>
    /// Holds manifest data only: version numbers, identifiers and the list of files.
    /// </summary>
    public sealed class BackupManifest{public int FormatVersion{get;set;}public string BackupId{get;set;}public string CreatedAt{get;set;}public string ApplicationVersion{get;set;}public int SchemaVersion{get;set;}public string Company{get;set;}public System.Collections.Generic.List<BackupFile> Files{get;set;}}
    public sealed class BackupFile{public string Path{get;set;}public long Size{get;set;}public string Sha256{get;set;}}
}
