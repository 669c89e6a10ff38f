/*
 * Writes a Privovio document into Subiekt nexo through the Sfera API on a worker thread, and
 * completes an existing sales invoice. ThreadNewSubiektDocument reads privovioInsertedDoc, picks
 * the default Sfera configuration for its type, and resolves the warehouse plus either a
 * destination warehouse or a contractor. It then dispatches to a per-type SferaZapisz method.
 * Outcomes are reported through ThreadProcInsertedDocResultDocNumber and
 * ThreadProcInsertedDocResult, and syncEventInsertedDoc is set so the waiting side can read them.
 * SferaKompletujFS works the same way on privovioCompleteDok, reporting through
 * completeSubiektDocumentResultStr and completeSubiektDocumentIsOK and signalling
 * syncEventConfirmationDoc.
 */
using System;
using Privovio.CommonLib;
using static Privovio.CommonLib.Logger;
using Privovio.Model;
using Newtonsoft.Json;
using System.Linq;

using System.Data.SqlClient;

using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.ModelOrganizacyjny;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Klienci;

namespace Privovio.SubiektNexoPlugin
{
	/// <summary>
	/// Plugin do wymiany danych ze środowiskiem ERP: Subiekt Nexo
	/// </summary>
	public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
	{
    private void ThreadNewSubiektDocument()
    {
      // A null connectionBuilder means the configuration was not read, so the method fails before
      // starting Sfera; the event is still set so the waiting side is not left blocked without a
      // result.
      if (this.connectionBuilder == null)
      {
        DefaultLogger.Log("SubiektNexoPlugin: Nie odczytano właściwości w app.config/connectionString PrivovioSerwisu !");
        this.ThreadProcInsertedDocResultDocNumber = "Nie odczytano właściwości: connectionString.";
        this.syncEventInsertedDoc.Set();
        return;
      }

      try
      {
        // The Sfera handle from UruchomSfere is used for every lookup below and is passed on to
        // the chosen writer method.
        var sfera = this.UruchomSfere();
        // kontrahenci
        var subiektKontrahenci = sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>();

        Konfiguracja konf;

        // Each supported type maps to its default document configuration. For PA, a null
        // ContractorId selects a plain receipt and any non-null value selects a named receipt.
        switch (this.privovioInsertedDoc.DocType)
        {
          case DocumentTypes.MP: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.PrzyjecieMiedzymagazynowe; break;
          case DocumentTypes.MW: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.WydanieMiedzymagazynowe; break;
          case DocumentTypes.PZ: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.PrzyjecieZewnetrzne; break;
          case DocumentTypes.FZ: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.FakturaZakupuVAT; break;
          case DocumentTypes.FS: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.FakturaVAT; break;
          case DocumentTypes.PA: if (this.privovioInsertedDoc.ContractorId == null) konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.Paragon; else
            konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.ParagonImienny; break;

          case DocumentTypes.WZ: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.WydanieZewnetrzne; break;
          case DocumentTypes.RW: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.RozchodWewnetrzny; break;
          case DocumentTypes.PW: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.PrzychodWewnetrzny; break;
          case DocumentTypes.ZK: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.ZamowienieOdKlienta; break;
          case DocumentTypes.ZD: konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.ZamowienieDoDostawcy; break;
          case DocumentTypes.INW:
            konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.SpisInwentaryzacyjny; break;

          // Unsupported types report and return here, before any warehouse or contractor lookup is
          // done.
          default:
            {
              DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak implementacji typu dokumentu:{0} do zapisania.", this.privovioInsertedDoc.DocType));
              this.ThreadProcInsertedDocResultDocNumber = string.Format("Brak implementacji typu dokumentu:{0}", this.privovioInsertedDoc.Number);
              this.syncEventInsertedDoc.Set();
              return;
            }
        }

        var magazyny = sfera.PodajObiektTypu<InsERT.Moria.ModelOrganizacyjny.IMagazyny>();
        // FirstOrDefault yields null when no warehouse has the requested Id, which the next check
        // turns into an error result.
        Magazyn subiektMagazyn = magazyny.Dane.Wszystkie().Where(m => m.Id == this.privovioInsertedDoc.WarehouseId).FirstOrDefault();
        if (subiektMagazyn == null)
        {
          DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak magazynu:{0}", this.privovioInsertedDoc.WarehouseId));
          this.ThreadProcInsertedDocResultDocNumber = string.Format("Brak magazynu:{0}", this.privovioInsertedDoc.WarehouseId);
          this.syncEventInsertedDoc.Set();
          return;
        }

        Magazyn subiektMagazynDocelowy = null;

        //jeśli MW lub MP to potrzebuje magazynu "docelowego"
        if (this.privovioInsertedDoc.DocType == DocumentTypes.MW || this.privovioInsertedDoc.DocType == DocumentTypes.MP)
        {
          // For MW and MP, ContractorId carries the destination warehouse id, e.g. "3" parses to
          // 3. A non-numeric or null value leaves 0 and makes isOK false, so the method exits even
          // if the lookup happened to match something.
          int destWarehouseID = 0;
          bool isOK = Int32.TryParse(this.privovioInsertedDoc.ContractorId, out destWarehouseID);
          subiektMagazynDocelowy = magazyny.Dane.Wszystkie().Where(m => m.Id == destWarehouseID).FirstOrDefault();

          if(isOK == false || subiektMagazynDocelowy == null)
          {
            DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak magazynu docelowego:{0}", this.privovioInsertedDoc.ContractorId));
            this.ThreadProcInsertedDocResultDocNumber = string.Format("Brak magazynu docelowego:{0}", this.privovioInsertedDoc.ContractorId);
            this.syncEventInsertedDoc.Set();
            return;
          }
          
        }

        var podmioty = subiektKontrahenci;
        Podmiot subiektKontrahent = null;
        // Only these types need a contractor, and PA only when it is a named receipt. For PW, INW,
        // MW, MP and an anonymous PA, subiektKontrahent stays null.
        if (this.privovioInsertedDoc.DocType == DocumentTypes.PZ || 
            this.privovioInsertedDoc.DocType == DocumentTypes.FZ ||
            this.privovioInsertedDoc.DocType == DocumentTypes.WZ ||
            this.privovioInsertedDoc.DocType == DocumentTypes.ZK ||
            this.privovioInsertedDoc.DocType == DocumentTypes.ZD ||
            this.privovioInsertedDoc.DocType == DocumentTypes.RW ||
            this.privovioInsertedDoc.DocType == DocumentTypes.FS ||
            (this.privovioInsertedDoc.DocType == DocumentTypes.PA && this.privovioInsertedDoc.ContractorId != null))
        {
          int kodContractorId = 0;
          // TryParse returns false for null, empty or non-numeric text, so such a ContractorId is
          // reported as unreadable rather than looked up.
          if (Int32.TryParse(this.privovioInsertedDoc.ContractorId, out kodContractorId) == false)
          {
            DefaultLogger.Log("SubiektNexo Sfera: Id kontrahenta nie jest wartością numeryczną: " + this.privovioInsertedDoc.ContractorId);
            this.ThreadProcInsertedDocResultDocNumber = "Błąd odczytu Id kontrahenta z SubiektNexo";
            this.syncEventInsertedDoc.Set();
            return;
          }

          // The contractor is matched by numeric Id only; the NIP is used just in the error log
          // below.
          subiektKontrahent = podmioty.Dane.Wszystkie().Where(p => p.Id == kodContractorId).FirstOrDefault();
          if (subiektKontrahent == null)
          {
            DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak kontrahenta: NIP:{0} Id:{1}",
                                             this.privovioInsertedDoc.ContractorNIP, this.privovioInsertedDoc.ContractorId));
            this.ThreadProcInsertedDocResultDocNumber = "Błąd odczytu Id kontrahenta z SubiektNexo";
            this.syncEventInsertedDoc.Set();
            return;
          }
        }

        // No default branch is needed because the first switch has already returned for every type
        // not listed here. The writer methods take over the responsibility for setting the result
        // and the event.
        switch (this.privovioInsertedDoc.DocType)
        {
          case DocumentTypes.MW: this.SferaZapiszMW(sfera, konf, subiektMagazyn, subiektMagazynDocelowy); break;
          case DocumentTypes.MP: this.SferaZapiszMP(sfera, konf, subiektMagazyn, subiektMagazynDocelowy); break;

          case DocumentTypes.PZ: this.SferaZapiszPZ(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.FZ: this.SferaZapiszFZ(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.WZ: this.SferaZapiszWZ(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.FS: this.SferaZapiszFS(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.PA: this.SferaZapiszPA(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.PW: this.SferaZapiszPW(sfera, konf, subiektMagazyn); break;
          case DocumentTypes.RW: this.SferaZapiszRW(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.ZK: this.SferaZapiszZK(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.ZD: this.SferaZapiszZD(sfera, konf, subiektMagazyn, subiektKontrahent); break;
          case DocumentTypes.INW: this.SferaZapiszINW(sfera, konf, subiektMagazyn); break;
        }
      }
      catch (Exception ex)
      {
        // Any exception from starting Sfera, from the lookups or from a writer ends here. Its
        // message becomes the result text and the event is set.
        DefaultLogger.LogException(ex, "SubiektNexo: InsertedDocumentThread()");
        this.ThreadProcInsertedDocResultDocNumber = "Błąd:" + ex.Message;
        this.syncEventInsertedDoc.Set();
      }
    }

    /// <summary>
    /// The switch has only a default branch, so after the configuration check every call logs the
    /// type as not implemented for editing. The null-configuration path and the catch path set the
    /// event without writing a result text.
    /// </summary>
    private void ThreadEditSubiektDocument()
    {
      if (this.connectionBuilder == null)
      {
        DefaultLogger.Log("SubiektNexoPlugin: Nie odczytano właściwości w app.config/connectionString PrivovioSerwisu !");
        this.syncEventInsertedDoc.Set();
        return;
      }

      try
      {
        var sfera = this.UruchomSfere();

        switch (this.privovioInsertedDoc.DocType)
        {
          default:
            {
              DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak implementacji typu dokumentu:{0} do przeprowadzenia edycji.", this.privovioInsertedDoc.DocType));
              this.ThreadProcInsertedDocResultDocNumber = string.Format("Brak implementacji typu dokumentu:{0}", this.privovioInsertedDoc.Number);
              this.syncEventInsertedDoc.Set();
              return;
            }
        }
      }
      catch (Exception ex)
      {
        DefaultLogger.LogException(ex, "SubiektNexo: EditingDocumentThread()");
        this.syncEventInsertedDoc.Set();
      }
    }

    /// <summary>
    /// Creates a sales document from konf, fills the header, adds one line per matched product,
    /// adds an immediate payment and saves. This is what ends the FS path of
    /// ThreadNewSubiektDocument.
    /// </summary>
    private void SferaZapiszFS(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Podmiot kontrahent)
    {
      var sferaAsortymenty = sfera.PodajObiektTypu<IAsortymenty>();
      var sferaSprzedaz = sfera.PodajObiektTypu<IDokumentySprzedazy>();
      var statusDok = sfera.PodajObiektTypu<IStatusyDokumentow>();
      var sferaKontrahenci = sfera.PodajObiektTypu<IPodmioty>();

      using (var dok = sferaSprzedaz.Utworz(konf))
      {
        dok.Dane.Magazyn = magazyn;
        dok.Dane.Podmiot = kontrahent;
        // The invoice starts with deferred execution; SferaKompletujFS later moves it to
        // Sprzedaz_WydanoWykonano.
        dok.Dane.StatusDokumentu = statusDok.DaneDomyslne.Sprzedaz_OdlozoneWykonanie;


    
        // Wiadomość domyślna = "op.mobilna"
        if (!String.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
        { 
          // Ensures the remarks carry the marker. For example, "pilne" becomes "op.mobilna:
          // pilne", while text already containing "op.mobilna" is kept as it is.
          dok.Dane.Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : string.Format("op.mobilna: {0}",privovioInsertedDoc.Uwagi);
        }
        else
        {
          dok.Dane.Uwagi = "op.mobilna";
        }
       
        // poz drives the progress text in DocumentService.CauseInfo2, e.g. "pozycja 2 / 5" while
        // the second of five products is processed.
        int poz = 0;
        foreach (var privovioProd in this.privovioInsertedDoc.PrivovioProducts)
        {
          poz++;

          DocumentService.CauseInfo2 = string.Format("pozycja {0} / {1}", poz, this.privovioInsertedDoc.PrivovioProducts.Count);

          // Products are matched by Symbol, but a miss is logged by Barcode and skipped. The
          // document can therefore be saved with fewer lines than were sent.
          var asortyment = sferaAsortymenty.Dane.Wszystkie().Where(p => p.Symbol == privovioProd.Symbol).FirstOrDefault();
          if (asortyment == null)
          {
            DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak produktu:{0}", privovioProd.Barcode));
            continue;
          }


          // The unit is matched by symbol; when no unit matches, the product's sales unit is used
          // and the line is still added.
          var jmAsortymentu = asortyment.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == privovioProd.Jm).FirstOrDefault();
          if (jmAsortymentu == null)
          {
            jmAsortymentu = asortyment.JednostkaSprzedazy;
            DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak jm={0} Nastąpiła zmiana jed.miary na podstawową.", privovioProd.Jm));
          }

          dok.Pozycje.Dodaj(asortyment, privovioProd.Quantity, jmAsortymentu);

          DefaultLogger.Log(string.Format("SubiektNexo Sfera: dodano produkt:{0}", privovioProd.Barcode));
        }

        // The payment is added after all lines so that it is created for the full document amount.
        dok.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

        // On success the full signature of the new document is reported back. On failure the
        // result text is built from the first error group.
        if (dok.Zapisz())
        {
          DefaultLogger.Log(string.Format("SubiektNexo Sfera: Zapisano dokument:{0} jako {1}", this.privovioInsertedDoc.Number, dok.Dane.NumerWewnetrzny.PelnaSygnatura));
          this.ThreadProcInsertedDocResultDocNumber = string.Format("Zapisano dokument:{0}", dok.Dane.NumerWewnetrzny.PelnaSygnatura);
          this.ThreadProcInsertedDocResult = true;
        }
        else
        {

          // The text is reset to empty so that the loop stores only the first member error key;
          // later keys are only logged.
          this.ThreadProcInsertedDocResultDocNumber = "";
          var list = dok.Bledy.ToList();

          if (list.Count() > 0 && list[0].HasErrors)
          {
            foreach(var memErr in list[0].MemberErrors)
            {
              if (this.ThreadProcInsertedDocResultDocNumber == "")
              this.ThreadProcInsertedDocResultDocNumber = memErr.Key.ToString();
              DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", memErr.Key));
            }
           
          }

          DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd zapisania dokumentu:{0}", this.privovioInsertedDoc.Number));
        }
      } // using

      // The event is set after the using block, once the document object has been disposed, on
      // both the success and the failure path.
      this.syncEventInsertedDoc.Set();
    }


    /// <summary>
    /// Kompletacja dokumentu Sprzedaz
    /// </summary>
    /// <param name="sfera"></param>
    private void SferaKompletujFS(Uchwyt sfera)
    {
      var sferaSprzedaz = sfera.PodajObiektTypu<IDokumentySprzedazy>();
      // The document to complete is found by comparing its full signature with
      // privovioCompleteDok.Number; no match gives null and an error result.
      var dokSubiekt = sfera.PodajObiektTypu<IDokumentySprzedazy>().Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == this.privovioCompleteDok.Number).FirstOrDefault();
      if (dokSubiekt == null)
      {
        DefaultLogger.Log(string.Format("SubiektNexo Sfera: Nie znaleziono dokumentu {0} do kompletacji typu:{1}",
                                        this.privovioCompleteDok.Number, this.privovioCompleteDok.DocType));
        this.completeSubiektDocumentResultStr = string.Format("Błąd SDK Nexo:Nie znaleziono dokumentu {0} do kompletacji", this.privovioCompleteDok.Number);
        this.syncEventConfirmationDoc.Set();
        return;
      }

      // A non-null DokumentPowiazany means a related document was already issued, so completion is
      // refused to avoid doing it twice.
      if (dokSubiekt.DokumentPowiazany != null)
      {
        DefaultLogger.Log(string.Format("SubiektNexo Sfera: Do dokumentu {0} wystawiono już dokument powiązany",
                                        this.privovioCompleteDok.Number));
        this.completeSubiektDocumentResultStr = string.Format("Błąd SDK Nexo:Do dokumentu {0} wystawiono już dokument powiązany", this.privovioCompleteDok.Number);
        this.syncEventConfirmationDoc.Set();
        return;
      }

      var statusDok = sfera.PodajObiektTypu<IStatusyDokumentow>();

      // Znajdz returns an editable object for the found record. Only its status is changed before
      // saving.
      var dokSprzedaz = sferaSprzedaz.Znajdz(dokSubiekt);
      dokSprzedaz.Dane.StatusDokumentu = statusDok.DaneDomyslne.Sprzedaz_WydanoWykonano;
      if (dokSprzedaz.Zapisz())
      {
        DefaultLogger.Log(string.Format("SubiektNexo Sfera: Utworzono dokument: WZ jako realizacja {0}", this.privovioCompleteDok.Number));
        this.completeSubiektDocumentResultStr = "Sprzedaz_WydanoWykonano - Rozliczono dokumentem: WZ";
        this.completeSubiektDocumentIsOK = true;
        // zapis historii kompletacji, jeśli to MSSQLDB 
        try
        {
          // Completion history is written only when the Privovio database connection is available.
          // Any exception there is swallowed, so the success result already set above stays in
          // place.
          if (PrivovioSerwisDBContext.IsConnectionAvail)
            using (var novidb = new Privovio.CommonLib.POCOScenario())
              novidb.AddDocumentsCompletionHistory(this.privovioCompleteDok.Number, "Sprzedaz_WydanoWykonano", "jednostopniowa", "", "");
        }
        catch { } // nie blokuj !
      }
      else
      {
        // Errors are reported the same way as in SferaZapiszFS: the first member error key becomes
        // the result text and all keys are logged.
        this.completeSubiektDocumentResultStr = "";
        var list = dokSprzedaz.Bledy.ToList();

        if (list.Count() > 0 && list[0].HasErrors)
        {
          foreach (var memErr in list[0].MemberErrors)
          {
            if (this.completeSubiektDocumentResultStr == "")
              this.completeSubiektDocumentResultStr = memErr.Key.ToString();
            DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", memErr.Key));
          }
        }

        DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd kompletacji dokumentu:{0}", this.privovioCompleteDok.Number));
      }

      // This single Set covers both the saved and the failed outcome, while the two early exits
      // above set the event themselves.
      this.syncEventConfirmationDoc.Set();
    }



  }
}
