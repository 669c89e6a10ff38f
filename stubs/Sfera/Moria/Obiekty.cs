// Stand-in for the business-object managers of the ERP's SDK ("Sfera", InsERT.Moria.*), a library
// of the host ERP program that these machines lack. Interfaces only, with the members the
// SubiektNexo plug-in calls: no class here implements them, because their only source is
// Uchwyt.PodajObiektTypu, which needs the host.
using System.Collections.Generic;
using System.Linq;
using InsERT.Moria.ModelDanych;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria
{
    /// <summary>An object that can be filled from another one of a related kind.</summary>
    public interface IObiektPowielalny { void WypelnijNaPodstawie(IObiektPowielalny zrodlo); }
}

namespace InsERT.Moria.DaneDomyslne
{
    public interface IKonfiguracjeDaneDomyslne
    {
        ModelDanych.Konfiguracja PrzyjecieMiedzymagazynowe { get; }
        ModelDanych.Konfiguracja WydanieMiedzymagazynowe { get; }
        ModelDanych.Konfiguracja PrzyjecieZewnetrzne { get; }
        ModelDanych.Konfiguracja WydanieZewnetrzne { get; }
        ModelDanych.Konfiguracja FakturaZakupuVAT { get; }
        ModelDanych.Konfiguracja FakturaVAT { get; }
        ModelDanych.Konfiguracja Paragon { get; }
        ModelDanych.Konfiguracja ParagonImienny { get; }
        ModelDanych.Konfiguracja RozchodWewnetrzny { get; }
        ModelDanych.Konfiguracja PrzychodWewnetrzny { get; }
        ModelDanych.Konfiguracja ZamowienieOdKlienta { get; }
        ModelDanych.Konfiguracja ZamowienieDoDostawcy { get; }
        ModelDanych.Konfiguracja SpisInwentaryzacyjny { get; }
    }

    public interface IStatusyDokumentowDaneDomyslne
    {
        StatusDokumentu Sprzedaz_WydanoWykonano { get; }
        StatusDokumentu Sprzedaz_OdlozoneWykonanie { get; }
    }

    public interface ISzablonyAsortymentuDaneDomyslne { SzablonAsortymentu Towar { get; } }
}

namespace InsERT.Moria.Asortymenty
{
    using InsERT.Moria.DaneDomyslne;

    public interface IAsortyment : IObiektBiznesowy
    {
        Asortyment Dane { get; }
        void WypelnijNaPodstawieSzablonu(SzablonAsortymentu szablon);
        void AutoSymbol();
    }
    public interface IAsortymenty : IObiektyBiznesowe<IAsortyment, Asortyment> { }
    public interface ISzablonyAsortymentu { ISzablonyAsortymentuDaneDomyslne DaneDomyslne { get; } }
}

namespace InsERT.Moria.Klienci
{
    public interface IPodmiot : IObiektBiznesowy { Podmiot Dane { get; } }
    public interface IPodmioty : IObiektyBiznesowe<IPodmiot, Podmiot> { }
}

namespace InsERT.Moria.ModelOrganizacyjny
{
    public interface IMagazyn : IObiektBiznesowy { Magazyn Dane { get; } }
    public interface IMagazyny : IObiektyBiznesowe<IMagazyn, Magazyn> { }
}

namespace InsERT.Moria.CennikiICeny
{
    public interface IPozycjeCennika { IQueryable<PozycjaCennika> Wszystkie { get; } }
    public interface ICennik : IObiektBiznesowy { IPozycjeCennika Pozycje { get; } }
    public interface ICenniki : IObiektyBiznesowe<ICennik, Cennik> { }
}

namespace InsERT.Moria.Dokumenty
{
    public interface IDokument : IObiektBiznesowy { Dokument Dane { get; } }
    public interface IDokumenty : IObiektyBiznesowe<IDokument, Dokument> { }
}

namespace InsERT.Moria.Dokumenty.Logistyka
{
    using InsERT.Moria.DaneDomyslne;

    public interface IKonfiguracje { IKonfiguracjeDaneDomyslne DaneDomyslne { get; } }
    public interface IStatusyDokumentow { IStatusyDokumentowDaneDomyslne DaneDomyslne { get; } }

    public interface IPozycjeDokumentu
    {
        PozycjaDokumentu Dodaj(Asortyment asortyment, decimal ilosc, JednostkaMiaryAsortymentu jednostka);
        void AktualizujAsortyment(PozycjaDokumentu pozycja);
    }
    public interface IPlatnosciDokumentu { void DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu(); }

    /// <summary>One document being created or edited.</summary>
    public interface IObiektBiznesowyDokumentu<TEncja> : IObiektBiznesowy
    {
        TEncja Dane { get; }
        IPozycjeDokumentu Pozycje { get; }
        IPlatnosciDokumentu Platnosci { get; }
    }

    /// <summary>A manager of documents of one kind.</summary>
    public interface IObiektyBiznesoweDokumentow<TObiekt, TEncja, TDane> where TDane : IDaneObiektow<TEncja>
    {
        TDane Dane { get; }
        TObiekt Utworz(ModelDanych.Konfiguracja konfiguracja);
        TObiekt Znajdz(TEncja encja);
    }

    public interface IDokumentSprzedazy : IObiektBiznesowyDokumentu<DokumentDS> { }
    public interface IDokumentySprzedazy : IObiektyBiznesoweDokumentow<IDokumentSprzedazy, DokumentDS, IDaneObiektow<DokumentDS>> { }

    public interface IDokumentZakupu : IObiektBiznesowyDokumentu<DokumentDZ> { }
    public interface IDokumentyZakupu : IObiektyBiznesoweDokumentow<IDokumentZakupu, DokumentDZ, IDaneObiektow<DokumentDZ>> { }

    public interface IZamowienieOdKlienta : IObiektBiznesowyDokumentu<DokumentZK> { DokumentZK Dokument { get; } }
    public interface IZamowieniaOdKlientow : IObiektyBiznesoweDokumentow<IZamowienieOdKlienta, DokumentZK, IDaneObiektow<DokumentZK>> { }

    public interface IZamowienieDoDostawcy : IObiektBiznesowyDokumentu<DokumentZD> { }
    public interface IZamowieniaDoDostawcow : IObiektyBiznesoweDokumentow<IZamowienieDoDostawcy, DokumentZD, IDaneObiektow<DokumentZD>> { }

    public interface IWydanieZewnetrzne : IObiektBiznesowyDokumentu<DokumentWZ>
    {
        void WypelnijNaPodstawieZK(IEnumerable<PozycjaDokumentu> pozycje, DokumentZK zamowienie);
    }
    public interface IWydaniaZewnetrzne : IObiektyBiznesoweDokumentow<IWydanieZewnetrzne, DokumentWZ, IDaneObiektow<DokumentWZ>> { }

    public interface IPrzyjecieZewnetrzne : IObiektBiznesowyDokumentu<DokumentPZ>
    {
        void WypelnijNaPodstawieZD(IEnumerable<PozycjaDokumentu> pozycje, DokumentZD zamowienie);
    }
    public interface IPrzyjeciaZewnetrzne : IObiektyBiznesoweDokumentow<IPrzyjecieZewnetrzne, DokumentPZ, IDaneObiektow<DokumentPZ>> { }

    public interface IPrzychodWewnetrzny : IObiektBiznesowyDokumentu<DokumentPW> { }
    public interface IPrzychodyWewnetrzneDane : IDaneObiektow<DokumentPW> { }
    public interface IPrzychodyWewnetrzne : IObiektyBiznesoweDokumentow<IPrzychodWewnetrzny, DokumentPW, IPrzychodyWewnetrzneDane> { }

    public interface IRozchodWewnetrzny : IObiektBiznesowyDokumentu<DokumentRW> { }
    public interface IRozchodyWewnetrzne : IObiektyBiznesoweDokumentow<IRozchodWewnetrzny, DokumentRW, IDaneObiektow<DokumentRW>> { }

    public interface IWydanieMiedzymagazynowe : IObiektBiznesowyDokumentu<DokumentMMW> { }
    public interface IWydaniaMiedzymagazynoweDane : IDaneObiektow<DokumentMMW> { }
    public interface IWydaniaMiedzymagazynowe : IObiektyBiznesoweDokumentow<IWydanieMiedzymagazynowe, DokumentMMW, IWydaniaMiedzymagazynoweDane> { }

    public interface IPrzyjecieMiedzymagazynowe : IObiektBiznesowyDokumentu<DokumentMMP>
    {
        void UtworzJakoPrzesuniecieJednokrokowe();
        void WypelnijNaPodstawieMMW(DokumentMMW wydanie);
    }
    public interface IPrzyjeciaMiedzymagazynoweDane : IDaneObiektow<DokumentMMP> { }
    public interface IPrzyjeciaMiedzymagazynowe : IObiektyBiznesoweDokumentow<IPrzyjecieMiedzymagazynowe, DokumentMMP, IPrzyjeciaMiedzymagazynoweDane> { }
}

namespace InsERT.Moria.Inwentaryzacja
{
    using InsERT.Moria.Dokumenty.Logistyka;

    public interface ISpisInwentaryzacyjny : IObiektBiznesowy
    {
        SpisInwentaryzacyjny Dane { get; }
        IPozycjeDokumentu Pozycje { get; }
    }
    public interface ISpisyInwentaryzacyjne { ISpisInwentaryzacyjny Utworz(ModelDanych.Konfiguracja konfiguracja); }
}

// Namespaces the plug-in imports but takes nothing from; a marker makes each one exist.
namespace InsERT.Moria.API { internal static class NamespaceMarker { } }
namespace InsERT.Moria.API.Konstruktory { internal static class NamespaceMarker { } }
namespace InsERT.Moria.API.Konstruktory.AMWyszukiwarka { internal static class NamespaceMarker { } }
namespace InsERT.Moria.AnalizyDanych { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Baza.Sql2005.SqlTransactions { internal static class NamespaceMarker { } }
namespace InsERT.Moria.ClientFinancialOperation { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Dostawcy { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Firmy { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Konfiguracja { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Kontrahenci { internal static class NamespaceMarker { } }
namespace InsERT.Moria.KontrolaDanych { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Magazyny { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Model.KartyAtrybutow.Dokumenty { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Podmioty { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Producenci { internal static class NamespaceMarker { } }
namespace InsERT.Moria.SilnikCRM { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Sprzedaz { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Sprzedaz.Logistyka { internal static class NamespaceMarker { } }
namespace InsERT.Moria.Techniczne { internal static class NamespaceMarker { } }
namespace InsERT.Moria.UslugiProtokolowe { internal static class NamespaceMarker { } }
namespace InsERT.Moria.UslugiProtokolowe.KsiegaHandlowa { internal static class NamespaceMarker { } }
