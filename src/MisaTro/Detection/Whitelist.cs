/*
 * Loads two optional line-based lists, known-good MD5 hex strings and vendor names, and answers
 * whether a hash or a signed file should count as known good. Both sets compare case-insensitively
 * and do not change after construction. IsTrustedSigned first matches the file's signer
 * organization or simple name against the vendor list. Only then does it ask the Windows
 * WinVerifyTrust API to validate the Authenticode signature, returning false on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MisaTro.Detection
{
    /// <summary>
    /// Static whitelist/vendor lookup (FP prevention).
    /// </summary>
    public sealed class Whitelist
    {
        private readonly HashSet<string> _goodMd5 = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _vendors = new(StringComparer.OrdinalIgnoreCase);

        public int Md5Count => _goodMd5.Count;
        public int VendorCount => _vendors.Count;

        /// <summary>
        /// A missing or empty path leaves that list empty. Hash lines are kept only if they are 32
        /// characters after cleaning, and vendor lines only if longer than one character.
        /// </summary>
        public Whitelist(string md5Path, string vendorsPath)
        {
            if (!string.IsNullOrEmpty(md5Path) && File.Exists(md5Path))
            {
                foreach (var line in File.ReadLines(md5Path))
                {
                    var t = Clean(line);
                    if (t.Length == 32) _goodMd5.Add(t);
                }
            }
            if (!string.IsNullOrEmpty(vendorsPath) && File.Exists(vendorsPath))
            {
                foreach (var line in File.ReadLines(vendorsPath))
                {
                    var t = Clean(line);
                    if (t.Length > 1) _vendors.Add(t);
                }
            }
        }

        /// <summary>
        /// Strips whitespace and then a byte-order mark, so a first line saved with a BOM still
        /// matches.
        /// </summary>
        private static string Clean(string s) => s.Trim().Trim('\uFEFF');

        /// <summary>
        /// Expects a 32-character hex string; letter case does not matter.
        /// </summary>
        public bool IsKnownGoodMd5(string md5Hex) => _goodMd5.Contains(md5Hex);

        public bool IsTrustedSigned(string path)
        {
            // An empty vendor list short-circuits before any certificate or trust work.
            if (_vendors.Count == 0) return false;
            try
            {
                // Reads the embedded signer certificate; an unsigned file makes this throw, and
                // the catch turns that into false.
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                var org = ExtractOrg(cert.Subject);
                var cn = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
                // Either the O= value or the simple name may match; for example, a subject with
                // O=Example Ltd matches the vendor line "example ltd".
                bool nameOk = (org.Length > 0 && _vendors.Contains(org)) ||
                              (cn.Length > 0 && _vendors.Contains(cn));
                if (!nameOk) return false;
                return VerifyTrust(path);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first O= component with surrounding quotes stripped, or empty if there is
        /// none.
        /// </summary>
        private static string ExtractOrg(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return "";
            foreach (var p in subject.Split(','))
            {
                var kv = p.Trim();
                if (kv.StartsWith("O=", StringComparison.OrdinalIgnoreCase))
                    return kv.Substring(2).Trim().Trim('"');
            }
            return "";
        }

        // --- WinVerifyTrust ---

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WINTRUST_DATA data);

        private static bool VerifyTrust(string path)
        {
            // cbStruct carries the marshalled size, which the API uses to recognise the
            // structure's layout.
            var fi = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path
            };
            // Unmanaged copy is needed because WINTRUST_DATA points to the file info by address;
            // it and its copy of the path are freed in finally on every path.
            IntPtr fptr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                Marshal.StructureToPtr(fi, fptr, false);
                var wtd = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2,              // WTD_UI_NONE
                    fdwRevocationChecks = 0,     // no network
                    dwUnionChoice = 1,           // WTD_CHOICE_FILE
                    pFile = fptr,
                    dwStateAction = 0,           // VERIFY (one-shot)
                    dwProvFlags = 0x00001000     // WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                var actionId = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                // Any nonzero status, such as for an unsigned or altered file, counts as not
                // trusted.
                return WinVerifyTrust(IntPtr.Zero, ref actionId, ref wtd) == 0;
            }
            catch { return false; }
            finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fptr); Marshal.FreeHGlobal(fptr); }
        }
    }
}
