/*
 * Loads warehouses and active contractors through the business objects returned by UruchomSfere()
 * and stores them in plugin fields, with each method meant to run on its own thread while a caller
 * waits on a matching event. Both methods follow the same contract: they fill a result list, set a
 * success flag to true, and then set the event. If the connection configuration is missing or an
 * exception occurs, they only log and set the event, so the waiter is released but the flag is not
 * set to true here. Contractor searches filter by name, symbol or tax number and rank the results
 * by where the search text appears.
 */
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.ModelOrganizacyjny;
using Privovio.CommonLib;
using static Privovio.CommonLib.Logger;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Copies each warehouse's Id, as a string, and its Nazwa into a new
        /// ThreadProcResultWarehouses list, replacing any previous list.
        /// </summary>
        private void getWarehousesThread()
        {
            // The event is set on every exit path, including this early return, so a thread
            // waiting on syncEventgetWarehouses is not left blocked by this method.
            if (connectionBuilder == null)
            {
                DefaultLogger.Log("SubiektNexoPlugin: Nie odczytano właściwości w app.config/connectionString PrivovioSerwisu !");
                syncEventgetWarehouses.Set();
                return;
            }

            try
            {
                // The query runs once, at ToList, and the loop below works on the in-memory list.
                var list = (from m in UruchomSfere().PodajObiektTypu<IMagazyny>().Dane.Wszystkie()
                            select new { Id = m.Id, Name = m.Nazwa }).ToList();
                DefaultLogger.Log($"SubiektNexoPlugin Sfera: Pobrano {list.Count} magazynów");
                ThreadProcResultWarehouses = new List<PrivovioWarehouse>();
                foreach (var w in list)
                {
                    ThreadProcResultWarehouses.Add(new PrivovioWarehouse
                    {
                        Id = w.Id.ToString(),
                        Name = w.Name
                    });
                }
                // The flag is set before the event, so the waiter sees it as soon as it is
                // released.
                ThreadProcWarehouseResult = true;
                syncEventgetWarehouses.Set();
            }
            catch (Exception ex)
            {
                DefaultLogger.LogException(ex, "SubiektNexo: getWarehousesThread()");
                syncEventgetWarehouses.Set();
            }
        }

        /// <summary>
        /// Reads ThreadProcContractorsParamKey (NAME, SYMBOL or NIP) and
        /// ThreadProcContractorsParamIn as inputs, and an empty search text returns every active
        /// contractor.
        /// </summary>
        private void getContractorsThread()
        {
            if (connectionBuilder == null)
            {
                DefaultLogger.Log("SubiektNexoPlugin sfera: Nie odczytano właściwości w app.config/connectionString PrivovioSerwisu !");
                syncEventgetContractors.Set();
                return;
            }

            try
            {
                // Only entities flagged Kontrahent are considered, and each branch below also
                // requires Aktywny.
                var contractors = UruchomSfere().PodajObiektTypu<IPodmioty>().Dane.Wszystkie().Where((Podmiot k) => k.Kontrahent);
                IQueryable<Podmiot> iQueryable = null;
                if (ThreadProcContractorsParamIn != "")
                {
                    switch (ThreadProcContractorsParamKey)
                    {
                        case "NAME":
                            // Name and symbol are matched as case-insensitive substrings by
                            // upper-casing both sides.
                            iQueryable = contractors.Where((Podmiot c) => c.Aktywny && c.NazwaSkrocona.ToUpper().Contains(ThreadProcContractorsParamIn.ToUpper()));
                            break;
                        case "SYMBOL":
                            iQueryable = contractors.Where((Podmiot c) => c.Aktywny && c.Sygnatura.PelnaSygnatura.ToUpper().Contains(ThreadProcContractorsParamIn.ToUpper()));
                            break;
                        case "NIP":
                            // Unlike NAME and SYMBOL, the tax number is matched only as a prefix
                            // and without upper-casing.
                            iQueryable = contractors.Where((Podmiot c) => c.Aktywny && c.NIP.StartsWith(ThreadProcContractorsParamIn));
                            break;
                    }
                }
                else
                {
                    iQueryable = contractors.Where((Podmiot c) => c.Aktywny);
                }
                // The address is joined as town, a space, postal code, then "ul." and street, with
                // no separator before "ul.". The ordering by Name here is replaced by the final
                // sort below.
                var list = (from c in iQueryable
                            select new
                            {
                                ContractorIdInWarehouse = c.Id,
                                Name = c.NazwaSkrocona,
                                Symbol = c.Sygnatura.PelnaSygnatura,
                                NIP = c.NIP,
                                Address = c.AdresPodstawowy.Szczegoly.Miejscowosc + " " + c.AdresPodstawowy.Szczegoly.KodPocztowy + "ul." + c.AdresPodstawowy.Szczegoly.Ulica
                            } into n
                            orderby n.Name
                            select n).ToList();
                DefaultLogger.Log($"SubiektNexoPlugin Sfera: Pobrano {list.Count} kontrahentów");
                // Ranking applies only to non-empty NAME or SYMBOL searches, so flag is false for
                // NIP and for an empty search.
                var flag = (ThreadProcContractorsParamKey == "NAME" || ThreadProcContractorsParamKey == "SYMBOL") && ThreadProcContractorsParamIn != "";
                ThreadProcResultContractors = new List<PrivovioContractor>();
                foreach (var contractor in list)
                {
                    // Idx is the 1-based position of the first case-insensitive match in the
                    // searched field, or 0 when flag is false. For example, searching "AB" in the
                    // name "XABC" gives IndexOf 1, so Idx is 2.
                    ThreadProcResultContractors.Add(new PrivovioContractor
                    {
                        Idx = (flag ? ((!(ThreadProcContractorsParamKey == "NAME")) ? contractor.Symbol.ToUpper().IndexOf(ThreadProcContractorsParamIn.ToUpper()) : contractor.Name.ToUpper().IndexOf(ThreadProcContractorsParamIn.ToUpper())) : (-1)) + 1,
                        ContractorIdInWarehouse = contractor.ContractorIdInWarehouse.ToString(),
                        Name = contractor.Name,
                        Symbol = contractor.Symbol,
                        NIP = contractor.NIP,
                        Address = contractor.Address
                    });
                }
                // Ranked searches order by Idx and then by the searched field, so entries starting
                // with the text (Idx 1) come first; otherwise the list is ordered by Name.
                ThreadProcResultContractors = (flag ? ((!(ThreadProcContractorsParamKey == "NAME")) ? ThreadProcResultContractors.OrderBy((PrivovioContractor k) => k.Idx).ThenBy((PrivovioContractor n) => n.Symbol).ToList() : ThreadProcResultContractors.OrderBy((PrivovioContractor k) => k.Idx).ThenBy((PrivovioContractor n) => n.Name).ToList()) : ThreadProcResultContractors.OrderBy((PrivovioContractor n) => n.Name).ToList());
                DefaultLogger.Log($"SubiektNexoPlugin Sfera: Wysłało {ThreadProcResultContractors.Count} kontrahentów");
                // As with warehouses, the flag is set before the waiter is released.
                ThreadProcContractorsResult = true;
                syncEventgetContractors.Set();
            }
            catch (Exception ex)
            {
                // The event is still set so the waiting caller resumes, but
                // ThreadProcContractorsResult is not set to true on this path.
                DefaultLogger.LogException(ex, "SubiektNexo: getContractorsThread()");
                syncEventgetContractors.Set();
            }
        }
    }
}
