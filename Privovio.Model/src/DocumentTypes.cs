/*
 * Two enums that classify documents: DocumentTypes names the kind of document and
 * ContentDocumentType gives a second classification, and PrivovioDocument carries one of each.
 */
namespace Privovio.Model
{
    /// <summary>
    /// Members take the values 0, 1, 2 and so on in declaration order, so NONE is 0 and equals
    /// default(ContentDocumentType); inserting a member shifts every later value.
    /// </summary>
    public enum ContentDocumentType { NONE, NEW, EDIT, COMPLETE, INCOMPLETE,
        UPDATE_COMPLETE, Normal, Korekta, ICComplete, Model_2, Products, DocumentTransfer, DocumentCreationAndComplete,
        Picking, Packing, COMPLETE_MULTI, COMPLETE_UNIT, CompleteCloneWithBatches, Zal_BRUTTO_VAT, Zal_BRUTTO_VAT_WEW };
    /// <summary>
    /// Numbering follows declaration order here as well, so stored or serialized numbers break if
    /// members are reordered or inserted.
    /// </summary>
    public enum DocumentTypes { NONE, PZ, FZ, PW, RW, INW, WZ, FS, ZK, ZD, PC, PA, MM, MW, MP, MMW, MMP, PWP,
        PZN, RWZ, PZZ, PZWD,
        FWA, PZksef, PAR, Sprzedaż, Zam_odbiorcyBRUTTO,
        KorektaSprzedaży, SprzedażBRUTTO, KorektaPrzyjęciaBRUTTO, PrzyjęcieZPartii, PrzyjecieTowaruRw, KorektaPrzyjęcia, PrzyjęcieZamRealizacja, Przesunięcie, KorektaSprzedażyBRUTTO,
        RI, FC, ZO, OT, FR, IS, IZ,
        RMM, ZWZ, POS,
        FPF };
}
