/*
 * Process-wide status flags; PreparationToStart clears IsUse and IsLock but not CauseInfo.
 */
namespace Privovio.CommonLib
{
    public static class ServiceStatus
    {
        public static bool IsUse { get; set; }
        public static bool IsLock { get; set; }
        public static string CauseInfo { get; set; }
    }
}
