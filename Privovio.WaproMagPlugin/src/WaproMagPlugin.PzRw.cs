/*
 * Records warehouse documents from a PrivovioDocument in a SQL Server database through a fixed
 * chain of stored procedures. goPZ writes an incoming document and goRW an outgoing one, and both
 * follow the same steps. Each reads a type id and pricing settings from getIdTypu, opens a
 * transaction on the shared sqlConn, creates the header, resolves every product barcode to an
 * article id, and writes one position per product while summing net and gross values. It then
 * reads the numbering format and calls the sum and confirm procedures before committing. The
 * header id returned by the first procedure is passed to every later call, so the order of these
 * steps matters.
 */
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

namespace Privovio.WaproMagPlugin
{
    public partial class WaproMagPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Returns true only when the header was created and the confirm call finished without an
        /// exception, and s then holds a success text. On every other path s holds a failure text.
        /// doc supplies the warehouse, contractor, number, type name and products, and ts supplies
        /// the day count. BeginTransaction needs sqlConn to be open, and userLoginId and companyId
        /// are read from the instance.
        /// </summary>
        private bool goPZ(PrivovioDocument doc, TimeSpan ts, out string s)
        {
            bool bRet=false;
            s = "";
            Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: procedura tworzenia dokumentu PZ na magazynie {0}", doc.WarehouseId));
            // Only the first entry of the result is used: Item1 is the type id, Item2 picks the
            // pricing letter and Item3 the net/gross mode. An empty result ends the method before
            // any transaction is opened.
            var items = getIdTypu("MAG", "PZ");
            // s is still empty at this point, so it becomes " Zgłoś do serwisu." with a leading
            // space, and that same text is written to the log.
            if (items.Count==0)
            {
                s += " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }
            // Declared outside try so that the catch can roll it back; it is still null if the
            // failure comes before BeginTransaction.
            SqlTransaction tran = null;
            try
            {
                int type_id = items.First().Item1;
                // A type whose Item2 is exactly "Sprzedaży" gives 'S', and any other value, null
                // included, gives 'Z'. The next line keeps Item3 only when it is exactly "Netto"
                // or "Brutto" (an ordinal, case-sensitive comparison), so "brutto" or null become
                // "Netto".
                char val =items.First().Item2=="Sprzedaży"?'S':'Z';
                //brutto/netto
                string brutton = items.First().Item3 != "Netto" && items.First().Item3 != "Brutto" ? "Netto" : items.First().Item3;

                // The same command object is reused for every call below, so each step clears its
                // parameters and resets CommandType and CommandText before it runs.
                using (SqlCommand sqlCmd=new SqlCommand())
                {
                    sqlCmd.Connection = sqlConn;
                    // The transaction must be assigned to the command: SqlCommand refuses to
                    // execute on a connection with a pending local transaction unless its
                    // Transaction property refers to that transaction.
                    tran = sqlConn.BeginTransaction();
                    sqlCmd.Transaction = tran;
                    sqlCmd.Parameters.Clear();
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    sqlCmd.CommandText = "JL_DodajDokumentMagazynowy";
                    sqlCmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                    // ts.Days drops the fractional part, so 10 days and 23 hours gives 10 + 36163
                    // = 36173. The same value is sent later as the position date and as @Data_VAT.
                    sqlCmd.Parameters.AddWithValue("@data", ts.Days+36163);  
                    sqlCmd.Parameters.AddWithValue("@id_typu", type_id);
                    sqlCmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                    sqlCmd.Parameters.AddWithValue("@id_mag_doc", 0);
                    sqlCmd.Parameters.AddWithValue("@przychod", 1);
                    sqlCmd.Parameters.AddWithValue("@rozchod", 0);
                    sqlCmd.Parameters.AddWithValue("@rodzaj", "PZ");                      
                    sqlCmd.Parameters.AddWithValue("@wycena", val);
                    sqlCmd.Parameters.AddWithValue("@brutto_netto", brutton);
                    sqlCmd.Parameters.AddWithValue("@id_uzy", userLoginId);
                    sqlCmd.Parameters.AddWithValue("@trybrejestracji", 0);
                    sqlCmd.Parameters.AddWithValue("@marzowy", 0);
                    // The first column of the first returned row becomes the header id. If it is
                    // null, every later step is skipped and bRet stays false, but the transaction
                    // is still committed after the using block.
                    var objId = sqlCmd.ExecuteScalar();
                    //dodawanie pozycji dokumentu
                    if (objId!=null)
                    {
                        Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_dok_mag {0}", objId));
                        sqlCmd.Parameters.Clear();
                        sqlCmd.CommandType = System.Data.CommandType.Text;
                        // The tuple layout, as it is fed to JL_ZatwierdzPozycje, is: Item1 article
                        // id, Item2 quantity, Item3 unit, Item4 net unit price, Item5 gross unit
                        // price, Item6 VAT code text, Item7 first letter of the article kind.
                        var products = new List<Tuple<int, decimal, string, decimal, decimal, string, char >>();

                        // Every product is resolved before any position is written, so an unknown
                        // barcode throws while only the header exists in the transaction.
                        foreach (var prod in doc.PrivovioProducts)
                        {
                            int id = 0;
                            string rodzaj_art = "T";
                            bool gotId=false;
                            sqlCmd.Parameters.Clear();
                            // TOP 1 has no ORDER BY, so when a barcode matches several rows in
                            // this warehouse, only the first row the server returns is used. The
                            // LEFT JOIN still yields a row when the barcode exists but no ARTYKUL
                            // row matches; in that case ID_ARTYKULU is DBNull.
                            sqlCmd.CommandText = "select top 1 a.ID_ARTYKULU, a.RODZAJ from KOD_KRESKOWY kk left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU where kk.KOD_KRESKOWY=@kod and kk.ID_MAGAZYNU = @id_mag";
                            // A null Barcode is sent as an empty string, so it can only match rows
                            // stored with an empty code.
                            sqlCmd.Parameters.AddWithValue("@kod", (object)prod.Barcode ?? "");
                            sqlCmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                            // The reader is disposed before the next command runs. On a connection
                            // without multiple active result sets, an open reader makes the next
                            // execute call on that connection fail.
                            using (SqlDataReader dr=sqlCmd.ExecuteReader())
                            { 
                                if (dr.Read())
                                {

                                    // DBNull.ToString() yields an empty string, which TryParse
                                    // rejects. An article missing from ARTYKUL therefore logs an
                                    // id error and then reaches the not-found branch below.
                                    string idstr = dr["ID_ARTYKULU"].ToString();
                                    rodzaj_art = dr["RODZAJ"].ToString();

                                    if (int.TryParse(idstr, out id))
                                    {
                                        gotId = true;
                                    }
                                    else
                                        Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: artId:{0} error.", idstr));
                                }
                            }
                            // A product whose barcode is not found is logged and stops the
                            // document; the catch below rolls back what was written.
                            if (gotId)
                            {
                                // The gross unit price is derived from the net Price. For example,
                                // 10.00 at Vat 23 gives 10.00 + 2.30 = 12.30, and 9.99 at Vat 8
                                // gives 10.7892, rounded to 10.79. Math.Round on a decimal rounds
                                // midpoints to even, so 10.785 becomes 10.78. The VAT code is the
                                // integer part of Vat, so 23 gives "23" and 7.5 gives "7". Only
                                // the first character of RODZAJ is kept.
                                products.Add(new Tuple<int, decimal, string, decimal, decimal, string, char>(id
                                    , prod.Quantity
                                    , prod.Jm
                                    , prod.Price
                                    , Math.Round(prod.Price + (prod.Price * prod.Vat / 100)
                                    ,2)
                                    , ((int)prod.Vat).ToString()
                                    , rodzaj_art[0]));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: brak produktu o kodzie kreskowym {0}", prod.Barcode));
                                // The throw leaves both loops at once. The catch turns the message
                                // into s, so the barcode appears in the returned text.
                                throw new Exception(string.Format("brak produktu o kodzie kreskowym {0}", prod.Barcode));
                            }
                        }

                        // These are the totals for the confirm call, and they are not rounded
                        // again. For example, items 2 × 10.00 and 3 × 5.00 at Vat 23 give
                        // sum_netto 35.00 and sum_brut 2 × 12.30 + 3 × 6.15 = 43.05. The gross sum
                        // uses the already rounded Item5 prices.
                        decimal sum_netto=0;
                        decimal sum_brut=0;
                        foreach (var prod in products)
                        {
                            sum_netto += prod.Item2 * prod.Item4;
                            sum_brut += prod.Item2 * prod.Item5;

                            sqlCmd.Parameters.Clear();
                            sqlCmd.CommandType = CommandType.StoredProcedure;
                            sqlCmd.CommandText = "JL_ZatwierdzPozycje";
                            sqlCmd.Parameters.AddWithValue("@id_dok_mag", objId);
                            sqlCmd.Parameters.AddWithValue("@id_dok_handl", 0);
                            sqlCmd.Parameters.AddWithValue("@id_art", prod.Item1); 
                            // 'P' marks an incoming position, whereas goRW sends 'R' here.
                            sqlCmd.Parameters.AddWithValue("@rodzaj_poz", 'P');
                            sqlCmd.Parameters.AddWithValue("@rodzaj_art", prod.Item7);
                            sqlCmd.Parameters.AddWithValue("@jednostka", prod.Item3);
                            sqlCmd.Parameters.AddWithValue("@przelicznik", 1);
                            sqlCmd.Parameters.AddWithValue("@ilosc", prod.Item2);
                            sqlCmd.Parameters.AddWithValue("@kodVAT", prod.Item6);
                            sqlCmd.Parameters.AddWithValue("@cena_netto", prod.Item4); 
                            sqlCmd.Parameters.AddWithValue("@cena_brutto", prod.Item5);
                            sqlCmd.Parameters.AddWithValue("@cena_netto_wal", 0);
                            sqlCmd.Parameters.AddWithValue("@cena_brutto_wal", 0);
                            sqlCmd.Parameters.AddWithValue("@rabat", 0);
                            sqlCmd.Parameters.AddWithValue("@znak", 2);
                            sqlCmd.Parameters.AddWithValue("@rabat2", 0);
                            sqlCmd.Parameters.AddWithValue("@znak2", 2);
                            sqlCmd.Parameters.AddWithValue("@fifo_lifo", "FIFO");
                            sqlCmd.Parameters.AddWithValue("@ostrzegaj_stan_zero", 0);                        
                            sqlCmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                            sqlCmd.Parameters.AddWithValue("@wycena", val);
                            sqlCmd.Parameters.AddWithValue("@op_wydano", 0);
                            sqlCmd.Parameters.AddWithValue("@op_przyjeto", 0);
                            sqlCmd.Parameters.AddWithValue("@nr_paczki", "");
                            sqlCmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                            sqlCmd.Parameters.AddWithValue("@id_poz_dostawy", 0);
                            sqlCmd.Parameters.AddWithValue("@zn_ceny", 'k');
                            sqlCmd.Parameters.AddWithValue("@czb_marza", 0);
                            sqlCmd.Parameters.AddWithValue("@nr_serii_we", "");
                            sqlCmd.Parameters.AddWithValue("@data_waznosci_we", 0);
                            // A null result is only logged: the loop goes on, and the item still
                            // counts in both totals.
                            var objId_pozycji = sqlCmd.ExecuteScalar();
                            if (objId_pozycji != null)
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_poz_dok_mag {0} dla produktu {1}", objId_pozycji, prod.Item1));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Nie utworzono id_poz_dok_mag dla produktu {0}", prod.Item1));
                            }
                        }

                        // The numbering settings for this type, company and warehouse come back
                        // through four output parameters, and their values are copied into the
                        // confirm call below.
                        sqlCmd.Parameters.Clear();
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.CommandText = "JL_PobierzFormatNumeracji_Server";

                        sqlCmd.Parameters.AddWithValue("@id_firmy", companyId);
                        sqlCmd.Parameters.AddWithValue("@dokument", 1);
                        sqlCmd.Parameters.AddWithValue("@id_typu", type_id);
                        sqlCmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                        // Output parameters are declared with an explicit SQL type, and a size for
                        // VarChar, because no input value exists from which the type could be
                        // inferred.
                        var par1 = sqlCmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50);
                        par1.Direction = ParameterDirection.Output;
                        var par2 = sqlCmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt);
                        par2.Direction = ParameterDirection.Output;
                        var par3 = sqlCmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt);
                        par3.Direction = ParameterDirection.Output;
                        var par4 = sqlCmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt);
                        par4.Direction = ParameterDirection.Output;

                        sqlCmd.ExecuteNonQuery();
                        string format_num = par1.Value.ToString();
                        // Convert.ToInt16 reads the TinyInt outputs. A DBNull output would throw
                        // here and take the rollback path in the catch.
                        int okresnumeracji = Convert.ToInt16(par2.Value);
                        int num_auto = Convert.ToInt16(par3.Value);
                        int num_niezalezny = Convert.ToInt16(par4.Value);
                        //SUMOWANIE DOKUMENTU MAGAZYNOWEGO

                        sqlCmd.Parameters.Clear();

                        //        @id_dok_mag int,     @rodzaj_dok TCOneRodzajDok,     @nr_filtra	TCofNrDla,	@brutto_netto TCofBrutto,
                        sqlCmd.CommandText ="JL_SumujDokumentMagazynowy";
                        sqlCmd.Parameters.AddWithValue("@id_dok_mag", objId);
                        sqlCmd.Parameters.AddWithValue("@rodzaj_dok", "PZ");
                        sqlCmd.Parameters.AddWithValue("@nr_filtra", 1);
                        sqlCmd.Parameters.AddWithValue("@brutto_netto", brutton);
                        // This runs once, after all positions are written, on the same header id
                        // and with the same "PZ" kind and net/gross mode; its result is not read.
                        sqlCmd.ExecuteScalar();

                        sqlCmd.Parameters.Clear();
                        //@id_dok_mag int,	@id_typu smallint,	@data int,	@id_kontr int,	@id_mag_doc int,	@rodzaj_dok dbo.TCofRodzajDok,	@przychod tinyint,
                        //@rozchod tinyint,	@suma_netto dbo.TCofNetto,	@suma_brutto dbo.TCofBrutto,	@id_dok_handl int,	@numer dbo.TCofNrDla,	@num_format varchar(255),	@num_okresnumeracji smallint,
                        //@num_auto tinyint,	@num_niezalezny tinyint,	@id_firmy int,	@id_mag int,	@brutto_netto dbo.TCofBrutto,	@dh_suma_netto dbo.TCofNetto,	@dh_suma_brutto dbo.TCofBrutto,
                        //@przeliczaj_ceny tinyint,	@dodaj_ceny_MM tinyint,	@aktualizuj_ceny_sprz_MM tinyint,	@id_kasy smallint,	@wplata_biezaca dbo.TCofNetto,	@zaliczka dbo.TCofNetto,	@id_uzytkownika int,	@id_pracownika int,	@uwagi dbo.TCofUwagi,	@ro_id int,	@ro_forma varchar(255),	@ro_termin int,	@Data_VAT int
                        sqlCmd.CommandText = "JL_ZatwierdzDokumentMagazynowy";
                        // The confirm call repeats the header data, adds the two totals and the
                        // numbering values, and sends "PZ" as the document kind.
                        sqlCmd.Parameters.AddWithValue("@id_dok_mag", objId);
                        sqlCmd.Parameters.AddWithValue("@id_typu", type_id);  //typ PZ
                        sqlCmd.Parameters.AddWithValue("@rodzaj_dok", "PZ");
                        sqlCmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                        sqlCmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                        sqlCmd.Parameters.AddWithValue("@id_mag_doc", 0);
                        sqlCmd.Parameters.AddWithValue("@przychod", 1);
                        sqlCmd.Parameters.AddWithValue("@rozchod", 0);
                        sqlCmd.Parameters.AddWithValue("@suma_netto", sum_netto); 
                        sqlCmd.Parameters.AddWithValue("@suma_brutto", sum_brut);
                        sqlCmd.Parameters.AddWithValue("@id_dok_handl", 0);
                        // When the numbering settings report automatic numbering (the value 1),
                        // the literal "<auto>" is sent; any other value sends doc.Number as it is.
                        if (num_auto == 1)
                            sqlCmd.Parameters.AddWithValue("@numer", "<auto>");
                        else
                            sqlCmd.Parameters.AddWithValue("@numer", doc.Number);

                        sqlCmd.Parameters.AddWithValue("@num_format", format_num);
                        sqlCmd.Parameters.AddWithValue("@num_okresnumeracji", okresnumeracji);
                        sqlCmd.Parameters.AddWithValue("@num_auto", num_auto);
                        sqlCmd.Parameters.AddWithValue("@num_niezalezny", num_niezalezny);
                        sqlCmd.Parameters.AddWithValue("@id_firmy", companyId);
                        sqlCmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        sqlCmd.Parameters.AddWithValue("@brutto_netto", brutton);
                        sqlCmd.Parameters.AddWithValue("@dh_suma_netto", 0);
                        sqlCmd.Parameters.AddWithValue("@dh_suma_brutto", 0);
                        sqlCmd.Parameters.AddWithValue("@przeliczaj_ceny", 0);
                        sqlCmd.Parameters.AddWithValue("@dodaj_ceny_MM", 0);
                        sqlCmd.Parameters.AddWithValue("@aktualizuj_ceny_sprz_MM", 0);
                        sqlCmd.Parameters.AddWithValue("@id_kasy", 1);
                        sqlCmd.Parameters.AddWithValue("@wplata_biezaca", 0);
                        sqlCmd.Parameters.AddWithValue("@zaliczka", 0);
                        sqlCmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                        sqlCmd.Parameters.AddWithValue("@id_pracownika", 1);
                        sqlCmd.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");
                        sqlCmd.Parameters.AddWithValue("@ro_id", 0);
                        sqlCmd.Parameters.AddWithValue("@ro_forma", "");
                        sqlCmd.Parameters.AddWithValue("@ro_termin", 0);
                        sqlCmd.Parameters.AddWithValue("@Data_VAT", ts.Days + 36163);
                        // The return value is ignored. Reaching the next line only means that no
                        // exception occurred, and that is all bRet records.
                        sqlCmd.ExecuteScalar();
                        
                        bRet = true;
                    }
                    
                }
                // The commit runs after the command has been disposed. It is also reached on the
                // path where the header call returned null.
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Any exception ends the method with its message in s. Steps already executed on
                // the connection are rolled back here.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                // The text combines doc.DocType and the exception message, so an unknown barcode
                // produces "nie utworzono dokumentu" followed by the type and the "brak produktu o
                // kodzie kreskowym" message.
                s = String.Format("nie utworzono dokumentu {0}: {1}", doc.DocType, ex.Message);
                return false;
            }

            // This line is reached only without an exception. A false bRet here means the header
            // call returned null.
            s = bRet ? String.Format("utworzono dokument {0}", doc.DocType) : String.Format("nie utworzono dokumentu {0}", doc.DocType);

            // Equivalent to returning bRet.
            return bRet ? true : false;

        }

        /// <summary>
        /// Mirrors goPZ for an outgoing document: the flags are przychod 0 and rozchod 1, the
        /// position kind is 'R', and document prices are taken as gross, with the net price derived
        /// from them. The return value and s follow the same rules as in goPZ.
        /// </summary>
        private bool goRW(PrivovioDocument doc, TimeSpan ts, out string s)
        {
            bool bRet = false;
            s = "";
            Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: procedura tworzenia dokumentu RW na magazynie {0}", doc.WarehouseId));
            // The type is looked up under "RW". An empty result returns false with s set to "
            // Zgłoś do serwisu." before any transaction is opened.
            var items = getIdTypu("MAG", "RW");
            if (items.Count == 0)
            {
                s += " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }
            SqlTransaction tran = null;
            try
            {
                int type_id = items.First().Item1;
                // The test runs the other way from goPZ: only "Zakupu" gives 'Z', and every other
                // value, null included, gives 'S'. brutton on the next line follows the same rule
                // as in goPZ.
                char val = items.First().Item2 == "Zakupu" ? 'Z' : 'S' ;
                //brutto/netto
                string brutton = items.First().Item3 != "Netto" && items.First().Item3 != "Brutto" ? "Netto" : items.First().Item3;

                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.Connection = sqlConn;
                    // As in goPZ, the transaction must be set on the reused command before its
                    // first execution.
                    tran = sqlConn.BeginTransaction();
                    sqlCmd.Transaction = tran;
                    sqlCmd.Parameters.Clear();
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    //                   @id_mag int,	@data int,	@id_typu smallint,	@id_kontr int,	@id_mag_doc int,	@przychod tinyint,	@rozchod tinyint,	@rodzaj dbo.TCofRodzaj,	@wycena dbo.TOneTypWyceny,
                    //@brutto_netto dbo.TOneBruttoNetto,	@id_uzy int,	@trybrejestracji int,	@marzowy tinyint

                    sqlCmd.CommandText = "JL_DodajDokumentMagazynowy";
                    sqlCmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                    sqlCmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                    sqlCmd.Parameters.AddWithValue("@id_typu", type_id);
                    sqlCmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                    sqlCmd.Parameters.AddWithValue("@id_mag_doc", 0);
                    sqlCmd.Parameters.AddWithValue("@przychod", 0);
                    sqlCmd.Parameters.AddWithValue("@rozchod", 1);
                    // The header here, and later the sum and confirm calls, are sent with kind
                    // "WZ", while the type id comes from the "RW" lookup.
                    sqlCmd.Parameters.AddWithValue("@rodzaj", "WZ");
                    sqlCmd.Parameters.AddWithValue("@wycena", val);
                    sqlCmd.Parameters.AddWithValue("@brutto_netto", brutton);
                    sqlCmd.Parameters.AddWithValue("@id_uzy", userLoginId);
                    sqlCmd.Parameters.AddWithValue("@trybrejestracji", 0);
                    sqlCmd.Parameters.AddWithValue("@marzowy", 0);
                    // If this returns null, execution goes straight to the commit with bRet false,
                    // as in goPZ.
                    var objId = sqlCmd.ExecuteScalar();
                    //dodawanie pozycji dokumentu
                    if (objId != null)
                    {
                        Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_dok_mag {0}", objId));
                        sqlCmd.Parameters.Clear();
                        sqlCmd.CommandType = System.Data.CommandType.Text;
                        // Same tuple layout as in goPZ, except that Item4 (net) is derived and
                        // Item5 (gross) is the document price.
                        var products = new List<Tuple<int, decimal, string, decimal, decimal, string, char>>();

                        foreach (var prod in doc.PrivovioProducts)
                        {
                            int id = 0;
                            string rodzaj_art = "T";
                            bool gotId = false;
                            sqlCmd.Parameters.Clear();
                            sqlCmd.CommandText = "select top 1 a.ID_ARTYKULU, a.RODZAJ from KOD_KRESKOWY kk left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU where kk.KOD_KRESKOWY=@kod and kk.ID_MAGAZYNU = @id_mag";
                            sqlCmd.Parameters.AddWithValue("@kod", (object)prod.Barcode ?? "");
                            sqlCmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                            // As in goPZ, the reader is closed before the next command runs on the
                            // shared connection.
                            using (SqlDataReader dr = sqlCmd.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    // A DBNull id from the LEFT JOIN becomes an empty string and
                                    // fails TryParse, which leads to the exception below.
                                    string idstr = dr["ID_ARTYKULU"].ToString();
                                    rodzaj_art = dr["RODZAJ"].ToString();

                                    if (int.TryParse(idstr, out id))
                                    {
                                        gotId = true;
                                    }
                                    else
                                        Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: artId:{0} error.", idstr));
                                }
                            }
                            // An unmatched barcode is logged and stops the document, as in goPZ.
                            if (gotId)
                            {
                                // The net unit price is derived from the gross Price. For example,
                                // 12.30 at Vat 23 gives 12.30 / 1.23 = 10.00, and 10.00 at Vat 8
                                // gives 9.259..., rounded to 9.26. Item5 keeps the unrounded
                                // document price, so net × (1 + Vat/100) need not equal it
                                // exactly.
                                products.Add(new Tuple<int, decimal, string, decimal, decimal, string, char>(id
                                    , prod.Quantity
                                    , prod.Jm
                                    , Math.Round(prod.Price / (1+(prod.Vat/100))
                                    , 2)
                                    , prod.Price
                                    , ((int)prod.Vat).ToString()
                                    , rodzaj_art[0]));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: brak produktu o kodzie kreskowym {0}", prod.Barcode));
                                throw new Exception(string.Format("brak produktu o kodzie kreskowym {0}", prod.Barcode));
                            }
                        }

                        decimal sum_netto = 0;
                        decimal sum_brut = 0;
                        // The totals combine rounded net prices with gross document prices. For
                        // example, 3 × 10.00 at Vat 8 gives sum_netto 27.78 (3 × 9.26) and
                        // sum_brut 30.00.
                        foreach (var prod in products)
                        {
                            sum_netto += prod.Item2 * prod.Item4;
                            sum_brut += prod.Item2 * prod.Item5;

                            sqlCmd.Parameters.Clear();
                            sqlCmd.CommandType = CommandType.StoredProcedure;
                            sqlCmd.CommandText = "JL_ZatwierdzPozycje";
                            sqlCmd.Parameters.AddWithValue("@id_dok_mag", objId);
                            sqlCmd.Parameters.AddWithValue("@id_dok_handl", 0);
                            sqlCmd.Parameters.AddWithValue("@id_art", prod.Item1);
                            // 'R' marks an outgoing position, where goPZ sends 'P'. The remaining
                            // fields match goPZ.
                            sqlCmd.Parameters.AddWithValue("@rodzaj_poz", 'R');
                            sqlCmd.Parameters.AddWithValue("@rodzaj_art", prod.Item7);
                            sqlCmd.Parameters.AddWithValue("@jednostka", prod.Item3);
                            sqlCmd.Parameters.AddWithValue("@przelicznik", 1);
                            sqlCmd.Parameters.AddWithValue("@ilosc", prod.Item2);
                            sqlCmd.Parameters.AddWithValue("@kodVAT", prod.Item6);
                            sqlCmd.Parameters.AddWithValue("@cena_netto", prod.Item4);
                            sqlCmd.Parameters.AddWithValue("@cena_brutto", prod.Item5);
                            sqlCmd.Parameters.AddWithValue("@cena_netto_wal", 0);
                            sqlCmd.Parameters.AddWithValue("@cena_brutto_wal", 0);
                            sqlCmd.Parameters.AddWithValue("@rabat", 0);
                            sqlCmd.Parameters.AddWithValue("@znak", 2);
                            sqlCmd.Parameters.AddWithValue("@rabat2", 0);
                            sqlCmd.Parameters.AddWithValue("@znak2", 2);
                            sqlCmd.Parameters.AddWithValue("@fifo_lifo", "FIFO");
                            sqlCmd.Parameters.AddWithValue("@ostrzegaj_stan_zero", 0);
                            sqlCmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                            sqlCmd.Parameters.AddWithValue("@wycena", val);
                            sqlCmd.Parameters.AddWithValue("@op_wydano", 0);
                            sqlCmd.Parameters.AddWithValue("@op_przyjeto", 0);
                            sqlCmd.Parameters.AddWithValue("@nr_paczki", "");
                            sqlCmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                            sqlCmd.Parameters.AddWithValue("@id_poz_dostawy", 0);
                            sqlCmd.Parameters.AddWithValue("@zn_ceny", 'k');
                            sqlCmd.Parameters.AddWithValue("@czb_marza", 0);
                            sqlCmd.Parameters.AddWithValue("@nr_serii_we", "");
                            sqlCmd.Parameters.AddWithValue("@data_waznosci_we", 0);
                            // As in goPZ, a null result is only logged, and the item still counts
                            // in both totals.
                            var objId_pozycji = sqlCmd.ExecuteScalar();
                            if (objId_pozycji != null)
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_poz_dok_mag {0} dla produktu {1}", objId_pozycji, prod.Item1));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Nie utworzono id_poz_dok_mag dla produktu {0}", prod.Item1));
                            }
                        }

                        sqlCmd.Parameters.Clear();
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.CommandText = "JL_PobierzFormatNumeracji_Server";

                        sqlCmd.Parameters.AddWithValue("@id_firmy", companyId);
                        sqlCmd.Parameters.AddWithValue("@dokument", 1);
                        sqlCmd.Parameters.AddWithValue("@id_typu", type_id);
                        sqlCmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                        var par1 = sqlCmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50);
                        par1.Direction = ParameterDirection.Output;
                        var par2 = sqlCmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt);
                        par2.Direction = ParameterDirection.Output;
                        var par3 = sqlCmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt);
                        par3.Direction = ParameterDirection.Output;
                        var par4 = sqlCmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt);
                        par4.Direction = ParameterDirection.Output;

                        // The same four outputs as in goPZ are read here. A DBNull value throws
                        // during the conversions below and rolls everything back.
                        sqlCmd.ExecuteNonQuery();
                        string format_num = par1.Value.ToString();
                        int okresnumeracji = Convert.ToInt16(par2.Value); 
                        int num_auto = Convert.ToInt16(par3.Value);
                        int num_niezalezny = Convert.ToInt16(par4.Value);
                        //SUMOWANIE DOKUMENTU MAGAZYNOWEGO

                        sqlCmd.Parameters.Clear();

                        //        @id_dok_mag int,     @rodzaj_dok TCOneRodzajDok,     @nr_filtra	TCofNrDla,	@brutto_netto TCofBrutto,
                        sqlCmd.CommandText = "JL_SumujDokumentMagazynowy";
                        // The header id from the first call links the summing step to this
                        // document.
                        sqlCmd.Parameters.AddWithValue("@id_dok_mag", objId);
                        sqlCmd.Parameters.AddWithValue("@rodzaj_dok", "WZ");
                        sqlCmd.Parameters.AddWithValue("@nr_filtra", 1);
                        sqlCmd.Parameters.AddWithValue("@brutto_netto", brutton);
                        sqlCmd.ExecuteScalar();

                        sqlCmd.Parameters.Clear();
                        //@id_dok_mag int,	@id_typu smallint,	@data int,	@id_kontr int,	@id_mag_doc int,	@rodzaj_dok dbo.TCofRodzajDok,	@przychod tinyint,
                        //@rozchod tinyint,	@suma_netto dbo.TCofNetto,	@suma_brutto dbo.TCofBrutto,	@id_dok_handl int,	@numer dbo.TCofNrDla,	@num_format varchar(255),	@num_okresnumeracji smallint,
                        //@num_auto tinyint,	@num_niezalezny tinyint,	@id_firmy int,	@id_mag int,	@brutto_netto dbo.TCofBrutto,	@dh_suma_netto dbo.TCofNetto,	@dh_suma_brutto dbo.TCofBrutto,
                        //@przeliczaj_ceny tinyint,	@dodaj_ceny_MM tinyint,	@aktualizuj_ceny_sprz_MM tinyint,	@id_kasy smallint,	@wplata_biezaca dbo.TCofNetto,	@zaliczka dbo.TCofNetto,	@id_uzytkownika int,	@id_pracownika int,	@uwagi dbo.TCofUwagi,	@ro_id int,	@ro_forma varchar(255),	@ro_termin int,	@Data_VAT int
                        sqlCmd.CommandText = "JL_ZatwierdzDokumentMagazynowy";
                        sqlCmd.Parameters.AddWithValue("@id_dok_mag", objId);
                        sqlCmd.Parameters.AddWithValue("@id_typu", type_id);
                        sqlCmd.Parameters.AddWithValue("@rodzaj_dok", "WZ");
                        sqlCmd.Parameters.AddWithValue("@data", ts.Days + 36163);
                        sqlCmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                        sqlCmd.Parameters.AddWithValue("@id_mag_doc", 0);
                        sqlCmd.Parameters.AddWithValue("@przychod", 0);
                        sqlCmd.Parameters.AddWithValue("@rozchod", 1);
                        sqlCmd.Parameters.AddWithValue("@suma_netto", sum_netto);
                        sqlCmd.Parameters.AddWithValue("@suma_brutto", sum_brut);
                        sqlCmd.Parameters.AddWithValue("@id_dok_handl", 0);
                        // The same numbering rule as in goPZ: "<auto>" when num_auto is 1,
                        // otherwise doc.Number.
                        if (num_auto == 1)
                            sqlCmd.Parameters.AddWithValue("@numer", "<auto>");
                        else
                            sqlCmd.Parameters.AddWithValue("@numer", doc.Number);

                        sqlCmd.Parameters.AddWithValue("@num_format", format_num);
                        sqlCmd.Parameters.AddWithValue("@num_okresnumeracji", okresnumeracji);
                        sqlCmd.Parameters.AddWithValue("@num_auto", num_auto);
                        sqlCmd.Parameters.AddWithValue("@num_niezalezny", num_niezalezny);
                        sqlCmd.Parameters.AddWithValue("@id_firmy", companyId);
                        sqlCmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        sqlCmd.Parameters.AddWithValue("@brutto_netto", brutton);
                        sqlCmd.Parameters.AddWithValue("@dh_suma_netto", 0);
                        sqlCmd.Parameters.AddWithValue("@dh_suma_brutto", 0);
                        sqlCmd.Parameters.AddWithValue("@przeliczaj_ceny", 0);
                        sqlCmd.Parameters.AddWithValue("@dodaj_ceny_MM", 0);
                        sqlCmd.Parameters.AddWithValue("@aktualizuj_ceny_sprz_MM", 0);
                        sqlCmd.Parameters.AddWithValue("@id_kasy", 1);
                        sqlCmd.Parameters.AddWithValue("@wplata_biezaca", 0);
                        sqlCmd.Parameters.AddWithValue("@zaliczka", 0);
                        sqlCmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                        sqlCmd.Parameters.AddWithValue("@id_pracownika", 1);
                        sqlCmd.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");
                        sqlCmd.Parameters.AddWithValue("@ro_id", 0);
                        sqlCmd.Parameters.AddWithValue("@ro_forma", "");
                        sqlCmd.Parameters.AddWithValue("@ro_termin", 0);
                        sqlCmd.Parameters.AddWithValue("@Data_VAT", ts.Days + 36163);
                        sqlCmd.ExecuteScalar();

                        bRet = true;
                    }

                }
                // As in goPZ, the commit also runs when the header call returned null.
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Any exception ends here with its message in s; earlier calls are rolled back
                // by this method.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                // The message carries doc.DocType and the exception text, for example the barcode
                // of the first product that could not be resolved.
                s = String.Format("nie utworzono dokumentu {0}: {1}", doc.DocType, ex.Message);
                return false;
            }

            // This line is reached only without an exception. A false bRet means the header call
            // returned null.
            s = bRet ? String.Format("utworzono dokument {0}", doc.DocType) : String.Format("nie utworzono dokumentu {0}", doc.DocType);

            return bRet ? true : false;

        }
    }
}
