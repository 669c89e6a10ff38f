/*
 * Searches the Subiekt nexo assortment through a Sfera session by name, symbol or barcode, adds
 * gross prices from the first price list and stock levels, and returns the matches as a list of
 * Product objects. The search mode and terms come from the ThreadProcParamKey,
 * ThreadProcParamValStr, ThreadProcParamVal2Str and ThreadProcParamValInt fields. The results go
 * to ThreadProcResultProducts and ThreadProcResult. Data flows from a filtered query to a
 * projection ordered by name, then an inner join with price-list positions, then one entry per
 * barcode, then an optional exact-barcode filter and a final ordering. Every exit path signals
 * syncEventgetProducts, so a thread waiting on it is released whether or not the search succeeded.
 */
using InsERT.Moria.Asortymenty;
using InsERT.Moria.CennikiICeny;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;
using Newtonsoft.Json;
using Privovio.CommonLib;
using static Privovio.CommonLib.Logger;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Resources;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Runs one product search using the shared parameter fields. ThreadProcResult is set to
        /// true only after the whole search succeeds.
        /// </summary>
        private void getProductsThread()
        {
            // Without connection settings no Sfera session is opened. The event is still signalled
            // so a waiter does not block, and ThreadProcResult is left unchanged.
            if (connectionBuilder == null)
            {
                DefaultLogger.Log("SubiektNexo: Nie odczytano właściwości w app.config/connectionString PrivovioSerwisu !");
                syncEventgetProducts.Set();
                return;
            }
            try
            {
                InsERT.Moria.Sfera.Uchwyt Uchwyt = UruchomSfere();
                IAsortymenty Asortymenty = Uchwyt.PodajObiektTypu<IAsortymenty>();
                var ListaAsortymentow = Asortymenty.Dane.Wszystkie();
                ICenniki Cenniki = Uchwyt.PodajObiektTypu<ICenniki>();
                // Only the first price list returned is used. Its positions supply the gross sale
                // price that is joined in below.
                var ListaCennikow = Cenniki.Dane.Wszystkie().FirstOrDefault();
                ICennik Cennik = Cenniki.Znajdz(ListaCennikow);
                IQueryable<Asortyment> query = null;
                // The key is matched case-insensitively. Keys with the WAREHOUSE prefix read their
                // search term from ThreadProcParamVal2Str, while ThreadProcParamValInt is compared
                // with warehouse ids in the stock calculation. Any key not listed here leaves
                // query null, so the projection below throws and control passes to the catch.
                switch (ThreadProcParamKey.ToUpper())
                {
                    case "FROMNAME":
                        // Name and symbol searches return only products whose primary barcode is
                        // non-empty. An empty term returns all such products. A non-empty term is
                        // a case-insensitive substring match: for example, "kaw" matches "KAWA
                        // MIELONA".
                        query = ThreadProcParamValStr != "" ? ListaAsortymentow.Where(p => ((p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != "") && p.Nazwa.ToUpper().Contains(ThreadProcParamValStr.ToUpper()))) : ListaAsortymentow.Where(p => (p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != ""));
                        break;
                    case "SYMBOL":
                        query = ThreadProcParamValStr != "" ? ListaAsortymentow.Where(p => (p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != "") && p.Symbol.ToUpper().Contains(ThreadProcParamValStr.ToUpper())) : ListaAsortymentow.Where(p => p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != "");
                        break;
                    case "FROMEAN":
                        // A non-empty term matches any barcode of the base unit by prefix,
                        // including additional ones, and the primary-barcode check is not applied
                        // here. An empty term falls back to every product that has a primary
                        // barcode.
                        query = ThreadProcParamValStr != "" ? ListaAsortymentow.Where(p => p.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Any(k => k.Kod.StartsWith(ThreadProcParamValStr))) : ListaAsortymentow.Where(p => (p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != ""));
                        break;
                    case "EAN":
                        // Exact match against any barcode of the base unit. The result list is
                        // later narrowed to the entries whose own Barcode equals the term.
                        query = ListaAsortymentow.Where(p => p.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Any(k => k.Kod == ThreadProcParamValStr));
                        break;

                    case "WAREHOUSE+EAN":
                        query = ListaAsortymentow.Where(p => p.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Any(k => k.Kod == ThreadProcParamVal2Str));
                        break;

                    case "WAREHOUSE+FROMNAME":
                        query = ThreadProcParamVal2Str != "" ? ListaAsortymentow.Where(p => (p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != "") && p.Nazwa.ToUpper().Contains(ThreadProcParamVal2Str.ToUpper())) : ListaAsortymentow.Where(p => (p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != ""));
                        break;
                    case "WAREHOUSE+SYMBOL":
                        query = ThreadProcParamVal2Str != "" ? ListaAsortymentow.Where(p => (p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != "") && p.Symbol.ToUpper().Contains(ThreadProcParamVal2Str.ToUpper())) : ListaAsortymentow.Where(p => p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != null && p.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod != "");
                        break;
                }
                // The projection is materialized and ordered by name, and this order survives the
                // join. Vat scales the stored rate by 100, so 0.23 becomes 23. WarehouseState is 0
                // unless the product has a stock row for warehouse ThreadProcParamValInt. When
                // that row exists, WAREHOUSE keys take that warehouse's available quantity and
                // other keys take the sum over all warehouses.
                var productsAll = query.Select(t => new
                {
                    Id = t.Id,
                    dKody = t.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Select(s => s.Kod),
                    Name = t.Nazwa,
                    Symbol = t.Symbol,
                    Barcode = t.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod,
                    Description = t.Opis,
                    Price = t.CenaEwidencyjna,
                    PriceZak = t.CenaEwidencyjna,
                    IsAdditionalBarcode = false,
                    QuantityTimes = 0,
                    Jm = t.PodstawowaJednostkaMiaryAsortymentu.JednostkaMiary.Symbol,
                    WhatPrices = "CenyEw.",
                    Vat = t.StawkaVatSprzedaz.Stawka * 100,
                    WarehouseState = t.StanyMagazynowe.Any() && t.StanyMagazynowe.Where(w => w.Magazyn.Id == ThreadProcParamValInt).Any() ? ThreadProcParamKey.ToUpper().Contains("WAREHOUSE") ? t.StanyMagazynowe.Where(m => m.Magazyn.Id == ThreadProcParamValInt).FirstOrDefault().IloscDostepna : t.StanyMagazynowe.Select(i => i.IloscDostepna).Sum() : 0
                }).OrderBy(n => n.Name).ToList();
                DefaultLogger.Log(string.Format("SubiektNexo Sfera: Pobrano {0} produktów", productsAll.Count));
                // The filtered query runs a second time here to collect the ids that restrict the
                // price-list positions.
                List<int> asortymentItems = query.Select(s => s.Id).ToList();
                var cenyItems = Cennik.Pozycje.Wszystkie.Where(ce => asortymentItems.Contains(ce.IdAsortymentu))
                    .Select(c => new
                    {
                        Id = c.IdAsortymentu,
                        cenaNetto = c.CenaNetto,
                        cenaBrutto = c.CenaBrutto,
                        cenaEwidencyjna = c.CenaEwidencyjnaAsortymentu
                    });
                // Count() runs the price query. The join below is an inner join on the product id.
                // A product with no position in the chosen price list is dropped, and one with
                // several positions appears once per position. The order follows productsAll.
                DefaultLogger.Log(string.Format("SubiektNexo Sfera: Pobrano {0} cen produktów", cenyItems.Count()));
                //join asortymentu z cenami
                var products = productsAll.Join(cenyItems,
                   a => a.Id,
                   c => c.Id,
                   (a, c) => new
                   {
                       Name = a.Name,
                       Symbol = a.Symbol,
                       Description = a.Description,
                       Barcode = a.Barcode,
                       Price = a.Price,
                       PriceZak = a.Price,
                       PriceSp = c.cenaBrutto,
                       Jm = a.Jm,
                       QuantityTimes = a.QuantityTimes,
                       Vat = a.Vat,
                       IsAdditionalBarcode = a.IsAdditionalBarcode,
                       WhatPrices = a.WhatPrices,
                       WarehouseState = a.WarehouseState,
                       dKody = a.dKody
                   }).ToList();

                // The uppercased search term is kept for ranking only for name and symbol keys,
                // taken from the same field the filter used. For other keys both values stay
                // empty.
                var sortedName = "";
                var sortedSymbol = "";
                if (ThreadProcParamKey.ToUpper().Contains("FROMNAME"))
                {
                    sortedName = ThreadProcParamKey.ToUpper().Contains("WAREHOUSE") ? ThreadProcParamVal2Str.ToUpper() : ThreadProcParamValStr.ToUpper();
                }
                if (ThreadProcParamKey.ToUpper().Contains("SYMBOL"))
                {
                    sortedSymbol = ThreadProcParamKey.ToUpper().Contains("WAREHOUSE") ? ThreadProcParamVal2Str.ToUpper() : ThreadProcParamValStr.ToUpper();
                }
                // For these document types the reported Price is the gross price from the price
                // list, and WhatPrices says so. For other types the registered price is reported.
                bool forB2B = false;
                if (ThreadProcParamDocType == DocumentTypes.WZ || ThreadProcParamDocType == DocumentTypes.PZ || ThreadProcParamDocType == DocumentTypes.FS || ThreadProcParamDocType == DocumentTypes.RW || ThreadProcParamDocType == DocumentTypes.PW)
                {
                    forB2B = true;
                }
                // The shared result list is replaced rather than appended to, so entries from an
                // earlier search do not carry over.
                ThreadProcResultProducts = new List<Product>();

                foreach (var p in products)
                {
                    // idx is the 1-based position of the term in the name, or in the symbol, so
                    // earlier matches rank first. It is 0 when no term is set or the term is not
                    // found. For example, "MIEL" in "KAWA MIELONA" gives IndexOf 5 and idx 6,
                    // while "KAWA" gives idx 1.
                    int idx = (sortedName != "" ? p.Name.ToUpper().IndexOf(sortedName) : (sortedSymbol != "") ? p.Symbol.ToUpper().IndexOf(sortedSymbol) : -1) + 1;
                    ThreadProcResultProducts.Add(new Product()
                    {
                        Name = p.Name,
                        Symbol = p.Symbol,
                        idx = idx,
                        Description = p.Description,
                        Barcode = p.Barcode,
                        Price = forB2B ? p.PriceSp : p.Price,
                        WhatPrices = forB2B ? "CenySprz.brutto" : "CenyEw.",
                        PriceSp = p.PriceSp,
                        PriceZak = p.PriceZak,
                        Jm = p.Jm,
                        QuantityTimes = p.QuantityTimes,
                        Vat = p.Vat,
                        IsAdditionalBarcode = false,
                        WarehouseState = p.WarehouseState
                    });
                    // jesli kody dodatkowe to do produktu z glownym pole Description wrzucam kod glowny i szukam po kodach dodatkowushi
                    if (p.dKody != null && p.dKody.Count() > 1)
                    {
                        // Each barcode other than the primary one adds an extra entry flagged
                        // IsAdditionalBarcode. That entry shares the main entry's prices, stock
                        // and idx. A product with a single barcode gets no extra entries.
                        foreach (string kod in p.dKody)
                        {
                            if (kod != p.Barcode)
                                ThreadProcResultProducts.Add(new Product()
                                {
                                    Name = p.Name,
                                    Symbol = p.Symbol,
                                    idx = idx,
                                    Description = p.Barcode,
                                    Barcode = kod,
                                    Price = forB2B ? p.PriceSp : p.Price,
                                    WhatPrices = forB2B ? "CenySprz.brutto" : "CenyEw.",
                                    PriceSp = p.PriceSp,
                                    PriceZak = p.PriceZak,
                                    Jm = p.Jm,
                                    QuantityTimes = p.QuantityTimes,
                                    Vat = p.Vat,
                                    IsAdditionalBarcode = true,
                                    WarehouseState = p.WarehouseState // pole IsAdditionalBarcode wskazuje ze to dodatkowy kod glowny
                                });
                        }
                    }
                }

                // The query matched products that have the code among any of their barcodes, so
                // this keeps only the entries whose own Barcode equals it. A product found through
                // an additional code is returned only as that additional-code entry.
                if (ThreadProcParamKey.ToUpper() == "EAN")
                {
                    ThreadProcResultProducts = ThreadProcResultProducts.Where(p => p.Barcode == ThreadProcParamValStr).ToList();
                }
                if (ThreadProcParamKey.ToUpper() == "WAREHOUSE+EAN")
                {
                    ThreadProcResultProducts = ThreadProcResultProducts.Where(p => p.Barcode == ThreadProcParamVal2Str).ToList();
                }
                // This count is taken after barcode expansion and the exact-code filter, so it can
                // differ from the counts logged earlier.
                DefaultLogger.Log(string.Format("SubiektNexo Sfera: Wysłano {0} produktów", ThreadProcResultProducts.Count()));

                // Name and symbol results are ranked by match position, then alphabetically.
                // Prefix barcode searches are ordered by barcode. EAN keys keep the name order of
                // the projection.
                switch (ThreadProcParamKey.ToUpper())
                {
                    case "WAREHOUSE+FROMNAME":
                    case "FROMNAME":
                        ThreadProcResultProducts = ThreadProcResultProducts.OrderBy(i => i.idx).ThenBy(n => n.Name).ToList();
                        break;
                    case "WAREHOUSE+SYMBOL":
                    case "SYMBOL":
                        ThreadProcResultProducts = ThreadProcResultProducts.OrderBy(i => i.idx).ThenBy(n => n.Symbol).ToList();
                        break;
                    case "FROMEAN":
                        ThreadProcResultProducts = ThreadProcResultProducts.OrderBy(p => p.Barcode).ToList();
                        break;

                    default:
                        break;

                }
                // The result flag is set before the event is signalled, so a released waiter sees
                // the finished list.
                ThreadProcResult = true;
                syncEventgetProducts.Set();
            }
            catch (Exception e)
            {
                // On failure ThreadProcResult is not set here, and ThreadProcResultProducts may
                // hold the previous list or a partly built one. The event is still signalled so
                // the waiter is released.
                DefaultLogger.LogException(e, "SubiektNexo: getProductsThread()");
                syncEventgetProducts.Set();
            }
        }
    }
}
