/*
 * Persists the session token for the current Windows user, encrypted with DPAPI in a local
 * per-user folder, and keeps a marker file that records an explicit sign-out. Load prefers the
 * encrypted file, then the marker, then a plain-text token from an older roaming location. Save
 * and Clear keep the token file and the marker from coexisting. Also appends to a size-capped log.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalvaRio
{
    public sealed class SessionStore
    {
        private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalvaRio2026");
        private string FileName { get { return Path.Combine(folder, "session.dat"); } }
        private string SignedOut { get { return Path.Combine(folder, "signed-out"); } }

        public string Load()
        {
            try
            {
                // CurrentUser scope means another account cannot decrypt the file; a decryption or
                // access failure falls through to returning "".
                if (File.Exists(FileName)) return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, DataProtectionScope.CurrentUser));
                // The marker stops the older token from being picked up again after sign-out.
                if (File.Exists(SignedOut)) return "";
                string older = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalvaRio", "token.txt");
                // The older token has whitespace and a leading byte-order mark removed.
                if (File.Exists(older)) return File.ReadAllText(older).Trim().TrimStart('\uFEFF');
            }
            catch (IOException) { } catch (CryptographicException) { } catch (UnauthorizedAccessException) { }
            return "";
        }
        public void Save(string token) { Directory.CreateDirectory(folder); File.WriteAllBytes(FileName, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser)); if (File.Exists(SignedOut)) File.Delete(SignedOut); }
        /// <summary>
        /// The empty marker must exist after clearing, or Load would fall back to the older token.
        /// </summary>
        public void Clear() { Directory.CreateDirectory(folder); if (File.Exists(FileName)) File.Delete(FileName); File.WriteAllText(SignedOut, ""); }
        /// <summary>
        /// Once the log exceeds 1 MiB it is emptied before appending; lines carry a sortable local
        /// timestamp, and write failures are ignored.
        /// </summary>
        public void WriteLog(string line) { try { Directory.CreateDirectory(folder); string log = Path.Combine(folder, "desktop.log"); if (File.Exists(log) && new FileInfo(log).Length > 1048576) File.WriteAllText(log, ""); File.AppendAllText(log, DateTime.Now.ToString("s") + " " + line + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
