/*
 * Two private methods of a partial warehouse plugin write customer orders into a SQL Server
 * database through its stored procedures, using the shared sqlConn connection and the companyId
 * and userLoginId fields. CreateZoDocument builds a new order inside one transaction: it inserts
 * the header, resolves each device product to an article by barcode in the warehouse, adds one
 * line per product, then reads the numbering format, sums and confirms the order. goCorrectZK
 * finds an existing order by number, matches device products to its lines by article id, raises
 * each line's fulfilled quantity, and then sums and re-confirms the order with header values read
 * back from the database. Both methods first look up the order document type and report failure as
 * false plus a message in the out string s. tryParseDecimal turns column text into decimals no
 * matter what the current culture is.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Privovio.CommonLib;

using Privovio.Model;

namespace Privovio.WaproMagPlugin
{
    public partial class WaproMagPlugin : IWarehousePlugin
    {
        //tworzy dokument ZO (zamówienie od odbiorcy)
        private bool CreateZoDocument(PrivovioDocument doc, TimeSpan ts, out string s)
        {
            // tworzenie becomes true only after the confirm call returns. If the header procedure
            // returns null, the transaction is still committed and the method reports that the
            // document was not created.
            bool tworzenie = false;
            s = "";
            Logger.DefaultLogger.Log($"WaproMagPlugin: procedura tworzenia dokumentu ZO na magazynie {doc.WarehouseId}");
            //pobierz id typu dokumentu ZO
            List<Tuple<int, string, string>> list = getIdTypu("MAG", "ZO");// typ dokumentu ZO
            // An empty type lookup ends the method before any database work. s then holds only the
            // service text, with no document details.
            if (list.Count == 0)
            {
                s += " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }
            // Declared outside the try so the catch can roll back. It stays null if the failure
            // happens before BeginTransaction.
            SqlTransaction tran = null;
            try
            {
                int typ = list.First().Item1;
                // Item3 of the first type row picks the price mode. Any value other than exactly
                // "Netto" or "Brutto" falls back to "Netto", because the comparison is ordinal:
                // "brutto", "" and null all become "Netto".
                string brutto_netto = list.First().Item3 != "Netto" && list.First().Item3 != "Brutto" ? "Netto" : list.First().Item3;
                 
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;
                    // SqlClient refuses to run a command on a connection with a pending local
                    // transaction unless the command's Transaction is set. Because cmd is reused
                    // for every later step, all of them run inside this one transaction.
                    tran = sqlConn.BeginTransaction();
                    cmd.Transaction = tran;
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "RM_DodajZamowienie";

                    cmd.Parameters.AddWithValue("@id_firmy", companyId);
                    cmd.Parameters.AddWithValue("@id_kontrahenta", doc.ContractorId);
                    cmd.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);
                    cmd.Parameters.AddWithValue("@typ", 1);
                    // The date is sent as an integer, ts.Days plus 36163. For example, ts of 100
                    // days gives 36263. The confirm step repeats the same formula for both of its
                    // dates.
                    cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                    cmd.Parameters.AddWithValue("@semafor", userLoginId);
                    cmd.Parameters.AddWithValue("@trybrejestracji", 0);
                    cmd.Parameters.AddWithValue("@brutto_netto", brutto_netto);
                    // ExecuteScalar returns the first column of the first row the procedure
                    // yields. That object is passed unchanged as @id_zamowienia to the line, sum
                    // and confirm procedures.
                    object id_zamowienia = cmd.ExecuteScalar();
                    if (id_zamowienia != null)
                    {
                        Logger.DefaultLogger.Log($"WaproMagPlugin: Utworzono id_zamówienia {id_zamowienia}");
                        cmd.Parameters.Clear();
                        // Every step clears the parameters and resets CommandType and CommandText
                        // before it runs, because the same command object is reused.
                        cmd.CommandType = CommandType.Text;

                        // The tuple holds article id, quantity, unit, net price, gross price and
                        // VAT code text. All products are resolved before any line is inserted, so
                        // an unknown barcode throws before the line procedure runs. The header
                        // already inserted is then undone by the rollback.
                        var pozycjeList = new List<Tuple<int, decimal, string, decimal, decimal, string>>();
                        foreach (Product p in doc.PrivovioProducts)
                        {
                            int id_artykułu = 0;
                            bool ok = false;
                            cmd.Parameters.Clear();
                            // top 1 has no ORDER BY. If a barcode has several rows in the
                            // warehouse, the server decides which article is taken.
                            cmd.CommandText = @"select top 1 a.ID_ARTYKULU from KOD_KRESKOWY kk left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU where kk.KOD_KRESKOWY=@kod_kreskowy and kk.ID_MAGAZYNU = @id_magazynu";
                            // A null barcode is sent as an empty string, so it still runs the
                            // query instead of failing on a null parameter value.
                            cmd.Parameters.AddWithValue("@kod_kreskowy", (object)p.Barcode ?? "");
                            cmd.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);
                            // The reader is disposed before the next command runs. A connection
                            // without multiple active result sets rejects a new command while a
                            // reader is still open.
                            using (SqlDataReader dr = cmd.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    string id_artykul = dr["ID_ARTYKULU"].ToString();
                                    // A barcode row whose joined article is missing reads as an
                                    // empty id, fails to parse, and the document is not created.
                                    if (int.TryParse(id_artykul, out id_artykułu))
                                    {
                                        ok = true;
                                    }
                                    else
                                    {
                                        Logger.DefaultLogger.Log($"WaproMagPlugin: artId:{id_artykul} error.");
                                    }
                                }
                            }
                            // The net price is derived from the gross price and the VAT percent,
                            // rounded to two places. A gross price of 12.30 at VAT 23 gives 12.30
                            // / 1.23 = 10.00. The VAT code is the truncated integer, so 23 becomes
                            // "23" and 8.5 becomes "8".
                            if (ok)
                                pozycjeList.Add(new Tuple<int, decimal, string, decimal, decimal, string>(id_artykułu, p.Quantity, p.Jm, Math.Round(p.Price / (1 + p.Vat / 100), 2), p.Price, ((int)p.Vat).ToString()));
                            else
                            {
                                Logger.DefaultLogger.Log($"WaproMagPlugin: brak produktu o kodzie kreskowym {p.Barcode}");
                                // Throwing here jumps to the catch, which rolls back the header
                                // insert and returns this message in s.
                                throw new Exception($"brak produktu o kodzie kreskowym {p.Barcode}");
                            }
                        }
                        // One line is inserted per product entry. Two products with the same
                        // barcode give two separate order lines, because nothing here merges them.
                        foreach (Tuple<int, decimal, string, decimal, decimal, string> td in pozycjeList)
                        {
                            //wykonaj procedurę RM_DodajPozycjeZamowienia
                            cmd.Parameters.Clear();
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "RM_DodajPozycjeZamowienia";
                            // The line id is passed as 0. The only quantity given a non-zero value
                            // is @zamowiono, the product quantity.
                            cmd.Parameters.AddWithValue("@id_pozycji_zamowienia", 0);
                            cmd.Parameters.AddWithValue("@id_zamowienia", id_zamowienia);
                            cmd.Parameters.AddWithValue("@id_artykulu", td.Item1);
                            cmd.Parameters.AddWithValue("@kod_vat", td.Item6);
                            cmd.Parameters.AddWithValue("@zamowiono", td.Item2);
                            cmd.Parameters.AddWithValue("@zrealizowano", 0);
                            cmd.Parameters.AddWithValue("@zarezerwowano", 0);
                            cmd.Parameters.AddWithValue("@do_rezerwacji", 0);
                            // The net price comes from the computed Item4. The gross price is the
                            // device price unchanged.
                            cmd.Parameters.AddWithValue("@cena_netto", td.Item4);
                            cmd.Parameters.AddWithValue("@cena_brutto", td.Item5);
                            cmd.Parameters.AddWithValue("@cena_netto_wal", 0);
                            cmd.Parameters.AddWithValue("@cena_brutto_wal", 0);
                            cmd.Parameters.AddWithValue("@przelicznik", 1);
                            cmd.Parameters.AddWithValue("@jednostka", td.Item3);
                            cmd.Parameters.AddWithValue("@narzut", 0);
                            cmd.Parameters.AddWithValue("@opis", "z urządzenia mobilnego");
                            cmd.Parameters.AddWithValue("@znak_narzutu", 0);
                            cmd.Parameters.AddWithValue("@trybrejestracji", 0);
                            cmd.Parameters.AddWithValue("@id_dostawy_rez", 0);
                            cmd.Parameters.AddWithValue("@id_wariantu_produktu", 0);
                            cmd.Parameters.AddWithValue("@znacznik_ceny", "k");
                            cmd.Parameters.AddWithValue("@nr_serii", "");
                            cmd.ExecuteScalar();
                            Logger.DefaultLogger.Log($"WaproMagPlugin: dodano pozycję zamówienia dla produktu {td.Item1}");
                        }

                        // The fixed order of calls is: add lines, read the numbering format, sum,
                        // confirm. The four outputs read here are inputs to
                        // RM_ZatwierdzZamowienie.
                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "JL_PobierzFormatNumeracji_Server";

                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        // The same @dokument value, 2, is sent in goCorrectZK.
                        cmd.Parameters.AddWithValue("@dokument", (int)2);
                        cmd.Parameters.AddWithValue("@id_typu", typ);
                        cmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);

                        // A variable-length output parameter needs an explicit Size, or SqlClient
                        // rejects the call. Here it is 50 characters.
                        SqlParameter format_num = cmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50);
                        format_num.Direction = ParameterDirection.Output;

                        SqlParameter okresnumeracji = cmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt);
                        okresnumeracji.Direction = ParameterDirection.Output;

                        SqlParameter Parametr1 = cmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt);
                        Parametr1.Direction = ParameterDirection.Output;

                        SqlParameter Parametr2 = cmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt);
                        Parametr2.Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();

                        string format_numValue = format_num.Value.ToString();
                        // The output values go through Convert.ToInt16. If the procedure leaves an
                        // output as DBNull, the conversion throws, the catch rolls back, and no
                        // order remains.
                        int okresnumeracjiValue = Convert.ToInt16(okresnumeracji.Value);
                        int Parametr1Value = Convert.ToInt16(Parametr1.Value);
                        int Parametr2Value = Convert.ToInt16(Parametr2.Value);

                        cmd.Parameters.Clear();
                        // CommandType is still StoredProcedure from the numbering step, so only
                        // the name and parameters change.
                        cmd.CommandText = "RM_SumujZamowienie";
                        cmd.Parameters.AddWithValue("@id_zamowienia", id_zamowienia);
                        cmd.ExecuteScalar();

                        cmd.Parameters.Clear();
                        cmd.CommandText = "RM_ZatwierdzZamowienie";
                        cmd.Parameters.AddWithValue("@id_zamowienia", id_zamowienia);
                        cmd.Parameters.AddWithValue("@id_kontrahenta", doc.ContractorId);
                        cmd.Parameters.AddWithValue("@id_typu", typ);
                        // Parametr1Value is also sent as @num_auto. When it is 1, the number sent
                        // is the literal "<auto>"; any other value sends the device document's
                        // Number.
                        if(Parametr1Value == 1)
                            cmd.Parameters.AddWithValue("@numer", "<auto>");
                        else
                            cmd.Parameters.AddWithValue("@numer", doc.Number);
                        cmd.Parameters.AddWithValue("@num_format", format_numValue);
                        cmd.Parameters.AddWithValue("@num_okresnumeracji", okresnumeracjiValue);
                        cmd.Parameters.AddWithValue("@num_auto", Parametr1Value);
                        cmd.Parameters.AddWithValue("@num_niezalezny", Parametr2Value);
                        cmd.Parameters.AddWithValue("@Autonumer", 0);
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        // The document date and the realization date are both the same integer
                        // derived from ts.
                        cmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                        cmd.Parameters.AddWithValue("@data_realizacji", ts.Days + 36163);
                        cmd.Parameters.AddWithValue("@zaliczka", 0);
                        cmd.Parameters.AddWithValue("@priorytet", 2);
                        cmd.Parameters.AddWithValue("@auto_rezerwacja", 0);
                        // doc.Number is always sent as @nr_zam_klienta, whichever numbering branch
                        // was taken above.
                        cmd.Parameters.AddWithValue("@nr_zam_klienta", doc.Number);
                        cmd.Parameters.AddWithValue("@typ", 1);
                        cmd.Parameters.AddWithValue("@id_pracownika", 1);
                        cmd.Parameters.AddWithValue("@przelicznik_wal", 1);
                        cmd.Parameters.AddWithValue("@data_kurs_wal", 0);
                        cmd.Parameters.AddWithValue("@sym_wal", "");
                        cmd.Parameters.AddWithValue("@dok_wal", 0);
                        // The new order is confirmed with @flaga_stanu 1. goCorrectZK sends 2.
                        cmd.Parameters.AddWithValue("@flaga_stanu", 1);
                        cmd.Parameters.AddWithValue("@trybrejestracji", 0);
                        cmd.Parameters.AddWithValue("@rabat_narzut", 0);
                        cmd.Parameters.AddWithValue("@znak_rabatu", 0);
                        cmd.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");
                        cmd.Parameters.AddWithValue("@InformacjeDodatkowe", "");
                        cmd.Parameters.AddWithValue("@OsobaZamawiajaca", "");
                        cmd.Parameters.AddWithValue("@Id_kontaktu", 0);
                        cmd.Parameters.AddWithValue("@FormaPlatnosci", "przelew");
                        cmd.Parameters.AddWithValue("@DniPlatnosci", 0);
                        cmd.Parameters.AddWithValue("@FakturaParagon", 1);
                        cmd.Parameters.AddWithValue("@NumerPrzesylki", "");
                        cmd.Parameters.AddWithValue("@IdOperatoraPrzesylki", 0);
                        cmd.ExecuteScalar();
                        // This is reached only when every procedure call, from the lines through
                        // the confirm, returned without an exception.
                        tworzenie = true;
                    }
                }
                // The commit also runs on the null-header path, keeping whatever the header
                // procedure did.
                tran.Commit();
            }
            catch (Exception ex)
            {
                // A failing rollback is ignored, so the original exception message is the one
                // reported in s.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                // The exception message is returned to the caller, but this path writes nothing to
                // the log. Steps already run are rolled back.
                s = $"nie utworzono dokumentu {doc.DocType}: {ex.Message}";
                return false;
            }
            // s is plain success or failure text. The return value is simply tworzenie.
            s = tworzenie ? $"utworzono dokument {doc.DocType}" : $"nie utworzono dokumentu {doc.DocType}";
            return (tworzenie) ? true : false;

        }

        //rozlicza (kompletacja) istniejące zamówienie ZO na podstawie pozycji z urządzenia
        private bool goCorrectZK(PrivovioDocument doc, TimeSpan ts, out string s, out string cId, out string wId, out Dictionary<int, int> pozycjeZamId, out int zamowId)
        {
            // Every out parameter is set before the first return, so early exits leave empty
            // strings, 0 and an empty dictionary. pozycjeZamId and zamowId are filled before the
            // confirm steps. An exception after the update loop therefore leaves them partly or
            // fully set while cId and wId stay empty.
            bool rozliczenie = false;
            s = "";
            cId = "";
            wId = "";
            zamowId = 0;
            pozycjeZamId = new Dictionary<int, int>();
            Logger.DefaultLogger.Log($"WaproMagPlugin: procedura rozliczająca(kompletacja) dokument {doc.Number} na magazynie {doc.WarehouseId}");
            //pobierz id typu dokumentu ZO
            List<Tuple<int, string, string>> list = getIdTypu("MAG", "ZO");
            if (list.Count == 0)
            {
                s += " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }
            // No transaction is assigned to these commands, so each procedure's changes stand
            // alone. If a later step throws, line updates already made remain in the database.
            try
            {
                int typ = list.First().Item1;

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.Text;
                    // The order is found by NUMER alone. Its contractor, company, warehouse, dates
                    // and payment data come from this row, not from doc.
                    cmd.CommandText = @"select top 1 ID_ZAMOWIENIA, ID_KONTRAHENTA, ID_FIRMY, ID_MAGAZYNU, NUMER, STAN_REALIZ, DATA, DATA_REALIZACJI, FORMA_PLATNOSCI, DNI_PLATNOSCI, NR_ZAMOWIENIA_KLIENTA, UWAGI from ZAMOWIENIE where NUMER = @numer";
                    // A null document number is sent as an empty string, which then normally finds
                    // no order.
                    cmd.Parameters.AddWithValue("@numer", (object)doc.Number ?? "");

                    int id_zamowienia = 0;
                    string id_kontrahenta = "";
                    string id_magazynu = "";
                    string id_firmy = "";
                    string numer = "";
                    string forma_platnosci = "";
                    string dni_platnosci = "";
                    string data = "";
                    string data_realizacji = "";
                    bool znaleziono = false;
                    string stan_realiz = "";
                    string nr_zam_klienta = "";
                    string uwagi = "";
                    // Every column is read as text. DBNull becomes "", and the dates and payment
                    // days stay strings that are passed back as they are in the confirm call.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            string id_zam = dr["ID_ZAMOWIENIA"].ToString();
                            id_kontrahenta = dr["ID_KONTRAHENTA"].ToString();
                            id_magazynu = dr["ID_MAGAZYNU"].ToString();
                            id_firmy = dr["ID_FIRMY"].ToString();
                            numer = dr["NUMER"].ToString();
                            data = dr["DATA"].ToString();
                            data_realizacji = dr["DATA_REALIZACJI"].ToString();
                            stan_realiz = dr["STAN_REALIZ"].ToString();
                            forma_platnosci = dr["FORMA_PLATNOSCI"].ToString();
                            dni_platnosci = dr["DNI_PLATNOSCI"].ToString();
                            nr_zam_klienta = dr["NR_ZAMOWIENIA_KLIENTA"].ToString();
                            uwagi = dr["UWAGI"].ToString();
                            // Only an ID_ZAMOWIENIA that parses as an int marks the order as
                            // found. The other fields may be filled even when it does not.
                            if (int.TryParse(id_zam, out id_zamowienia))
                                znaleziono = true;
                        }
                    }
                    if (!znaleziono)
                    {
                        s += " Brak zamówienia " + doc.Number;
                        Logger.DefaultLogger.Log(s);
                        return false;
                    }
                    // Only the exact state "Z" stops the method. Any other value, including an
                    // empty one, goes on to settlement.
                    if (stan_realiz == "Z")
                    {
                        s += " Zamówienie " + doc.Number + " jest już zamknięte";
                        Logger.DefaultLogger.Log(s);
                        return false;
                    }

                    //pobierz pozycje zamówienia
                    DataTable pozycjeTable = new DataTable();
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.Text;
                    // id_zamowienia is the int parsed above, so it is embedded directly in the SQL
                    // text.
                    cmd.CommandText = $"select ID_POZYCJI_ZAMOWIENIA, ZAMOWIONO, ZREALIZOWANO, NARZUT, KOD_VAT, CENA_NETTO, CENA_BRUTTO, PRZELICZNIK, JEDNOSTKA, ID_WARIANTU, ZNACZNIK_CENY, NR_SERII, ID_ARTYKULU from POZYCJA_ZAMOWIENIA where ID_ZAMOWIENIA = {id_zamowienia}";
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(pozycjeTable);
                    }
                    // An order with no lines is rejected before any product is examined.
                    if (pozycjeTable.Rows.Count == 0)
                    {
                        s += " Zamówienie " + doc.Number + " nie ma pozycji";
                        Logger.DefaultLogger.Log(s);
                        return false;
                    }
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.Text;

                    // "." is the decimal separator that tryParseDecimal normalises every value to,
                    // so parsing does not depend on the current culture.
                    NumberFormatInfo nfi = new NumberFormatInfo { NumberDecimalSeparator = "." };
                    // id pozycji, id artykułu, kod vat, zamówiono, zrealizowano, cena netto, cena brutto
                    var pozycjeList = new List<Tuple<int, int, string, decimal, decimal, decimal, decimal>>();
                    // przelicznik, jednostka, narzut, id wariantu, znacznik ceny, nr serii
                    var dodatkoweList = new List<Tuple<decimal, string, decimal, int, string, string>>();
                    // The three lists run in parallel: index i in each refers to the same order
                    // line. A quantity is changed by replacing its Tuple, because tuples cannot be
                    // modified.
                    var ilosciList = new List<Tuple<decimal>>();
                    foreach (Product p in doc.PrivovioProducts)
                    {
                        int id_artykulu = 0;
                        int id_pozycji = 0;
                        bool ok = false;
                        // Product.Description must hold the article id as integer text. If it does
                        // not parse, ok stays false and the check below aborts the whole
                        // settlement without the "brak pozycji" log.
                        if (int.TryParse(p.Description, out id_artykulu))
                        {
                            int id_wariantu = 0;
                            decimal cena_netto = 0;
                            decimal cena_brutto = 0;
                            decimal zamowiono = 0;
                            decimal zrealizowano = 0;
                            decimal narzut = 0;
                            decimal przelicznik = 0;
                            string kod_vat = "";
                            string jednostka = "";
                            string znacznik_ceny = "";
                            string nr_serii = "";

                            // Only the first row Select returns is used. If an order has several
                            // lines for the same article, the device quantity goes to that one
                            // line only.
                            DataRow[] rows = pozycjeTable.Select($"ID_ARTYKULU={id_artykulu}");
                            ok = rows.Count() > 0;
                            if (ok)
                            {
                                // ok is reset so that the line id, the variant and every numeric
                                // column must each succeed.
                                ok = false;
                                string id_poz = rows[0]["ID_POZYCJI_ZAMOWIENIA"].ToString();
                                if (int.TryParse(id_poz, out id_pozycji))
                                    ok = true;
                                if (ok)
                                {
                                    // A NULL ID_WARIANTU reads as "", fails to parse and marks the
                                    // line as an error. The same happens to any NULL numeric
                                    // column below.
                                    if (!int.TryParse(rows[0]["ID_WARIANTU"].ToString(), out id_wariantu))
                                        ok = false;
                                    jednostka = rows[0]["JEDNOSTKA"].ToString();
                                    kod_vat = rows[0]["KOD_VAT"].ToString();
                                    znacznik_ceny = rows[0]["ZNACZNIK_CENY"].ToString();
                                    nr_serii = rows[0]["NR_SERII"].ToString();
                                    // Each failed parse clears ok but does not stop. All fields
                                    // are tried before one error is logged.
                                    if (!tryParseDecimal(rows[0]["CENA_BRUTTO"].ToString(), nfi, out cena_brutto))
                                        ok = false;
                                    if (!tryParseDecimal(rows[0]["CENA_NETTO"].ToString(), nfi, out cena_netto))
                                        ok = false;
                                    if (!tryParseDecimal(rows[0]["PRZELICZNIK"].ToString(), nfi, out przelicznik))
                                        ok = false;
                                    if (!tryParseDecimal(rows[0]["ZAMOWIONO"].ToString(), nfi, out zamowiono))
                                        ok = false;
                                    if (!tryParseDecimal(rows[0]["ZREALIZOWANO"].ToString(), nfi, out zrealizowano))
                                        ok = false;
                                    if (!tryParseDecimal(rows[0]["NARZUT"].ToString(), nfi, out narzut))
                                        ok = false;
                                    // The sign of the markup is dropped here. The update later
                                    // sends it with ZNAK_NARZUTU 2.
                                    narzut = Math.Abs(narzut);
                                    if (!ok)
                                        Logger.DefaultLogger.Log($"WaproMagPlugin: wiersz z Id_pozycji_zamowienia:{id_poz} error.");
                                }
                                if (!ok)
                                    Logger.DefaultLogger.Log($"WaproMagPlugin: Id_pozycji_zamowienia:{id_poz} error.");
                            }
                            if (ok)
                            {
                                // A product with zero or negative quantity is skipped without
                                // error, since ok stays true.
                                if (p.Quantity > 0)
                                {
                                    // Products mapping to the same order line are merged. Two
                                    // scans of article 15 with quantities 2 and 3 give one entry
                                    // with 5.
                                    int idx = pozycjeList.FindIndex(x => x.Item1 == id_pozycji);
                                    if (idx >= 0)
                                        ilosciList[idx] = new Tuple<decimal>(ilosciList[idx].Item1 + p.Quantity);
                                    else
                                    {
                                        pozycjeList.Add(new Tuple<int, int, string, decimal, decimal, decimal, decimal>(id_pozycji, id_artykulu, kod_vat, zamowiono, zrealizowano, cena_netto, cena_brutto));
                                        dodatkoweList.Add(new Tuple<decimal, string, decimal, int, string, string>(przelicznik, jednostka, narzut, id_wariantu, znacznik_ceny, nr_serii));
                                        ilosciList.Add(new Tuple<decimal>(p.Quantity));
                                    }
                                }
                            }
                            else
                                Logger.DefaultLogger.Log($"WaproMagPlugin: brak pozycji dla id_zamowienia {id_zamowienia} i id_artykulu {id_artykulu}");
                        }
                        // Any bad product returns here before the update loop, so no order line
                        // has been changed yet.
                        if (!ok)
                        {
                            s += " Błąd pozycji zamówienia - patrz logi";
                            Logger.DefaultLogger.Log(s);
                            return false;
                        }
                    }

                    //popraw pozycje zamówienia o ilości zrealizowane
                    bool przekroczono = false;
                    for (int i = 0; i < pozycjeList.Count; i++)
                    {
                        var poz = pozycjeList[i];
                        var dod = dodatkoweList[i];
                        // The new fulfilled quantity is the old one plus the device quantity. If
                        // 10 are ordered and 4 fulfilled, scanning 3 gives 7 with 10 still
                        // ordered. Scanning 8 gives 12, raises the ordered quantity to 12 and sets
                        // przekroczono.
                        decimal nowoZrealizowano = ilosciList[i].Item1 + poz.Item5;

                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "RM_PoprawPozycjeZamowienia";
                        cmd.Parameters.AddWithValue("ID_POZYCJI_ZAMOWIENIA", poz.Item1);
                        cmd.Parameters.AddWithValue("ID_ZAMOWIENIA", id_zamowienia);
                        cmd.Parameters.AddWithValue("ID_ARTYKULU", poz.Item2);
                        cmd.Parameters.AddWithValue("KOD_VAT", poz.Item3);
                        decimal nowoZamowiono = nowoZrealizowano > poz.Item4 ? nowoZrealizowano : poz.Item4;
                        if (nowoZrealizowano > poz.Item4)
                            przekroczono = true;
                        cmd.Parameters.AddWithValue("ZAMOWIONO", nowoZamowiono);
                        cmd.Parameters.AddWithValue("ZREALIZOWANO", nowoZrealizowano);
                        cmd.Parameters.AddWithValue("ZAREZERWOWANO", 0);
                        cmd.Parameters.AddWithValue("DO_REZERWACJI", 0);
                        cmd.Parameters.AddWithValue("CENA_NETTO", poz.Item6);
                        cmd.Parameters.AddWithValue("CENA_BRUTTO", poz.Item7);
                        cmd.Parameters.AddWithValue("CENA_NETTO_WAL", 0);
                        cmd.Parameters.AddWithValue("CENA_BRUTTO_WAL", 0);
                        cmd.Parameters.AddWithValue("PRZELICZNIK", dod.Item1);
                        cmd.Parameters.AddWithValue("JEDNOSTKA", dod.Item2);
                        cmd.Parameters.AddWithValue("NARZUT", dod.Item3);
                        cmd.Parameters.AddWithValue("OPIS", "");
                        cmd.Parameters.AddWithValue("ZNAK_NARZUTU", 2);
                        cmd.Parameters.AddWithValue("ID_WARIANTU_PRODUKTU", dod.Item4);
                        cmd.Parameters.AddWithValue("ZNACZNIK_CENY", dod.Item5);
                        cmd.Parameters.AddWithValue("NR_SERII", dod.Item6);
                        cmd.ExecuteScalar();
                        // Each article leads to a single merged entry, so no key is added twice.
                        // The dictionary maps article id to order line id for the caller.
                        pozycjeZamId.Add(poz.Item2, poz.Item1);
                        Logger.DefaultLogger.Log($"RM_PoprawPozycjeZamowienia dla ID_POZYCJI_ZAMOWIENIA={poz.Item1}");
                    }
                    // zamowId is set before the numbering and confirm steps, so it is already
                    // non-zero if they throw.
                    zamowId = id_zamowienia;

                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "JL_PobierzFormatNumeracji_Server";

                    // The company and warehouse sent here are the string values read from the
                    // order row.
                    cmd.Parameters.AddWithValue("@id_firmy", id_firmy);
                    cmd.Parameters.AddWithValue("@dokument", 2);
                    cmd.Parameters.AddWithValue("@id_typu", typ);
                    cmd.Parameters.AddWithValue("@id_zasobu", id_magazynu);

                    SqlParameter format_num = cmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50);
                    format_num.Direction = ParameterDirection.Output;

                    SqlParameter okresnumeracji = cmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt);
                    okresnumeracji.Direction = ParameterDirection.Output;

                    SqlParameter Parametr1 = cmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt);
                    Parametr1.Direction = ParameterDirection.Output;

                    SqlParameter Parametr2 = cmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt);
                    Parametr2.Direction = ParameterDirection.Output;
                    cmd.ExecuteNonQuery();

                    string format_numValue = format_num.Value.ToString();
                    int okresnumeracjiValue = Convert.ToInt16(okresnumeracji.Value);
                    int Parametr1Value = Convert.ToInt16(Parametr1.Value);
                    int Parametr2Value = Convert.ToInt16(Parametr2.Value);

                    Logger.DefaultLogger.Log($"RM_SumujZamowienie {id_zamowienia}");
                    cmd.Parameters.Clear();
                    cmd.CommandText = "RM_SumujZamowienie";
                    cmd.Parameters.AddWithValue("@id_zamowienia", id_zamowienia);
                    cmd.ExecuteScalar();
                    Logger.DefaultLogger.Log("JL_PobierzFormatNumeracji_Server");

                    // The suffix uses the local clock as HH:mm. A note "x" at 14:05 gives "(x
                    // 14:05)", and an empty note gives "( 14:05)".
                    string godzina = DateTime.Now.ToString("HH:mm");
                    string dopisek = $"({doc.Uwagi} {godzina})";

                    cmd.Parameters.Clear();
                    cmd.CommandText = "RM_ZatwierdzZamowienie";
                    cmd.Parameters.AddWithValue("@id_zamowienia", id_zamowienia);
                    cmd.Parameters.AddWithValue("@id_kontrahenta", id_kontrahenta);
                    cmd.Parameters.AddWithValue("@id_typu", typ);
                    // The stored order number is sent as it is, whatever the numbering outputs
                    // say.
                    cmd.Parameters.AddWithValue("@numer", numer);
                    cmd.Parameters.AddWithValue("@num_format", format_numValue);
                    cmd.Parameters.AddWithValue("@num_okresnumeracji", okresnumeracjiValue);
                    cmd.Parameters.AddWithValue("@num_auto", Parametr1Value);
                    cmd.Parameters.AddWithValue("@num_niezalezny", Parametr2Value);
                    cmd.Parameters.AddWithValue("@Autonumer", 0);
                    cmd.Parameters.AddWithValue("@id_firmy", id_firmy);
                    cmd.Parameters.AddWithValue("@id_mag", id_magazynu);
                    cmd.Parameters.AddWithValue("@data", data);
                    cmd.Parameters.AddWithValue("@data_realizacji", data_realizacji);
                    cmd.Parameters.AddWithValue("@zaliczka", 0);
                    cmd.Parameters.AddWithValue("@priorytet", 2);
                    cmd.Parameters.AddWithValue("@auto_rezerwacja", 0);
                    cmd.Parameters.AddWithValue("@nr_zam_klienta", nr_zam_klienta);
                    cmd.Parameters.AddWithValue("@typ", 1);
                    cmd.Parameters.AddWithValue("@id_pracownika", 1);
                    cmd.Parameters.AddWithValue("@przelicznik_wal", 1);
                    cmd.Parameters.AddWithValue("@data_kurs_wal", 0);
                    cmd.Parameters.AddWithValue("@sym_wal", "");
                    cmd.Parameters.AddWithValue("@dok_wal", 0);
                    // A settled order is confirmed with @flaga_stanu 2, while CreateZoDocument
                    // sends 1.
                    cmd.Parameters.AddWithValue("@flaga_stanu", 2);
                    cmd.Parameters.AddWithValue("@trybrejestracji", 0);
                    cmd.Parameters.AddWithValue("@rabat_narzut", 0);
                    cmd.Parameters.AddWithValue("@znak_rabatu", 0);
                    // Existing remarks are trimmed, and the suffix is added with no separator.
                    // "abc " plus "(x 14:05)" becomes "abc(x 14:05)". Remarks that are empty after
                    // trimming are replaced by the suffix alone.
                    cmd.Parameters.AddWithValue("@uwagi", string.IsNullOrEmpty(uwagi.Trim()) ? dopisek : uwagi.Trim() + dopisek);
                    cmd.Parameters.AddWithValue("@InformacjeDodatkowe", "");
                    cmd.Parameters.AddWithValue("@OsobaZamawiajaca", "");
                    cmd.Parameters.AddWithValue("@Id_kontaktu", 0);
                    cmd.Parameters.AddWithValue("@FormaPlatnosci", forma_platnosci);
                    cmd.Parameters.AddWithValue("@DniPlatnosci", dni_platnosci);
                    cmd.Parameters.AddWithValue("@FakturaParagon", 1);
                    cmd.Parameters.AddWithValue("@NumerPrzesylki", "");
                    cmd.Parameters.AddWithValue("@IdOperatoraPrzesylki", 0);
                    cmd.ExecuteScalar();
                    // When any line went over its ordered quantity, the same confirm command runs
                    // a second time with identical parameters.
                    if (przekroczono)
                        cmd.ExecuteScalar();

                    rozliczenie = true;
                    // cId and wId are set only after the confirm call or calls have returned.
                    cId = id_kontrahenta;
                    wId = id_magazynu;
                    Logger.DefaultLogger.Log($"RM_ZatwierdzZamowienie {id_zamowienia}");
                }
            }
            catch (Exception ex)
            {
                // Unlike CreateZoDocument, this catch writes the message to the log. Out values
                // assigned before the exception are kept.
                s = $"nie rozliczono(kompletacja) dokumentu {doc.DocType}: {ex.Message}";
                Logger.DefaultLogger.Log(s);
                return false;
            }
            s = rozliczenie ? $"rozliczono(kompletacja) dokument {doc.DocType}" : $"nie rozliczono(kompletacja) dokumentu {doc.DocType}";
            Logger.DefaultLogger.Log(s);
            return rozliczenie;
        }

        /// <summary>
        /// Spaces are removed and commas turned into dots before parsing with the "." separator.
        /// "12,50" becomes 12.50 and "1 234,5" becomes 1234.5, but "1,234.5" becomes "1.234.5" and
        /// fails. Callers pass ToString results, so text is never null.
        /// </summary>
        private static bool tryParseDecimal(string text, NumberFormatInfo nfi, out decimal value)
        {
            return decimal.TryParse(text.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, nfi, out value);
        }
    }
}
