/*
 * Records an incoming document in the database as a linked trade document and warehouse document,
 * with one position per product, through a chain of stored procedures on the shared sqlConn, using
 * the shared companyId and userLoginId. goFZ first reads the type settings through getIdTypu and
 * then opens one transaction. Inside it, the steps run in a fixed order: create the trade header,
 * mark its type, read the warehouse numbering, create the warehouse document, resolve every
 * barcode, post the positions, read the trade numbering, sum, confirm and settle. Any exception
 * rolls the transaction back, and the method returns false with the error text in the out message.
 */
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Privovio.WaproMagPlugin {
    public partial class WaproMagPlugin : IBasePlugin, IWarehousePlugin {

        /// <summary>
        /// Returns true only when the last settlement step has run. The out string s always
        /// receives a status text. Of ts, only the whole-day count is used, so a span of 2 days 23
        /// hours counts as 2.
        /// </summary>
        private bool goFZ(PrivovioDocument doc, TimeSpan ts, out string s) {
            bool r = false;
            s = "";
            Logger.DefaultLogger.Log($"WaproMagPlugin: procedura tworzenia dokumentu FZ na magazynie {doc.WarehouseId}");

            // Only the first tuple of each lookup is used: Item1 as the type id, Item2 as the
            // pricing name and Item3 as the net/gross name.
            var lsi1 = getIdTypu("MAG", "PZ");
            var lsi2 = getIdTypu("HAN", "FZ");
            // Returns before any transaction is opened. In this case s holds only the appended
            // service note and no database row is written.
            if (lsi1.Count == 0 || lsi2.Count == 0) {
                s += $" Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }

            // Declared outside the try so the catch can roll back. It is still null if the failure
            // happens before BeginTransaction.
            SqlTransaction tran = null;
            try {
                int id_mag_typu = lsi1.First().Item1;
                int id_han_typu = lsi2.First().Item1;
                // 'S' is chosen only when Item2 equals exactly "Sprzedaży". Every other value,
                // null included, gives 'Z'.
                char wycena = lsi1.First().Item2 == "Sprzedaży" ? 'S' : 'Z';
                // Any value other than exactly "Netto" or "Brutto" falls back to "Netto". For
                // example, "netto" in lower case becomes "Netto" and "Brutto" stays as it is. This
                // value is used when summing and confirming the trade document.
                string hn = lsi2.First().Item3 != "Netto" && lsi2.First().Item3 != "Brutto" ? "Netto" : lsi2.First().Item3;
                // The same fallback is applied to the warehouse type. The result goes only to the
                // warehouse document procedure.
                string pn = lsi1.First().Item3 != "Netto" && lsi1.First().Item3 != "Brutto" ? "Netto" : lsi1.First().Item3;

                // One command object is reused for every statement. Each step clears the
                // parameters and sets the command type and text again, because stale parameters
                // would otherwise be sent to the next procedure.
                using (SqlCommand cmd = new SqlCommand()) {
                    cmd.Connection = sqlConn;
                    // Every later statement runs in this transaction through cmd.Transaction.
                    // BeginTransaction throws if sqlConn is not open, and the catch below handles
                    // that.
                    tran = sqlConn.BeginTransaction();
                    cmd.Transaction = tran;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // The scalar result is the id of the new trade document. It is passed to every
                    // later step as @id_dok_hand or @id_dok_handl.
                    cmd.CommandText = "JL_DodajParagon_Pre";
                    cmd.Parameters.AddWithValue("@id_sesji", userLoginId);
                    cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                    cmd.Parameters.AddWithValue("@id_firmy", companyId);
                    // The same value, ts.Days + 36163, is passed to every date parameter in this
                    // method, so all dates on both documents match.
                    cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                    cmd.Parameters.AddWithValue("@id_kontrahenta", doc.ContractorId);
                    cmd.Parameters.AddWithValue("@id_typu", id_han_typu);
                    cmd.Parameters.AddWithValue("@miejsce", "mobile");
                    var resInt = cmd.ExecuteScalar();
                    // When the result is null, none of the later steps run, but the transaction is
                    // still committed below. r stays false, so the method reports that no document
                    // was created.
                    if (resInt != null) {
                        Logger.DefaultLogger.Log($"WaproMagPlugin: Utworzono id_dok_hand {resInt}");
                        cmd.Parameters.Clear();
                        cmd.CommandType = System.Data.CommandType.Text;
                        // Marks the new trade row with type 'z'. The same letter is passed later
                        // as @rodzaj_dok when summing and confirming.
                        cmd.CommandText = "update [dbo].[DOKUMENT_HANDLOWY] set TYP_DOKUMENTU = 'z' where ID_DOKUMENTU_HANDLOWEGO=@id_dok_hand";
                        cmd.Parameters.AddWithValue("@id_dok_hand", resInt);
                        // A count of zero only skips the log line and is not treated as an error.
                        int m = cmd.ExecuteNonQuery();
                        if (m > 0) {
                            Logger.DefaultLogger.Log($"WaproMagPlugin: id_dok_hand jako 'z' - {m}x");
                        }
                        cmd.Parameters.Clear();
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        // Numbering settings for the warehouse document: @dokument 1 with the
                        // warehouse type id. The same procedure is called again later with 4 and
                        // the trade type id.
                        cmd.CommandText = "JL_PobierzFormatNumeracji_Server";
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@dokument", 1);
                        cmd.Parameters.AddWithValue("@id_typu", id_mag_typu);
                        cmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                        // Output parameters must be added with direction Output before execution.
                        // Their values can be read only after ExecuteNonQuery.
                        var paramOut1 = cmd.Parameters.Add("@format_num", System.Data.SqlDbType.VarChar, 50);
                        paramOut1.Direction = System.Data.ParameterDirection.Output;
                        var paramOut2 = cmd.Parameters.Add("@okresnumeracji", System.Data.SqlDbType.TinyInt);
                        paramOut2.Direction = System.Data.ParameterDirection.Output;
                        var paramOut3 = cmd.Parameters.Add("@Parametr1", System.Data.SqlDbType.TinyInt);
                        paramOut3.Direction = System.Data.ParameterDirection.Output;
                        var paramOut4 = cmd.Parameters.Add("@Parametr2", System.Data.SqlDbType.TinyInt);
                        paramOut4.Direction = System.Data.ParameterDirection.Output;

                        cmd.ExecuteNonQuery();

                        string forNum = paramOut1.Value.ToString();
                        // If the procedure leaves a TinyInt output unset, its value is DBNull.
                        // Convert.ToInt16 then throws, and the whole transaction is rolled back.
                        int okrNum = Convert.ToInt16(paramOut2.Value);
                        // par1 decides whether the number is automatic. par2 is passed on as
                        // @num_niezalezny.
                        int par1 = Convert.ToInt16(paramOut3.Value);
                        int par2 = Convert.ToInt16(paramOut4.Value);

                        // dokument magazynowy
                        cmd.Parameters.Clear();
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        // Creates the warehouse document linked to the trade document resInt.
                        // @przychod 1 and @rozchod 0 are fixed here.
                        cmd.CommandText = "JL_DodajWTleDokumentMagazynowy";
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@id_dok_handl", resInt);
                        cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                        cmd.Parameters.AddWithValue("@id_typu", id_mag_typu);
                        cmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                        cmd.Parameters.AddWithValue("@przychod", 1);
                        cmd.Parameters.AddWithValue("@rozchod", 0);
                        cmd.Parameters.AddWithValue("@rodzaj", "PZ");
                        cmd.Parameters.AddWithValue("@wycena", wycena);
                        cmd.Parameters.AddWithValue("@brutto_netto", pn);
                        cmd.Parameters.AddWithValue("@id_uzy", userLoginId);
                        cmd.Parameters.AddWithValue("@num_format", forNum);
                        cmd.Parameters.AddWithValue("@num_okresnumeracji", okrNum);
                        cmd.Parameters.AddWithValue("@num_niezalezny", par2);
                        cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                        // Only the value 1 sends the literal "<auto>". Any other value sends
                        // doc.Number as the number.
                        if (par1 == 1) {
                            cmd.Parameters.AddWithValue("@numer_dh", "<auto>");
                        }
                        else {
                            cmd.Parameters.AddWithValue("@numer_dh", doc.Number);
                        }
                        cmd.Parameters.AddWithValue("@marzowy", 0);
                        cmd.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");
                        // The scalar is the id of the warehouse document. If it is null, the
                        // positions, sum, confirmation and settlement are all skipped, while the
                        // trade header and the type update are still committed.
                        var resPZDokMag = cmd.ExecuteScalar();
                        if (resPZDokMag != null) {
                            Logger.DefaultLogger.Log($"WaproMagPlugin: Utworzono id_dok_mag {resPZDokMag}");
                            cmd.Parameters.Clear();
                            cmd.CommandType = System.Data.CommandType.Text;
                            // Item1 is the article id, Item2 the quantity, Item3 the unit, Item4
                            // the net price, Item5 the gross price, Item6 the VAT code and Item7
                            // the article kind. All products are resolved first, so an unknown
                            // barcode throws before any position is posted.
                            List<Tuple<int, decimal, string, decimal, decimal, string, char>> poz = new List<Tuple<int, decimal, string, decimal, decimal, string, char>>();
                            // Each product is resolved to an article in this warehouse by barcode.
                            // A null barcode is sent as DBNull, which matches no row, so the
                            // document is not created.
                            foreach (var ntm in doc.PrivovioProducts) {
                                // Reset for each product, so an id from the previous product never
                                // carries over.
                                int artid = 0;
                                // The default stays only when no row is read, and that case
                                // throws. If the row's RODZAJ is NULL, ToString gives "" and
                                // rodzaj_art[0] throws, which rolls everything back.
                                string rodzaj_art = "T";
                                bool found = false;
                                cmd.Parameters.Clear();
                                // The left join can return a row with a NULL article id. In that
                                // case TryParse fails, the id is logged, and the document is not
                                // created.
                                cmd.CommandText = "select top 1 a.ID_ARTYKULU, a.RODZAJ from KOD_KRESKOWY kk left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU where kk.KOD_KRESKOWY=@kod_kreskowy and kk.ID_MAGAZYNU = @id_magazynu";
                                // The cast to object lets ?? combine a string with DBNull.Value.
                                cmd.Parameters.AddWithValue("@kod_kreskowy", (object)ntm.Barcode ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);
                                // The reader is disposed before the next command runs on the same
                                // connection. Without that, the next Execute call would fail while
                                // a reader is still open.
                                using (var sqlReader = cmd.ExecuteReader()) {
                                    // The query has top 1 and no ORDER BY. If one barcode appears
                                    // twice in the same warehouse, whichever row the server
                                    // returns first is used.
                                    if (sqlReader.Read()) {
                                        var x = sqlReader["ID_ARTYKULU"].ToString();
                                        rodzaj_art = sqlReader["RODZAJ"].ToString();
                                        if (int.TryParse(x, out artid)) {
                                            found = true;
                                        }
                                        else {
                                            Logger.DefaultLogger.Log($"WaproMagPlugin: artId:{x} error.");
                                        }
                                    }
                                }
                                if (found) {
                                    // Only the gross unit price is rounded, to two places with
                                    // decimal.Round's default banker's rounding. For example,
                                    // price 9.99 with Vat 8 gives 9.99 + 0.7992 = 10.7892, which
                                    // becomes 10.79. The VAT code is the truncated integer, so 23
                                    // gives "23" and 5.5 gives "5".
                                    poz.Add(new Tuple<int, decimal, string, decimal, decimal, string, char>(artid, ntm.Quantity, ntm.Jm, ntm.Price, decimal.Round(ntm.Price + ntm.Price * ntm.Vat / 100, 2), ((int)ntm.Vat).ToString(), rodzaj_art[0]));
                                }
                                else {
                                    Logger.DefaultLogger.Log($"WaproMagPlugin: brak produktu o kodzie kreskowym {ntm.Barcode}");
                                    // Throwing sends control to the catch. The transaction is
                                    // rolled back, and this text ends up in s.
                                    throw new Exception($"brak produktu o kodzie kreskowym {ntm.Barcode}");
                                }
                            }
                            // The totals are sums of quantity times unit price and are not rounded
                            // again. For example, 3 units at a gross price of 12.30 add 36.90 to
                            // tot_grs.
                            decimal tot_net = 0, tot_grs = 0;
                            foreach (var poza in poz) {
                                tot_net += poza.Item2 * poza.Item4;
                                tot_grs += poza.Item2 * poza.Item5;
                                cmd.Parameters.Clear();
                                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                                // Posts one position with fixed settings. @przelicznik 1 means the
                                // quantity is taken as given in the product's unit.
                                cmd.CommandText = "JL_ZatwierdzPozycje";
                                cmd.Parameters.AddWithValue("@id_dok_mag", resPZDokMag);
                                cmd.Parameters.AddWithValue("@id_dok_handl", resInt);
                                cmd.Parameters.AddWithValue("@id_art", poza.Item1);
                                cmd.Parameters.AddWithValue("@rodzaj_poz", 'P');
                                cmd.Parameters.AddWithValue("@rodzaj_art", poza.Item7);
                                cmd.Parameters.AddWithValue("@jednostka", poza.Item3);
                                cmd.Parameters.AddWithValue("@przelicznik", 1);
                                cmd.Parameters.AddWithValue("@ilosc", poza.Item2);
                                cmd.Parameters.AddWithValue("@kodVAT", poza.Item6);
                                cmd.Parameters.AddWithValue("@cena_netto", poza.Item4);
                                cmd.Parameters.AddWithValue("@cena_brutto", poza.Item5);
                                cmd.Parameters.AddWithValue("@cena_netto_wal", 0);
                                cmd.Parameters.AddWithValue("@cena_brutto_wal", 0);
                                cmd.Parameters.AddWithValue("@rabat", 0);
                                cmd.Parameters.AddWithValue("@znak", 2);
                                cmd.Parameters.AddWithValue("@rabat2", 0);
                                cmd.Parameters.AddWithValue("@znak2", 2);
                                cmd.Parameters.AddWithValue("@fifo_lifo", "FIFO");
                                cmd.Parameters.AddWithValue("@ostrzegaj_stan_zero", 0);
                                cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                                cmd.Parameters.AddWithValue("@wycena", wycena);
                                cmd.Parameters.AddWithValue("@op_wydano", 0);
                                cmd.Parameters.AddWithValue("@op_przyjeto", 0);
                                cmd.Parameters.AddWithValue("@nr_paczki", "");
                                cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                                cmd.Parameters.AddWithValue("@id_poz_dostawy", 0);
                                cmd.Parameters.AddWithValue("@zn_ceny", 'k');
                                cmd.Parameters.AddWithValue("@czb_marza", 0);
                                cmd.Parameters.AddWithValue("@nr_serii_we", "");
                                cmd.Parameters.AddWithValue("@data_waznosci_we", 0);
                                // A null result is only logged. The loop continues, and the
                                // document is still confirmed with totals that include this
                                // position.
                                var resPDM = cmd.ExecuteScalar();
                                if (resPDM != null) {
                                    Logger.DefaultLogger.Log($"WaproMagPlugin: Utworzono id_poz_dok_mag {resPDM} dla produktu {poza.Item1}");
                                }
                                else {
                                    Logger.DefaultLogger.Log($"WaproMagPlugin: Nie utworzono id_poz_dok_mag dla produktu {poza.Item1}");
                                }
                            }

                            //format numeracji
                            cmd.Parameters.Clear();
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            // Second numbering read, this time for the trade document, with
                            // @dokument 4 and the trade type id.
                            cmd.CommandText = "JL_PobierzFormatNumeracji_Server";
                            cmd.Parameters.AddWithValue("@id_firmy", companyId);
                            cmd.Parameters.AddWithValue("@dokument", 4);
                            cmd.Parameters.AddWithValue("@id_typu", id_han_typu);
                            cmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                            var paramOut1a = cmd.Parameters.Add("@format_num", System.Data.SqlDbType.VarChar, 50);
                            paramOut1a.Direction = System.Data.ParameterDirection.Output;
                            var paramOut2a = cmd.Parameters.Add("@okresnumeracji", System.Data.SqlDbType.TinyInt);
                            paramOut2a.Direction = System.Data.ParameterDirection.Output;
                            var paramOut3a = cmd.Parameters.Add("@Parametr1", System.Data.SqlDbType.TinyInt);
                            paramOut3a.Direction = System.Data.ParameterDirection.Output;
                            var paramOut4a = cmd.Parameters.Add("@Parametr2", System.Data.SqlDbType.TinyInt);
                            paramOut4a.Direction = System.Data.ParameterDirection.Output;

                            // Reads the outputs in the same way as the first numbering call,
                            // including the DBNull case.
                            cmd.ExecuteNonQuery();

                            string forNum2 = paramOut1a.Value.ToString();
                            int okrNum2 = Convert.ToInt16(paramOut2a.Value);
                            int par1b2 = Convert.ToInt16(paramOut3a.Value);
                            int par2b2 = Convert.ToInt16(paramOut4a.Value);

                            cmd.Parameters.Clear();
                            // The command type is still StoredProcedure from the numbering call,
                            // so only the text and parameters change here.
                            cmd.CommandText = "JL_SumujDokumentHandlowy";
                            cmd.Parameters.AddWithValue("@id_dok_handl", resInt);
                            cmd.Parameters.AddWithValue("@rodzaj_dok", 'z');
                            cmd.Parameters.AddWithValue("@brutto_netto", hn);
                            cmd.Parameters.AddWithValue("@nr_filtra", 0);
                            cmd.ExecuteScalar();

                            cmd.Parameters.Clear();
                            // Confirms the trade document with its numbering and the locally
                            // computed totals. par1b2 both chooses between "<auto>" and doc.Number
                            // and is passed again as @num_auto.
                            cmd.CommandText = "JL_ZatwierdzDokumentHandlowy";
                            cmd.Parameters.AddWithValue("@id_dok_handl", resInt);
                            cmd.Parameters.AddWithValue("@id_typu", id_han_typu);
                            if (par1b2 == 1) {
                                cmd.Parameters.AddWithValue("@numer", "<auto>");
                            }
                            else {
                                cmd.Parameters.AddWithValue("@numer", doc.Number);
                            }
                            cmd.Parameters.AddWithValue("@num_format", forNum2);
                            cmd.Parameters.AddWithValue("@num_okresnumeracji", okrNum2);
                            cmd.Parameters.AddWithValue("@num_auto", par1b2);
                            cmd.Parameters.AddWithValue("@num_niezalezna", par2b2);
                            cmd.Parameters.AddWithValue("@id_firmy", companyId);
                            cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                            // The payment form is fixed, and the payment due date equals the issue
                            // date.
                            cmd.Parameters.AddWithValue("@forma_platnosci", "gotówka");
                            cmd.Parameters.AddWithValue("@miejsce", "mobile");
                            cmd.Parameters.AddWithValue("@data_wplywu", ts.Days + 36163);
                            cmd.Parameters.AddWithValue("@data_wystawienia", ts.Days + 36163);
                            cmd.Parameters.AddWithValue("@data_sprzedazy", ts.Days + 36163);
                            cmd.Parameters.AddWithValue("@id_kontrahenta", doc.ContractorId);
                            cmd.Parameters.AddWithValue("@id_platnika", doc.ContractorId);
                            cmd.Parameters.AddWithValue("@odebral", "");
                            cmd.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");
                            cmd.Parameters.AddWithValue("@rabat", 0);
                            cmd.Parameters.AddWithValue("@znak", 2);
                            cmd.Parameters.AddWithValue("@termin_plat", ts.Days + 36163);
                            cmd.Parameters.AddWithValue("@zaliczka", 0);
                            cmd.Parameters.AddWithValue("@wplata_biezaca", 0);
                            cmd.Parameters.AddWithValue("@wplata_biezaca_wal", 0);
                            cmd.Parameters.AddWithValue("@wartosc_netto", tot_net);
                            cmd.Parameters.AddWithValue("@znak_wn", 2);
                            cmd.Parameters.AddWithValue("@wartosc_brutto", tot_grs);
                            cmd.Parameters.AddWithValue("@dok_wal", 0);
                            cmd.Parameters.AddWithValue("@sym_wal", "");
                            cmd.Parameters.AddWithValue("@przelicznik_wal", 0);
                            cmd.Parameters.AddWithValue("@data_kursu_wal", 0);
                            cmd.Parameters.AddWithValue("@wartosc_netto_wal", 0);
                            cmd.Parameters.AddWithValue("@wartosc_brutto_wal", 0);
                            cmd.Parameters.AddWithValue("@rodzaj_dok", 'z');
                            cmd.Parameters.AddWithValue("@brutto_netto", hn);
                            cmd.Parameters.AddWithValue("@fifo_lifo", "");
                            cmd.Parameters.AddWithValue("@przeliczaj_ceny", 0);
                            cmd.Parameters.AddWithValue("@id_dok_korygowanego", 0);
                            cmd.Parameters.AddWithValue("@fiskalny_ok", 0);
                            cmd.Parameters.AddWithValue("@id_kasy", 1);
                            cmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                            cmd.Parameters.AddWithValue("@id_pracownika", 1);
                            cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                            cmd.Parameters.AddWithValue("@id_rachunku", 0);
                            cmd.Parameters.AddWithValue("@potwierdzony_ue", 1);
                            cmd.Parameters.AddWithValue("@trojstronny_ue", 0);
                            cmd.Parameters.AddWithValue("@id_fzal_org", 0);
                            cmd.Parameters.AddWithValue("@uproszczony", 0);
                            cmd.Parameters.AddWithValue("@zaliczka_odroczona", 0);
                            cmd.Parameters.AddWithValue("@data_otrzymania", ts.Days + 36163);
                            cmd.ExecuteScalar();

                            cmd.Parameters.Clear();
                            // Final step: generates the settlement with no current payment, using
                            // the same till and employee ids as the confirmation.
                            cmd.CommandText = "AP_GenerujRozliczenieDokumentuHandlowego";
                            cmd.Parameters.AddWithValue("@id_firmy", companyId);
                            cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                            cmd.Parameters.AddWithValue("@id_dok_handl", resInt);
                            cmd.Parameters.AddWithValue("@wplata_biezaca", 0);
                            cmd.Parameters.AddWithValue("@sym_wal", "");
                            cmd.Parameters.AddWithValue("@zaliczka", 0);
                            cmd.Parameters.AddWithValue("@id_kasy", 1);
                            cmd.Parameters.AddWithValue("@id_rachunku", 0);
                            cmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                            cmd.Parameters.AddWithValue("@id_pracownika", 1);
                            cmd.Parameters.AddWithValue("@znak_wn", 2);
                            cmd.ExecuteScalar();
                            // This is the only place r becomes true, after every procedure in the
                            // chain has returned.
                            r = true;
                        }
                    }
                }
                // Reached also when an earlier procedure returned null. In that case the rows
                // written so far are committed even though r is false.
                tran.Commit();
            }
            catch (Exception ex) {
                // A failing rollback is swallowed so that the message reported is the one from the
                // original exception.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                // Overwrites any earlier text in s and returns false, even if r had already been
                // set.
                s = $"nie utworzono dokumentu {doc.DocType}: {ex.Message}";
                return false;
            }
            // On success s names the document type. When a step returned null and was skipped, s
            // reports that nothing was created.
            s = r ? $"utworzono dokument {doc.DocType}" : $"nie utworzono dokumentu {doc.DocType}";
            return r;
        }
    }
}
