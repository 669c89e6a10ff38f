// ZASTĘPNIK (stub): wtyczka ITransmissionPlugin systemu linii produkcyjnej, do którego usługa przesyła
// pliki (zdjęcia, dokumenty) z kolektora. Tu każdy plik wieloczęściowego żądania POST /privovio/media
// trafia do katalogu expPath z ustawień wtyczki; odpowiedź "OK" z nazwami zapisanych plików albo
// "ERROR" z przyczyną.
using Privovio.CommonLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace Privovio.HostPlugins
{
    /// <summary>
    /// Zapis plików z żądania multipart do katalogu expPath.
    /// </summary>
    [PluginName("Transmission")]
    public class TransmissionPlugin : HostPluginBase, ITransmissionPlugin
    {
        private static ConfigSettings settings;
        protected override ConfigSettings Settings { get { return settings; } set { settings = value; } }

        public Dictionary<string, string> SetMediaFile(HttpRequestMessage request)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            if (settings == null || string.IsNullOrEmpty(settings.expPath))
            {
                ret.Add("ERROR", "Transmission: brak katalogu expPath w ustawieniach wtyczki.");
                return ret;
            }
            string dir = LocalPath(settings.expPath);
            if (!Directory.Exists(dir))
            {
                ret.Add("ERROR", $"Transmission: brak katalogu {dir}.");
                return ret;
            }

            try
            {
                MultipartMemoryStreamProvider parts = request.Content.ReadAsMultipartAsync(new MultipartMemoryStreamProvider()).Result;
                List<string> names = new List<string>();
                foreach (HttpContent part in parts.Contents)
                {
                    // Części bez nazwy pliku (zwykłe pola formularza) nie są plikami.
                    string fileName = part.Headers.ContentDisposition?.FileName?.Trim('"');
                    if (string.IsNullOrEmpty(fileName)) continue;
                    fileName = Path.GetFileName(fileName.Replace('\\', '/'));
                    File.WriteAllBytes(Path.Combine(dir, fileName), part.ReadAsByteArrayAsync().Result);
                    names.Add(fileName);
                    Logger.DefaultLogger.Log($"TransmissionPlugin: zapisano plik {Path.Combine(dir, fileName)}");
                }
                if (names.Count == 0)
                    ret.Add("ERROR", "Transmission: brak plików w żądaniu.");
                else
                    ret.Add("OK", string.Join(";", names));
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "TransmissionPlugin(SetMediaFile)");
                ret.Add("ERROR", "Transmission: " + (ex.InnerException ?? ex).Message);
            }
            return ret;
        }
    }
}
