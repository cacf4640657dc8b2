using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PeldeFen.Connect.Core
{
    // Wie en waar er gepubliceerd wordt, zoals het platform het in de headers meekrijgt.
    public static class ClientIdentity
    {
        private static readonly Lazy<string> _machine = new Lazy<string>(ReadMachine);
        private static bool? _signedIn;

        /// <summary>
        /// A stable id of this computer, not its name: a hash of the id that the operating system keeps
        /// for it.
        /// </summary>
        public static string Machine { get { return _machine.Value; } }

        public static string MachineName { get { return Environment.MachineName; } }

        // De gebruikersnaam die Revit kent.
        public static string RevitUser { get; set; }

        /// <summary>
        /// Null while the Autodesk sign-in state is unknown.
        /// </summary>
        public static string Autodesk { get; private set; }

        public static void SetAutodesk(bool? signedIn, string userId)
        {
            _signedIn = signedIn;
            Autodesk = signedIn == null ? null : signedIn.Value ? Header(userId) ?? "aangemeld" : "afgemeld";
        }

        // De melding als Revit zegt dat er niemand bij Autodesk aangemeld is; anders null.
        public static string AutodeskNotice
        {
            get { return _signedIn == false ? Tx.T("identity.autodeskSignedOut") : null; }
        }

        /// <summary>
        /// The value made safe for an HTTP header: accents dropped, other characters outside printable
        /// ASCII replaced, at most 200 characters; null when blank.
        /// </summary>
        public static string Header(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var plain = new string(value.Trim().Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .Select(c => c >= 0x20 && c < 0x7F ? c : '_').ToArray());
            return plain.Length > 200 ? plain.Substring(0, 200) : plain;
        }

        private static string ReadMachine()
        {
            string id = null;
            try
            {
                if (OperatingSystem.IsWindows())
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        id = key?.GetValue("MachineGuid") as string;
                else if (File.Exists("/etc/machine-id"))
                    id = File.ReadAllText("/etc/machine-id").Trim();
            }
            catch (Exception ex) { ConnectLog.Error("machine-id", ex); }
            // Zonder id van het systeem blijft alleen de naam over, ook dan alleen als hash.
            if (string.IsNullOrEmpty(id)) id = Environment.MachineName;
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("PeldeFen.Connect/" + id))
                    .Take(16).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }
}
