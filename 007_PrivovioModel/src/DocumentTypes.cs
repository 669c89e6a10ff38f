namespace Privovio.Model
{
    public enum ContentDocumentType { NONE, NEW, EDIT, COMPLETE, INCOMPLETE };
    /// <summary>
    /// The order fixes the numeric values, with NONE as 0; add new values only at the end.
    /// </summary>
    public enum DocumentTypes { NONE, PZ, FZ, PW, RW, INW, WZ, FS, ZK, ZD, PC, PA, MM, MW, MP, MMW, MMP, PWP};
}
