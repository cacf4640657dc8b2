using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace PeldeFen.Connect.Core
{
    // Pakt het IFC-bestand in als .ifczip: een zip met het .ifc-bestand onder zijn eigen naam.
    public static class IfcZip
    {
        /// <summary>
        /// Writes the .ifczip beside the .ifc and returns its path. A failed or cancelled pack leaves
        /// no partial file.
        /// </summary>
        public static string Pack(string ifcPath, IProgress<long> bytesRead, CancellationToken ct)
        {
            var zipPath = Path.ChangeExtension(ifcPath, ".ifczip");
            try
            {
                using (var source = File.OpenRead(ifcPath))
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                using (var target = zip.CreateEntry(Path.GetFileName(ifcPath), CompressionLevel.Optimal).Open())
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        target.Write(buffer, 0, n);
                        total += n;
                        bytesRead?.Report(total);
                    }
                }
                return zipPath;
            }
            catch (Exception)
            {
                try { File.Delete(zipPath); } catch (Exception) { } // opruimen mag mislukken
                throw;
            }
        }

        // De besparing als percentage, in de gekozen taal.
        public static string Saving(long before, long after)
        {
            return (before > 0 ? 1 - after / (double)before : 0).ToString("P0", Taal.Culture);
        }
    }
}
