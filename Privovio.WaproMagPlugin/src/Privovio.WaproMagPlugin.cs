/*
 * Creates a trade document and its linked warehouse issue document from a mobile document, writing
 * both through stored procedures on the shared sqlConn. getIdTypu reads a document type's id,
 * wycena and sumowanie settings from the type tables by signature. goFS reads these settings
 * before it opens a transaction. Inside that transaction it creates the trade header and the
 * warehouse header, adds one position per product, sums and approves the trade document and
 * generates its settlement. An exception from any of these steps rolls the transaction back.
 * checkIdTypu separately reports which of the given type ids are missing for companyId and returns
 * an empty string when all of them exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privovio.CommonLib;
using Privovio.Model;
using System.Data.SqlClient;
using System.Data;

namespace Privovio.WaproMagPlugin
{
    [PluginName("WaproMag")]
    public partial class WaproMagPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Returns an empty string when the warehouse type exists for companyId and, if a trade
        /// type was given, that type exists too. Otherwise it returns one message per missing id,
        /// joined together: "Brak id_typu=5 dok.mag. Brak id_typu=9 dok.hand. " when neither
        /// exists.
        /// </summary>
        private string checkIdTypu(int idTypuDokMag, int idTypuDokHan)
        {
            string txt = "";
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.Text;
                    // count(*) comes back as an int, so the cast is exact; a count of zero means
                    // the type id is not defined for this company.
                    cmd.CommandText = String.Format("select count(*) as ok from TYP_DOKUMENTU_MAGAZYNOWEGO where id_typu = {0} and ID_FIRMY = {1} ", idTypuDokMag, companyId);
                    if ((int)cmd.ExecuteScalar() == 0)
                    {                       
                            txt = String.Format("Brak id_typu={0} dok.mag. ", idTypuDokMag);                        
                    }

                    // A trade type id of zero or less skips the second check, so a warehouse type
                    // can be validated on its own.
                    if (idTypuDokHan > 0)
                    {
                        // The same command is reused; only its text changes, and neither query
                        // binds parameters.
                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = String.Format("select count(*) as ok from TYP_DOKUMENTU_HANDLOWEGO where id_typu = {0} and ID_FIRMY = {1} ", idTypuDokHan, companyId);
                        if ((int)cmd.ExecuteScalar() == 0)
                        {
                            txt += String.Format("Brak id_typu={0} dok.hand. ", idTypuDokHan);
                        }

                    }
                }

                return txt;
            }
            catch (Exception ex)
            {
                // A failing query does not throw to the caller; its message is appended to what
                // was collected so far, so a non-empty result can mean either missing ids or a
                // database error.
                txt += ex.Message;
                return txt;
            }
        }

        
        /// <summary>
        /// Returns a list of zero or one tuple (id, wycena, sumowanie) for the first type row whose
        /// SYGNATURA matches for companyId. dok "MAG" selects the warehouse type table; any other
        /// value selects the trade type table, which is queried without WYCENA, so Item2 stays
        /// empty there.
        /// </summary>
        private List<Tuple<int, string, string>> getIdTypu(string dok, string sygnatura)
        {
            List<Tuple<int, string, string>> res = new List<Tuple<int, string, string>> { };
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.Text;
                    
                    // companyId is formatted into the text, while the signature is bound as the
                    // @sygnatura parameter.
                    string cmdString = dok == "MAG" ? String.Format("select top 1 ID_TYPU, WYCENA, SUMOWANIE from TYP_DOKUMENTU_MAGAZYNOWEGO where SYGNATURA = @sygnatura and ID_FIRMY = {0} ", companyId) :
                        String.Format("select top 1 ID_TYPU, SUMOWANIE from TYP_DOKUMENTU_HANDLOWEGO where SYGNATURA = @sygnatura and ID_FIRMY = {0} ", companyId);

                    cmd.CommandText = cmdString;
                    // A null signature is sent as an empty string, not as a null parameter value.
                    cmd.Parameters.AddWithValue("@sygnatura", (object)sygnatura ?? string.Empty);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read; when no row matches, the list stays empty
                        // and callers treat that as an unknown type.
                        if (reader.Read())
                        {
                            string _idTypu = reader["ID_TYPU"].ToString();
                            string _sumowanie = reader["SUMOWANIE"].ToString(); //string.Empty: nic nie wybrano, "Netto", "Brutto"
                            string _wycena = "";

                            int idTypu = 0;
                            // A NULL ID_TYPU becomes an empty string and fails this parse, so the
                            // row is logged and dropped rather than returned with id 0.
                            if (int.TryParse(_idTypu, out idTypu))
                            {
                                if (dok == "MAG")
                                    _wycena = reader["WYCENA"].ToString(); //string.Empty: bez pobrania, "Zakupu", "Sprzedazy"

                                res.Add(new Tuple<int, string, string>(idTypu, _wycena, _sumowanie));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: Id_Typu:{0} error dla dokumentu {1}", _idTypu, cmdString));
                            }
                        }
                    }
                    
                }

                return res;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; the caller sees only an empty list, the same
                // as for an unmatched signature.
                Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: Błąd Id_Typu: {0}", ex.Message));
                return res;
            }
        }


        /// <summary>
        /// Builds the trade and warehouse documents for doc. Returns true only when every step ran
        /// and nothing threw; s receives a message describing the outcome in every case. ts
        /// supplies the day count behind every date parameter.
        /// </summary>
        private bool goFS(PrivovioDocument doc, TimeSpan ts, out string s)
        {
            bool ok = false;
            s = "";
            Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: procedura tworzenia dokumentu FS na magazynie {0}", doc.WarehouseId));

            // The type lookups run before the transaction starts. Their commands carry no
            // transaction, and SqlClient refuses such commands on a connection with a pending
            // local transaction.
            var dataMag = getIdTypu("MAG", "WZ");
            var dataHan = getIdTypu("HAN", "FV");
            // If either signature has no type, the method stops here without writing anything. s
            // is still empty at this point, so it becomes just the service notice with a leading
            // space.
            if (dataMag.Count == 0 || dataHan.Count == 0)
            {
                s = s + " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }

            // tran stays null until BeginTransaction succeeds, so the catch only rolls back a
            // transaction that was actually opened.
            SqlTransaction tran = null;
            try
            {
                int idTypuDokMag = dataMag.First().Item1;
                int idTypuDokHan = dataHan.First().Item1;
                // Any wycena other than "Zakupu", including the empty value, is sent as 'S'.
                char wycenaMag = dataMag.First().Item2 == "Zakupu" ? 'Z' : 'S';
                string wycenaHan = dataHan.First().Item3 != "Netto" && dataHan.First().Item3 != "Brutto" ? "Brutto" : dataHan.First().Item3; //string.Empty: nic nie wybrano, "Netto", "Brutto"
                // This uses the same fallback as the trade sumowanie: anything other than "Netto"
                // or "Brutto" is treated as "Brutto".
                string wycenaMag2 = dataMag.First().Item3 != "Netto" && dataMag.First().Item3 != "Brutto" ? "Brutto" : dataMag.First().Item3;

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;
                    // Every command in this method runs through cmd, and cmd is bound to this
                    // transaction, so all the writes below are committed or rolled back together.
                    tran = sqlConn.BeginTransaction();
                    cmd.Transaction = tran;
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Creates the trade document header. The scalar result is the new trade
                    // document id; tmp keeps it, and every later step passes it as @id_dok_handl.
                    cmd.CommandText = "JL_DodajParagon_Pre";
                    cmd.Parameters.AddWithValue("@id_sesji", userLoginId);
                    cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                    cmd.Parameters.AddWithValue("@id_firmy", companyId);
                    // Every date parameter in this method is the same value, ts.Days + 36163; for
                    // example, ts.Days = 100 sends 36263.
                    cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                    cmd.Parameters.AddWithValue("@id_kontrahenta", doc.ContractorId);
                    cmd.Parameters.AddWithValue("@id_typu", idTypuDokHan);
                    cmd.Parameters.AddWithValue("@miejsce", "mobile");
                    Object tmp = cmd.ExecuteScalar();
                    if (tmp != null)
                    {
                        Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: Utworzono id_dok_hand {0}", tmp));

                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Fetches the numbering settings for the warehouse type with @dokument 1;
                        // the four outputs feed the warehouse document call below.
                        cmd.CommandText = "JL_PobierzFormatNumeracji_Server";
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@dokument", 1);
                        cmd.Parameters.AddWithValue("@id_typu", idTypuDokMag);
                        cmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                        // Output parameters are added with explicit types and sizes, and their
                        // values are only available after ExecuteNonQuery returns.
                        SqlParameter formatNum = cmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50); formatNum.Direction = ParameterDirection.Output;
                        SqlParameter okresNum = cmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt); okresNum.Direction = ParameterDirection.Output;
                        SqlParameter parametr1 = cmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt); parametr1.Direction = ParameterDirection.Output;
                        SqlParameter parametr2 = cmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt); parametr2.Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();
                        string format_num = formatNum.Value.ToString();
                        // The tinyint outputs are read through Convert.ToInt16 and widened into
                        // int.
                        int okres_num = Convert.ToInt16(okresNum.Value);
                        int param1 = Convert.ToInt16(parametr1.Value);
                        int param2 = Convert.ToInt16(parametr2.Value);

                        cmd.Parameters.Clear();
                        // Creates the warehouse document linked to tmp as an issue, with @przychod
                        // 0 and @rozchod 1. Its scalar result is the warehouse document id, kept
                        // in tmp2.
                        cmd.CommandText = "JL_DodajWTleDokumentMagazynowy";
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@id_dok_handl", tmp);
                        cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                        cmd.Parameters.AddWithValue("@id_typu", idTypuDokMag);
                        cmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                        cmd.Parameters.AddWithValue("@przychod", 0);
                        cmd.Parameters.AddWithValue("@rozchod", 1);
                        cmd.Parameters.AddWithValue("@rodzaj", "WZ");
                        cmd.Parameters.AddWithValue("@wycena", wycenaMag);
                        cmd.Parameters.AddWithValue("@brutto_netto", wycenaMag2);
                        cmd.Parameters.AddWithValue("@id_uzy", userLoginId);
                        cmd.Parameters.AddWithValue("@num_format", format_num);
                        cmd.Parameters.AddWithValue("@num_okresnumeracji", okres_num);
                        cmd.Parameters.AddWithValue("@num_niezalezny", param2);
                        cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                        // When the first numbering flag is 1, the number is left to the procedure
                        // as "<auto>"; otherwise the mobile document's own number is used. The
                        // second flag goes to @num_niezalezny.
                        if (param1 == 1) 
                            cmd.Parameters.AddWithValue("@numer_dh", "<auto>");
                        else
                            cmd.Parameters.AddWithValue("@numer_dh", doc.Number);
                        cmd.Parameters.AddWithValue("@marzowy", 0);
                        cmd.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");

                        object tmp2 = cmd.ExecuteScalar();
                        if (tmp2 != null)
                        {
                            Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: Utworzono id_dok_mag {0}", tmp2));

                            cmd.Parameters.Clear();
                            // All barcode lookups finish before any position is written. A missing
                            // product therefore aborts the call before JL_ZatwierdzPozycje runs,
                            // and the headers already inserted are rolled back.
                            cmd.CommandType = CommandType.Text;
                            
                            List<Tuple<int, decimal, string, decimal, decimal, string, char>> poz = new List<Tuple<int, decimal, string, decimal, decimal, string, char>>() { };
                            foreach (Product prod in doc.PrivovioProducts)
                            {
                                int artId = 0;
                                string rodzaj_art = "T";
                                bool goAdd = false;

                                cmd.Parameters.Clear();
                                // The barcode must be registered for the document's warehouse.
                                // When no article row matches, the left join yields a NULL
                                // ID_ARTYKULU, which then fails the parse below.
                                cmd.CommandText = String.Format("select top 1 a.ID_ARTYKULU, a.RODZAJ from KOD_KRESKOWY kk " +
                                    "left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU " +
                                    "where kk.KOD_KRESKOWY=@kod and kk.ID_MAGAZYNU = {0}", doc.WarehouseId);
                                // A null barcode is searched for as an empty string.
                                cmd.Parameters.AddWithValue("@kod", (object)prod.Barcode ?? string.Empty);

                                using (SqlDataReader reader = cmd.ExecuteReader())
                                {
                                    if (reader.Read())
                                    {
                                        string _artId = reader["ID_ARTYKULU"].ToString();
                                        rodzaj_art = reader["RODZAJ"].ToString();
                                        if (int.TryParse(_artId, out artId))
                                        {
                                            goAdd = true;
                                        }
                                        else
                                        {
                                            Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: artId:{0} error.", _artId));
                                        }
                                    }
                                }


                                // A product whose barcode is not found is logged and stops the
                                // documents; the catch below rolls back what was written.
                                if (goAdd)
                                {
                                    // The tuple holds article id, quantity, unit, net price, gross
                                    // price, VAT code and the first character of the article kind.
                                    // The net price is the gross PriceSp divided by 1 + Vat/100
                                    // and rounded half-to-even to two places; PriceSp 123 with Vat
                                    // 23 gives 123 / 1.23 = 100.00. The VAT code is the integer
                                    // part of Vat as text, so 23 gives "23" and 8.5 gives "8".
                                    poz.Add(new Tuple<int, decimal, string, decimal, decimal, string, char>(
                                        artId, prod.Quantity, prod.Jm,
                                        Math.Round(prod.PriceSp / (decimal.One + prod.Vat / 100), 2), prod.PriceSp, ((int)prod.Vat).ToString(), rodzaj_art[0] ));
                                }
                                else
                                {
                                    Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: brak produktu o kodzie kreskowym {0}", prod.Barcode));
                                    throw new Exception(String.Format("brak produktu o kodzie kreskowym {0}", prod.Barcode));
                                }
                            }


                            // Both totals start at zero. Each position adds its quantity times the
                            // rounded net price and times the gross price; two units at 100.00 net
                            // and 123 gross give 200.00 net and 246 gross.
                            decimal wartosc_netto = new decimal();
                            decimal wartosc_brutto = new decimal();

                            foreach (Tuple<int, decimal, string, decimal, decimal, string, char> item in poz)
                            {
                                wartosc_netto = wartosc_netto + item.Item2 * item.Item4;
                                wartosc_brutto = wartosc_brutto + item.Item2 * item.Item5;


                                // Each position gets its own parameter set. Clearing first keeps
                                // names left over from the previous position or from the barcode
                                // query from being added twice.
                                cmd.Parameters.Clear();
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.CommandText = "JL_ZatwierdzPozycje";
                                // Each position is tied to both documents at once, through tmp2
                                // and tmp.
                                cmd.Parameters.AddWithValue("@id_dok_mag", tmp2);
                                cmd.Parameters.AddWithValue("@id_dok_handl", tmp);
                                cmd.Parameters.AddWithValue("@id_art", item.Item1);
                                cmd.Parameters.AddWithValue("@rodzaj_poz", 'R');
                                cmd.Parameters.AddWithValue("@rodzaj_art", item.Item7);
                                cmd.Parameters.AddWithValue("@jednostka", item.Item3);
                                cmd.Parameters.AddWithValue("@przelicznik", 1);
                                cmd.Parameters.AddWithValue("@ilosc", item.Item2);
                                cmd.Parameters.AddWithValue("@kodVAT", item.Item6);
                                cmd.Parameters.AddWithValue("@cena_netto", item.Item4);
                                cmd.Parameters.AddWithValue("@cena_brutto", item.Item5);
                                cmd.Parameters.AddWithValue("@cena_netto_wal", 0);
                                cmd.Parameters.AddWithValue("@cena_brutto_wal", 0);
                                cmd.Parameters.AddWithValue("@rabat", 0);
                                cmd.Parameters.AddWithValue("@znak", 2);
                                cmd.Parameters.AddWithValue("@rabat2", 0);
                                cmd.Parameters.AddWithValue("@znak2", 2);
                                cmd.Parameters.AddWithValue("@fifo_lifo", "FIFO");
                                cmd.Parameters.AddWithValue("@ostrzegaj_stan_zero", 0);
                                cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                                cmd.Parameters.AddWithValue("@wycena", wycenaMag);
                                cmd.Parameters.AddWithValue("@op_wydano", 0);
                                cmd.Parameters.AddWithValue("@op_przyjeto", 0);
                                cmd.Parameters.AddWithValue("@nr_paczki", "");
                                cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                                cmd.Parameters.AddWithValue("@id_poz_dostawy", 0);
                                cmd.Parameters.AddWithValue("@zn_ceny", 'g');
                                cmd.Parameters.AddWithValue("@czb_marza", 0);
                                cmd.Parameters.AddWithValue("@nr_serii_we", "");
                                cmd.Parameters.AddWithValue("@data_waznosci_we", 0);

                                // A null result is only logged; it does not stop the loop or the
                                // later summing and approval.
                                Object tmp3 = cmd.ExecuteScalar();
                                if (tmp3 != null)
                                {
                                    Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: Utworzono id_poz_dok_mag {0} dla produktu {1}", tmp3, item.Item1));
                                }
                                else
                                {
                                    Logger.DefaultLogger.Log(String.Format("WaproMagPlugin: Nie utworzono id_poz_dok_mag dla produktu {0}", item.Item1));
                                }
                            }

                            // Fetches numbering settings for the trade type with @dokument 4;
                            // these outputs decide how the trade document is numbered at approval.
                            cmd.Parameters.Clear();
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "JL_PobierzFormatNumeracji_Server";
                            cmd.Parameters.AddWithValue("@id_firmy", companyId);
                            cmd.Parameters.AddWithValue("@dokument", 4);
                            cmd.Parameters.AddWithValue("@id_typu", idTypuDokHan);
                            cmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                            SqlParameter formatNum2 = cmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50); formatNum2.Direction = ParameterDirection.Output;
                            SqlParameter okresNum2 = cmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt); okresNum2.Direction = ParameterDirection.Output;
                            SqlParameter parametr3 = cmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt); parametr3.Direction = ParameterDirection.Output;
                            SqlParameter parametr4 = cmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt); parametr4.Direction = ParameterDirection.Output;
                            cmd.ExecuteNonQuery();
                            string format_num2 = formatNum2.Value.ToString();
                            int okres_num2 = Convert.ToInt16(okresNum2.Value);
                            int param3 = Convert.ToInt16(parametr3.Value);
                            int param4 = Convert.ToInt16(parametr4.Value);
                            

                            //6: sumowanie dokumentu handlowego
                            cmd.Parameters.Clear();
                            // The trade document is summed with the same sumowanie setting,
                            // wycenaHan, that approval receives below.
                            cmd.CommandText = "JL_SumujDokumentHandlowy";
                            cmd.Parameters.AddWithValue("@id_dok_handl", tmp);
                            cmd.Parameters.AddWithValue("@rodzaj_dok", 's');
                            cmd.Parameters.AddWithValue("@brutto_netto", wycenaHan);
                            cmd.Parameters.AddWithValue("@nr_filtra", 0);
                            cmd.ExecuteScalar();

                            //7: zatwierdzanie dokumentu handlowego
                            cmd.Parameters.Clear();
                            cmd.CommandText = "JL_ZatwierdzDokumentHandlowy";
                            cmd.Parameters.AddWithValue("@id_dok_handl", tmp);
                            cmd.Parameters.AddWithValue("@id_typu", idTypuDokHan);
                            // As with the warehouse number, flag 1 sends "<auto>". The same flag
                            // is also passed as @num_auto, and the second flag as @num_niezalezna.
                            if (param3 == 1)
                                cmd.Parameters.AddWithValue("@numer", "<auto>");
                            else
                                cmd.Parameters.AddWithValue("@numer", doc.Number);
                            cmd.Parameters.AddWithValue("@num_format", format_num2);
                            cmd.Parameters.AddWithValue("@num_okresnumeracji", okres_num2);
                            cmd.Parameters.AddWithValue("@num_auto", param3);
                            cmd.Parameters.AddWithValue("@num_niezalezna", param4);
                            cmd.Parameters.AddWithValue("@id_firmy", companyId);
                            cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                            cmd.Parameters.AddWithValue("@forma_platnosci", "przelew");
                            cmd.Parameters.AddWithValue("@miejsce", "mobile");
                            // All date parameters of the approval, including the payment term, use
                            // the single day value derived from ts.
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
                            // The totals sent here come from the lines added in this call only.
                            cmd.Parameters.AddWithValue("@wartosc_netto", wartosc_netto);
                            cmd.Parameters.AddWithValue("@znak_wn", 2);
                            cmd.Parameters.AddWithValue("@wartosc_brutto", wartosc_brutto);
                            cmd.Parameters.AddWithValue("@dok_wal", 0);
                            cmd.Parameters.AddWithValue("@sym_wal", "");
                            cmd.Parameters.AddWithValue("@przelicznik_wal", 0);
                            cmd.Parameters.AddWithValue("@data_kursu_wal", 0);
                            cmd.Parameters.AddWithValue("@wartosc_netto_wal", 0);
                            cmd.Parameters.AddWithValue("@wartosc_brutto_wal", 0);
                            cmd.Parameters.AddWithValue("@rodzaj_dok", 's');
                            cmd.Parameters.AddWithValue("@brutto_netto", wycenaHan);
                            cmd.Parameters.AddWithValue("@fifo_lifo", "");
                            cmd.Parameters.AddWithValue("@przeliczaj_ceny", 0);
                            cmd.Parameters.AddWithValue("@id_dok_korygowanego", 0);
                            cmd.Parameters.AddWithValue("@fiskalny_ok", 0);
                            cmd.Parameters.AddWithValue("@id_kasy", 1);
                            cmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                            cmd.Parameters.AddWithValue("@id_pracownika", 1);
                            cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                            cmd.Parameters.AddWithValue("@id_rachunku", 1);
                            cmd.Parameters.AddWithValue("@potwierdzony_ue", 1);
                            cmd.Parameters.AddWithValue("@trojstronny_ue", 0);
                            cmd.Parameters.AddWithValue("@id_fzal_org", 0);
                            cmd.Parameters.AddWithValue("@uproszczony", 0);
                            cmd.Parameters.AddWithValue("@zaliczka_odroczona", 0);
                            cmd.Parameters.AddWithValue("@data_otrzymania", ts.Days + 36163);
                            cmd.ExecuteScalar();

                            //8: rozliczenie dokumentu handlowego
                            cmd.Parameters.Clear();
                            // Runs only after approval and passes no amounts: @wplata_biezaca and
                            // @zaliczka are both zero.
                            cmd.CommandText = "AP_GenerujRozliczenieDokumentuHandlowego";
                            cmd.Parameters.AddWithValue("@id_firmy", companyId);
                            cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                            cmd.Parameters.AddWithValue("@id_dok_handl", tmp);
                            cmd.Parameters.AddWithValue("@wplata_biezaca", 0);
                            cmd.Parameters.AddWithValue("@sym_wal", "");
                            cmd.Parameters.AddWithValue("@zaliczka", 0);
                            cmd.Parameters.AddWithValue("@id_kasy", 1);
                            cmd.Parameters.AddWithValue("@id_rachunku", 1);
                            cmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                            cmd.Parameters.AddWithValue("@id_pracownika", 1);
                            cmd.Parameters.AddWithValue("@znak_wn", 2);
                            cmd.ExecuteScalar();

                            // ok is set only after the settlement call returns. When tmp or tmp2
                            // comes back null, the nested steps are skipped and ok stays false.
                            ok = true;
                        }
                    }
                }
                // The commit runs whenever no exception occurred. That includes the case where tmp
                // or tmp2 was null and ok is false, so any header created before that point is
                // kept.
                tran.Commit();
            }
            catch (Exception ex)
            {
                // The rollback is wrapped so that a failure inside it cannot replace the original
                // exception, whose message goes into s.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                // Any exception from any step ends here; the rows already written are rolled back.
                s = String.Format("nie utworzono dokumentu {0}: {1}", doc.DocType, ex.Message);
                return false;
            }

            // This line is reached only when nothing threw; ok tells a full run apart from one
            // where a header or warehouse document id came back null.
            s = ok ? String.Format("utworzono dokument {0}", doc.DocType) : String.Format("nie utworzono dokumentu {0}", doc.DocType);
            if (!ok) return false;

            return true;
        }

    }
}
