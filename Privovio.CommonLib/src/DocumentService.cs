/*
 * Process-wide flag and two texts, cleared by PrivovioManager.PreparationToStart.
 */
namespace Privovio.CommonLib
{
    public static class DocumentService
    {
        public static bool IsUse { get; set; }
        public static string CauseInfo { get; set; }
        public static string CauseInfo2 { get; set; }
    }
}
