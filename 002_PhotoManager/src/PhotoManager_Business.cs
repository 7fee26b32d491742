/*
 * Holds the entity classes for photos, directories, cameras, lenses, faces and tags, and three
 * helpers. One helper listens on a named pipe for notification text from other processes, taking
 * one connection at a time and re-arming after each. Another is a two-way cache between directory
 * paths and rows. The last stores an encrypted licence name in a file and treats a non-empty
 * decoded name as valid.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using CyvaRia;

namespace PhotoManager {
    #region entities

    /// <summary>
    /// Each entity constructor creates its collections, so related rows can be added before
    /// anything is loaded. The navigation properties are virtual, so Entity Framework can load them
    /// lazily.
    /// </summary>
    public class Camera {
        public Camera() { Files = new HashSet<File>(); }

        public long Id { get; set; }
        public string Name { get; set; }
        public double Focal_length_coef { get; set; }
        public string Obs { get; set; }
        public virtual ICollection<File> Files { get; set; }
    }

    public class Directory {
        public Directory() { Files = new HashSet<File>(); }

        public long Id { get; set; }
        public string Name { get; set; }
        public long? Parent_id { get; set; }
        public DateTime? Added_date { get; set; }
        public virtual ICollection<File> Files { get; set; }
    }

    public class Face {
        public Face() { Files = new HashSet<File>(); }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Obs { get; set; }
        public virtual ICollection<File> Files { get; set; }
    }

    /// <summary>
    /// Camera_id and Lens_id are nullable foreign keys paired with the Camera and Lens navigations.
    /// Rating runs from 0 for unrated up to 5, the range the edit window reads and writes.
    /// </summary>
    public class File {
        public File() {
            Faces = new HashSet<Face>();
            Tags = new HashSet<Tag>();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public long Directory_id { get; set; }
        public byte Rating { get; set; }
        public DateTime? Creation_date { get; set; }
        public DateTime? File_date { get; set; }
        public string Gps { get; set; }
        public long? Camera_id { get; set; }
        public long? Lens_id { get; set; }
        public byte? Orientation { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public double? Exposure { get; set; }
        public double? Fnumber { get; set; }
        public int? Iso { get; set; }
        public bool? Flash { get; set; }
        public double? Focal_length { get; set; }
        public double? Focal_length_35 { get; set; }
        public long? Filesize { get; set; }
        public bool ScanedForFaces { get; set; }
        public bool? HasFaces { get; set; }
        public string Crc { get; set; }
        public string Obs { get; set; }
        public virtual Camera Camera { get; set; }
        public virtual Directory Directory { get; set; }
        public virtual Lens Lens { get; set; }
        public virtual ICollection<Face> Faces { get; set; }
        public virtual ICollection<Tag> Tags { get; set; }
    }

    public class Lens {
        public Lens() { Files = new HashSet<File>(); }

        public long Id { get; set; }
        public string Name { get; set; }
        public int Min_focal_length { get; set; }
        public int Max_focal_length { get; set; }
        public string Obs { get; set; }
        public virtual ICollection<File> Files { get; set; }
    }

    #endregion
    /// <summary>
    /// Start opens the pipe and begins an asynchronous wait. AsyncCallback reads a full message,
    /// passes it to NotificationArrived and calls Start again. Stop sets CancelRequested and closes
    /// the pipe, which ends the pending wait. The callback then either returns early or hits a
    /// swallowed ObjectDisposedException, so it does not re-arm.
    /// </summary>
    internal class ChangeNotificationReceiver {
        NamedPipeServerStream pipeServer;

        public bool CancelRequested { get; set; }
        public Action<string> NotificationArrived;

        public ChangeNotificationReceiver() { CancelRequested = false; }

        void AsyncCallback(IAsyncResult ar) {
            try {
                // Returning here also skips the restart at the end, so a cancelled receiver stays
                // stopped.
                if (pipeServer == null || CancelRequested) return;
				pipeServer.EndWaitForConnection(ar);
                string content;
                // ReadToEnd returns only when the client closes its end, so each connection
                // carries exactly one notification.
                using (var stream = new StreamReader(pipeServer)) content = stream.ReadToEnd();
                pipeServer.Close();

                // The handler runs on the thread that completes the asynchronous wait, not on the
                // UI thread, so a handler that touches WPF controls must marshal to the
                // dispatcher.
                NotificationArrived?.Invoke(content);

                pipeServer.Dispose();
                pipeServer = null;
            } catch (ObjectDisposedException) {
                //Ignore
            } catch (Exception ex) {
                Alerts.Debug(ex);
            }
            // Failures other than cancellation still re-arm, so one bad client does not stop the
            // listener.
            if (!CancelRequested) Start();
        }

        public void Start() {
            try {
                // Only one server instance is allowed for the pipe name, so a second Start while
                // one exists throws, and the exception is logged.
                pipeServer = new NamedPipeServerStream(@"CyvaRia.PhotoSuite.NotificationPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
                pipeServer.BeginWaitForConnection(AsyncCallback, @"CyvaRia.PhotoSuite.NotificationPipe");
            } catch (Exception ex) {
                Alerts.Debug(ex);
            }
        }

        public void Stop() {
            CancelRequested = true;
            if (pipeServer == null) return;
            try {
                pipeServer.Close();
                pipeServer.Dispose();
            } catch {
                //Ignore
            } finally {
                pipeServer = null;
            }
        }
    }
    /// <summary>
    /// Path lookups ignore case. Add overwrites both maps, and re-adding an id under another path
    /// updates idPath but leaves the earlier path key in pathDir.
    /// </summary>
    internal class DirectoryCache {
        private readonly Dictionary<string, Directory> pathDir = new Dictionary<string, Directory>(StringComparer.InvariantCultureIgnoreCase);
        private readonly Dictionary<long, string> idPath = new Dictionary<long, string>();

        public void Clear() {
            pathDir.Clear();
            idPath.Clear();
        }

        public void Add(string p, Directory d) {
            pathDir[p] = d;
            idPath[d.Id] = p;
        }

        public bool TryGetDir(string p, out Directory d) => pathDir.TryGetValue(p, out d);

        public bool TryGetPath(long id, out string p) => idPath.TryGetValue(id, out p);
    }
    /// <summary>
    /// The licence file path is the common "key" path with this executable's name replaced by the
    /// other program's name. The file holds base64 of the TripleDES-encrypted name, a dash, then
    /// base64 of the name's MD5 hash.
    /// </summary>
    public static class LiteLicensePS {
        static readonly string LicenseFile = Misc.GetCommonPath("key").Replace(Misc.ExeName, "PhotoSelector");

        /// <summary>
        /// Reads the GuidAttribute from the other program's assembly, which serves as the IV. Any
        /// failure, including a missing file or attribute, becomes InvalidOperationException.
        /// </summary>
        static Guid AppGuid {
            get {
                try {
                    return new Guid(((System.Runtime.InteropServices.GuidAttribute)System.Reflection.Assembly.LoadFile(Misc.ExePath.Replace(Misc.ExeName, "PhotoSelector")).GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true)[0]).Value);
                } catch {
                    throw new InvalidOperationException("Can not find application GUID");
                }
            }
        }

        /// <summary>
        /// The key length comes from the provider's default key size in bytes, and the key is
        /// filled by repeating the text's UTF-8 bytes. With the default 24-byte size and 13 bytes
        /// of text, 24 % 13 = 11, so no comma is added and the key is the 13 bytes followed by the
        /// first 11 again.
        /// </summary>
        static byte[] Key {
            get {
                int keySize;
                using (var des = new System.Security.Cryptography.TripleDESCryptoServiceProvider()) keySize = des.KeySize / 8;
                var str = "PhotoSelector";
                var bytes = new System.Text.UTF8Encoding().GetBytes(str + (keySize % str.Length == 0 ? "," : ""));
                var key = new byte[keySize];
                for (var i = 0; i < key.Length; i++) key[i] = bytes[i % bytes.Length];
                return key;
            }
        }


        static string CalcMD5(string input) {
            using (var md5 = System.Security.Cryptography.MD5.Create()) return Convert.ToBase64String(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input)));
        }
        /// <summary>
        /// The text before the first dash is base64-decoded and decrypted into a buffer the size of
        /// the ciphertext, so the shorter plaintext leaves trailing zero bytes. If a NUL appears,
        /// the text before it is returned; otherwise the hash comparison decides. Input with no
        /// dash, or any exception, gives "".
        /// </summary>
        public static string ExtractName(string cont) {
            var iVKey = AppGuid.ToByteArray();

            try {
                var hashPos = cont.IndexOf("-", StringComparison.Ordinal);
                if (hashPos == -1) return "";
                var strBytes = new MemoryStream(Convert.FromBase64String(cont.Substring(0, hashPos)));
                using (var des = new System.Security.Cryptography.TripleDESCryptoServiceProvider()) {
                    using (var cs = new System.Security.Cryptography.CryptoStream(strBytes, des.CreateDecryptor(Key, iVKey), System.Security.Cryptography.CryptoStreamMode.Read)) {
                        var bytes = new byte[strBytes.Length];
                        cs.Read(bytes, 0, bytes.Length);
                        var res = System.Text.Encoding.UTF8.GetString(bytes);
                        var pos = res.IndexOf('\0');
                        if (pos >= 0) return res.Substring(0, pos);
                        if (CalcMD5(res) == cont.Substring(hashPos, cont.Length - hashPos)) return res;
                    }
                }
                return "";
            } catch {
                return "";
            }
        }

        public static string Name {
            get {
                string cont;
                // A missing or unreadable file gives "" instead of throwing.
                try { using (var sr = new StreamReader(LicenseFile)) cont = sr.ReadToEnd(); } catch { return ""; }
                return ExtractName(cont);
            }
            set {
                // The directory is created when needed. FlushFinalBlock writes the padded last
                // block before ToArray, and the hash is computed from the plain name, not the
                // ciphertext.
                var licenceDir = Path.GetDirectoryName(LicenseFile);
                if (licenceDir == null) throw new InvalidOperationException("Invalid license file path: " + LicenseFile);
                if (!System.IO.Directory.Exists(licenceDir)) System.IO.Directory.CreateDirectory(licenceDir);
                var strBytes = new MemoryStream();
                using (var des = new System.Security.Cryptography.TripleDESCryptoServiceProvider())
                using (var cs = new System.Security.Cryptography.CryptoStream(strBytes, des.CreateEncryptor(Key, AppGuid.ToByteArray()), System.Security.Cryptography.CryptoStreamMode.Write)) {
                    var d = System.Text.Encoding.UTF8.GetBytes(value);
                    cs.Write(d, 0, d.Length);
                    cs.FlushFinalBlock();
                    var b64 = Convert.ToBase64String(strBytes.ToArray());

                    using (var sw = new StreamWriter(LicenseFile)) {
                        sw.Write(b64);
                        sw.Write(@"-");
                        sw.Write(CalcMD5(value));
                    }
                }
            }
        }
        /// <summary>
        /// Reads and decrypts the file on every access.
        /// </summary>
        public static bool IsValid => !string.IsNullOrEmpty(Name);
    }
}
