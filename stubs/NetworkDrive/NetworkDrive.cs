// ZASTĘPNIK (stub): mapowanie dysku sieciowego Windows (WNetAddConnection2) - tego na Linuksie/Mono nie ma.
// Zawiera tylko członków, których używa MapNetworkDrive; każda próba mapowania kończy się wyjątkiem,
// którego treść MapNetworkDrive.Mapping zwraca wołającemu jako błąd.
using System;

namespace Privovio.CommonLib
{
    /// <summary>
    /// Zastępnik mapowania dysku sieciowego Windows.
    /// </summary>
    public class NetworkDrive
    {
        public bool Force { get; set; }
        public bool Persistent { get; set; }
        public string LocalDrive { get; set; }
        public bool PromptForCredentials { get; set; }
        public string ShareName { get; set; }
        public bool SaveCredentials { get; set; }

        public void MapDrive()
        {
            MapDrive(null, null);
        }

        public void MapDrive(string password)
        {
            MapDrive(null, password);
        }

        public void MapDrive(string user, string password)
        {
            throw new PlatformNotSupportedException($"Mapowanie dysku {LocalDrive} na {ShareName} jest dostępne tylko w Windows.");
        }
    }
}
