/*
 * Writes two kinds of warehouse document into the warehouse database through its stored
 * procedures: a transfer document saved as a warehouse document of kind "MW", and a goods release
 * document of kind "WZ". Both methods run the same steps inside one transaction on the shared
 * sqlConn. They look up the document type through getIdTypu and insert the header with
 * JL_DodajDokumentMagazynowy. Every product is resolved to an article id and kind before any
 * position is written, and positions are added with JL_ZatwierdzPozycje. The document is then
 * numbered with JL_PobierzFormatNumeracji_Server, summed with JL_SumujDokumentMagazynowy, approved
 * with JL_ZatwierdzDokumentMagazynowy and committed. Any exception rolls everything back, and the
 * out string always receives a Polish status message. In completion mode the WZ path also links
 * its positions to order positions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Privovio.CommonLib;
using Privovio.Model;
using System.Collections.Generic;
using System.Linq;


namespace Privovio.WaproMagPlugin
{
    public partial class WaproMagPlugin : Privovio.CommonLib.IBasePlugin, Privovio.CommonLib.IWarehousePlugin
    {
        #region DOKUMENTY MAGAZYNOWE

        /// <summary>
        /// Returns true only when the header was created and every later step ran without an
        /// exception before the commit. The out parameter s is assigned on every path. The date
        /// argument is ts.Days plus a fixed offset, used the same way for the header, the
        /// positions, the approval and Data_VAT. For example, ts.Days = 20000 is sent as 56163.
        /// </summary>
        bool CreateMmDocument(PrivovioDocument doc, TimeSpan ts, out string s)
        {
            // Stays false when the header procedure returns no row; that branch rolls back and
            // produces the "nie utworzono" message.
            bool result = false;
            s = "";

            //od wersji 1.6.6 WAPromag wymusza, aby dokumenty MM były 'kierowane przez' dokumenty WZ. Chodzi o to, żeby zapisywąły
            //stany magazynowe. Zrobiłem to tak, że teraz dokumenty MM są zapisywane w Dokumentach Magazynowych

            //logowanie
            Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: procedura tworzenia dokumentu MM na magazynie {0}", doc.WarehouseId));

            // Each tuple holds the type id, the valuation name and the net/gross mode, and only
            // the first tuple is used. On an empty list the method returns before any transaction
            // is opened, with s holding only the service message, because s was empty before the
            // append.
            List<Tuple<int, string, string>> typy = getIdTypu("MAG", "MW");
            if (typy.Count == 0)
            {
                s += " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }

            // Declared outside the try so that the catch block can roll back whatever was started.
            // It stays null if the failure happens before BeginTransaction.
            SqlTransaction tran = null;
            try
            {
                int idTyp = typy.First().Item1;
                // The valuation letter is 'Z' only for an exact "Zakupu" match. Any other value,
                // including null or a different case, gives 'S'.
                char w = typy.First().Item2 == "Zakupu" ? 'Z' : 'S';
                // Normalises the mode to exactly "Netto" or "Brutto". Anything else, such as null
                // or "netto" in lower case, becomes "Netto". The same bn value is reused for the
                // header, the summing and the approval.
                string bn = typy.First().Item3 != "Netto" && typy.First().Item3 != "Brutto" ? "Netto" : typy.First().Item3;

                // One command object is reused for every call in the transaction, so each new
                // CommandText is preceded by Parameters.Clear(). Parameters added with
                // AddWithValue would otherwise pile up onto the next call.
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "JL_DodajDokumentMagazynowy";
                    // BeginTransaction needs sqlConn to be open already. Setting cmd.Transaction
                    // once covers every later use of cmd, because the same object is reused
                    // throughout.
                    tran = sqlConn.BeginTransaction();
                    cmd.Transaction = tran;
                    cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                    // Same date conversion as in the approval step; changing it here without
                    // changing the others would give the header and its positions different dates.
                    cmd.Parameters.AddWithValue("@data", ts.Days + (36163));
                    cmd.Parameters.AddWithValue("@id_typu", idTyp);
                    cmd.Parameters.AddWithValue("@id_kontr", 0);
                    // For this document the other warehouse id travels in doc.ContractorId and
                    // goes into @id_mag_doc, while @id_kontr is 0. The WZ path does the reverse.
                    // If ContractorId can't be converted to an int, the exception is caught below
                    // and the transaction is rolled back.
                    cmd.Parameters.AddWithValue("@id_mag_doc", Convert.ToInt32(doc.ContractorId));
                    cmd.Parameters.AddWithValue("@przychod", 0);
                    cmd.Parameters.AddWithValue("@rozchod", 1);
                    cmd.Parameters.AddWithValue("@rodzaj", "MW");
                    cmd.Parameters.AddWithValue("@wycena", w);
                    cmd.Parameters.AddWithValue("@brutto_netto", bn);
                    cmd.Parameters.AddWithValue("@id_uzy", userLoginId);
                    cmd.Parameters.AddWithValue("@trybrejestracji", 0); //od teraz zakładamy, że nie stosujemy systemu magazynowego z Kasami (0) 
                    cmd.Parameters.AddWithValue("@marzowy", 0);

                    object idWapDocument;
                    // ExecuteScalar returns the first column of the first row, which is taken as
                    // the new document id. A null result means no row came back, and the else
                    // branch at the end rolls back.
                    object r = cmd.ExecuteScalar();
                    if (r != null)
                    {
                        Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_dok_mag {0}", r));
                        idWapDocument = r;

                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.Text;

                        // Item7 holds the first character of the article's RODZAJ column. This
                        // first loop only validates and collects data. A single unresolved barcode
                        // therefore throws before any position is written, and the whole
                        // transaction is rolled back.
                        List<Tuple<int, decimal, String, decimal, decimal, string, char>> ps = new List<Tuple<int, decimal, String, decimal, decimal, string, char>>();

                        //id artykułu | ilość | jm | cena netto | cena brutto | vat
                        //pętla w celu walidacji i przygotowania danych

                        foreach (Product p in doc.PrivovioProducts)
                        {
                            int idArt = 0;
                            string wa = "T";
                            // Becomes true only when a row was found and its ID_ARTYKULU parsed as
                            // an int. Every other outcome falls through to the throw below.
                            bool boo = false;

                            cmd.Parameters.Clear();
                            // Each barcode is resolved per warehouse, and only the first match is
                            // used. If no row matches, the product is logged and the document is
                            // not created.
                            cmd.CommandText = "select top 1 a.ID_ARTYKULU, a.RODZAJ from KOD_KRESKOWY kk left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU where kk.KOD_KRESKOWY=@kod_kreskowy and kk.ID_MAGAZYNU = @id_magazynu";
                            cmd.Parameters.AddWithValue("@kod_kreskowy", (object)p.Barcode ?? "");
                            cmd.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);
                            // The reader is disposed before the next command runs on the same
                            // connection. A connection without multiple active result sets allows
                            // only one open reader at a time.
                            using (SqlDataReader sr = cmd.ExecuteReader())
                            {
                                if (sr.Read())
                                {
                                    // Because of the left join, a barcode row with no matching
                                    // article yields DBNull. ToString() turns that into an empty
                                    // string, TryParse fails, and the product ends up in the
                                    // exception path.
                                    string artId = sr["ID_ARTYKULU"].ToString();
                                    // wa[0] is taken later, so this path expects RODZAJ to be
                                    // non-empty for a found article.
                                    wa = sr["RODZAJ"].ToString();
                                    if (int.TryParse(artId, out idArt))
                                    {
                                        boo = true;
                                    }
                                    else
                                    {
                                        Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: artId:{0} error.", artId));
                                    }
                                }
                            }

                            if (boo)
                            {
                                // Here Price is treated as the net price, and gross is net plus
                                // VAT, rounded to 2 places. For example, price 10.00 with Vat 23
                                // gives gross 12.30. The VAT code is the truncated integer as
                                // text, so 23 gives "23" and 7.5 gives "7".
                                ps.Add(new Tuple<int, decimal, string, decimal, decimal, string, char>(idArt, p.Quantity, p.Jm, p.Price, Math.Round(p.Price + p.Price * p.Vat / 100, 2), ((int)p.Vat).ToString(), wa[0]));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: brak produktu o kodzie kreskowym {0}", p.Barcode));
                                // The exception leaves both loops, reaches the outer catch, rolls
                                // back the header already inserted, and puts e.Message into s.
                                throw new Exception(string.Format("brak produktu o kodzie kreskowym {0}", p.Barcode));
                            }
                        }

                        //tutaj przetwarzamy 
                        decimal sumNetto = 0;
                        // The sums add quantity times unit price without further rounding. For
                        // example, 3 × 10.00 adds 30.00 to sumNetto and 3 × 12.30 adds 36.90 to
                        // sumBrutto. Both are passed to the approval procedure.
                        decimal sumBrutto = 0;

                        foreach (Tuple<int, decimal, string, decimal, decimal, string, char> item in ps)
                        {
                            sumNetto += item.Item2 * item.Item4;
                            sumBrutto += item.Item2 * item.Item5;

                            cmd.Parameters.Clear();
                            // The command type must be switched back because the barcode lookups
                            // left it as Text.
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "JL_ZatwierdzPozycje";
                            cmd.Parameters.AddWithValue("@id_dok_mag", idWapDocument);
                            cmd.Parameters.AddWithValue("@id_dok_handl", 0);
                            cmd.Parameters.AddWithValue("@id_art", item.Item1);
                            // The constant position arguments in this block match the WZ method
                            // one for one, so a change to one method should be mirrored in the
                            // other.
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
                            cmd.Parameters.AddWithValue("@data", ts.Days + (36163));
                            cmd.Parameters.AddWithValue("@wycena", w);
                            cmd.Parameters.AddWithValue("@op_wydano", 0);
                            cmd.Parameters.AddWithValue("@op_przyjeto", 0);
                            cmd.Parameters.AddWithValue("@nr_paczki", "");
                            cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                            cmd.Parameters.AddWithValue("@id_poz_dostawy", 0);
                            cmd.Parameters.AddWithValue("@zn_ceny", 'k');
                            cmd.Parameters.AddWithValue("@czb_marza", 0);
                            cmd.Parameters.AddWithValue("@nr_serii_we", "");
                            cmd.Parameters.AddWithValue("@data_waznosci_we", 0);

                            // A null result is only logged. The loop continues, and that item's
                            // net and gross are still counted in the sums.
                            r = cmd.ExecuteScalar();
                            if (r != null)
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_poz_dok_mag {0} dla produktu {1}", r, item.Item1));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Nie utworzono id_poz_dok_mag dla produktu {0}", item.Item1));
                            }
                        }

                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Numbering is read only after all positions exist. The four output values
                        // feed the approval call below.
                        cmd.CommandText = "JL_PobierzFormatNumeracji_Server";
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@dokument", 1);
                        cmd.Parameters.AddWithValue("@id_typu", idTyp);
                        cmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);

                        SqlParameter format_num;
                        SqlParameter okresnumeracji;
                        SqlParameter Parametr1; //numer automatyczny
                        SqlParameter Parametr2; //numer niezależny
                        // Output parameters are added with explicit types (and a size for the
                        // string) so that the provider can return their values after
                        // ExecuteNonQuery.
                        format_num = cmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50);
                        format_num.Direction = ParameterDirection.Output;
                        okresnumeracji = cmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt);
                        okresnumeracji.Direction = ParameterDirection.Output;
                        Parametr1 = cmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt);
                        Parametr1.Direction = ParameterDirection.Output;
                        Parametr2 = cmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt);
                        Parametr2.Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();

                        string numFormat = format_num.Value.ToString();
                        // If the procedure leaves any of these outputs as NULL, Convert.ToInt16
                        // throws on DBNull and the whole document is rolled back.
                        int numOkresnumeracji = System.Convert.ToInt16(okresnumeracji.Value);
                        int numAuto = System.Convert.ToInt16(Parametr1.Value);
                        int numNiezalezny = System.Convert.ToInt16(Parametr2.Value);

                        cmd.Parameters.Clear();
                        // This still runs as a stored procedure, because CommandType was not
                        // changed after the numbering call. Its scalar result is ignored.
                        cmd.CommandText = "JL_SumujDokumentMagazynowy";
                        cmd.Parameters.AddWithValue("@id_dok_mag", idWapDocument);
                        cmd.Parameters.AddWithValue("@rodzaj_dok", "MW");
                        cmd.Parameters.AddWithValue("@nr_filtra", 1);
                        cmd.Parameters.AddWithValue("@brutto_netto", bn);
                        cmd.ExecuteScalar();

                        //zatwierdź dokument
                        cmd.Parameters.Clear();
                        // The approval repeats the header's type, date, warehouse pair and flags,
                        // and adds the sums and numbering values gathered above.
                        cmd.CommandText = "JL_ZatwierdzDokumentMagazynowy";
                        cmd.Parameters.AddWithValue("@id_dok_mag", idWapDocument);
                        cmd.Parameters.AddWithValue("@id_typu", idTyp);
                        cmd.Parameters.AddWithValue("@rodzaj_dok", "MW");
                        cmd.Parameters.AddWithValue("@data", ts.Days + (36163));
                        cmd.Parameters.AddWithValue("@id_kontr", 0);
                        cmd.Parameters.AddWithValue("@id_mag_doc", Convert.ToInt32(doc.ContractorId));
                        cmd.Parameters.AddWithValue("@przychod", 0);
                        cmd.Parameters.AddWithValue("@rozchod", 1);
                        cmd.Parameters.AddWithValue("@suma_netto", sumNetto);
                        cmd.Parameters.AddWithValue("@suma_brutto", sumBrutto);
                        cmd.Parameters.AddWithValue("@id_dok_handl", 0);
                        // When the numbering settings report automatic numbering (value 1), the
                        // literal "<auto>" is sent. Otherwise the caller's doc.Number is used as
                        // given.
                        if (numAuto == 1)
                        {
                            cmd.Parameters.AddWithValue("@numer", "<auto>");
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@numer", doc.Number);
                        }
                        cmd.Parameters.AddWithValue("@num_format", numFormat);
                        cmd.Parameters.AddWithValue("@num_okresnumeracji", numOkresnumeracji);
                        cmd.Parameters.AddWithValue("@num_auto", numAuto);
                        cmd.Parameters.AddWithValue("@num_niezalezny", numNiezalezny);
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        cmd.Parameters.AddWithValue("@brutto_netto", bn);
                        cmd.Parameters.AddWithValue("@dh_suma_netto", 0);
                        cmd.Parameters.AddWithValue("@dh_suma_brutto", 0);
                        cmd.Parameters.AddWithValue("@przeliczaj_ceny", 0);
                        // Both of these flags are 1 here and 0 in the WZ method. Together with the
                        // kind and the warehouse/contractor arguments, they are the only
                        // differences between the two approval calls.
                        cmd.Parameters.AddWithValue("@dodaj_ceny_MM", 1);
                        cmd.Parameters.AddWithValue("@aktualizuj_ceny_sprz_MM", 1);
                        cmd.Parameters.AddWithValue("@id_kasy", 1);
                        cmd.Parameters.AddWithValue("@wplata_biezaca", 0);
                        cmd.Parameters.AddWithValue("@zaliczka", 0);
                        cmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                        cmd.Parameters.AddWithValue("@id_pracownika", 1);
                        // This remark is fixed for this document, whereas the WZ path builds its
                        // remark in completion mode.
                        cmd.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");
                        cmd.Parameters.AddWithValue("@ro_id", 0);
                        cmd.Parameters.AddWithValue("@ro_forma", "");
                        cmd.Parameters.AddWithValue("@ro_termin", 0);
                        cmd.Parameters.AddWithValue("@Data_VAT", ts.Days + (36163));
                        cmd.ExecuteScalar();

                        // The commit is reached only after the header returned an id and all later
                        // calls completed.
                        tran.Commit();
                        result = true;
                    }
                    else
                    {
                        // This branch is reached when the header procedure returned no row, so
                        // result stays false.
                        tran.Rollback();
                    }
                }
            }
            catch (Exception e)
            {
                // The rollback has its own try so that a failing rollback, for example on a broken
                // connection, can't replace the original error message in s.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                s = string.Format("nie utworzono dokumentu {0}: {1}", doc.DocType, e.Message);
                return false;
            }

            if (result)
            {
                s = string.Format("utworzono dokument {0}", doc.DocType);
            }
            else
            {
                s = string.Format("nie utworzono dokumentu {0}", doc.DocType);
            }
            // Equivalent to returning result; s already holds the matching success or failure
            // text.
            return result ? true : false;
        }

        //goods release
        bool CreateWzDocument(PrivovioDocument doc, TimeSpan ts, out string s, bool isComplete = false, int zamowId = 0, Dictionary<int, int> pozycjeZamId = null)
        {
            // Creates a goods release document. In completion mode (isComplete) the article id is
            // read from p.Description instead of a barcode, and the remark changes. Each position
            // is also linked to an order position: zamowId is the order id, and pozycjeZamId maps
            // article id to order position id. Returns true when the approval call completed and
            // the commit ran.
            bool result = false;
            s = "";

            //logowanie
            Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: procedura tworzenia dokumentu WZ na magazynie {0}", doc.WarehouseId));

            // Same type lookup and early return as the transfer method, here for type "WZ".
            List<Tuple<int, string, string>> typy = getIdTypu("MAG", "WZ");
            if(typy.Count == 0)
            {
                s += " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }

            SqlTransaction tran = null;
            try
            {
                int idTyp = typy.First().Item1;
                char w = typy.First().Item2=="Zakupu"?'Z':'S';
                // Same normalisation as in the transfer method; non-matching modes become "Netto".
                string bn = typy.First().Item3!="Netto" && typy.First().Item3!="Brutto"?"Netto":typy.First().Item3;

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;
                    tran = sqlConn.BeginTransaction();
                    cmd.Transaction = tran;
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "JL_DodajDokumentMagazynowy";
                    cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                    cmd.Parameters.AddWithValue("@data", ts.Days + (36163));
                    cmd.Parameters.AddWithValue("@id_typu", idTyp);
                    // Here the contractor id goes into @id_kontr as given, and @id_mag_doc is 0.
                    // This is the reverse of the transfer document.
                    cmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                    cmd.Parameters.AddWithValue("@id_mag_doc", 0);
                    cmd.Parameters.AddWithValue("@przychod", 0);
                    cmd.Parameters.AddWithValue("@rozchod", 1);
                    cmd.Parameters.AddWithValue("@rodzaj", "WZ");
                    cmd.Parameters.AddWithValue("@wycena", w);
                    cmd.Parameters.AddWithValue("@brutto_netto", bn);
                    cmd.Parameters.AddWithValue("@id_uzy", userLoginId);
                    cmd.Parameters.AddWithValue("@trybrejestracji", 0); //od teraz zakładamy, że nie stosujemy systemu magazynowego z Kasami (0) 
                    cmd.Parameters.AddWithValue("@marzowy", 0);

                    object idWapDocument;
                    // A null id skips straight to the commit below, with result still false.
                    object r = cmd.ExecuteScalar();
                    if (r != null)
                    {
                        Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_dok_mag {0}", r));
                        idWapDocument = r;

                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.Text;

                        List<Tuple<int, decimal, String, decimal, decimal, string, char>> ps = new List<Tuple<int, decimal, String, decimal, decimal, string, char>>();

                        //id artykułu | ilość | jm | cena netto | cena brutto | vat
                        //pętla w celu walidacji i przygotowania danych
                        foreach (Product p in doc.PrivovioProducts)
                        {
                            int idArt = 0;
                            string wa = "T";
                            bool boo = false;
                            // Cleared only when, in completion mode, Description is not an
                            // integer. The lookup is then skipped, boo stays false, and the
                            // product is thrown out with the barcode message even though no
                            // barcode was used.
                            bool boo2 = true;

                            if (isComplete)
                            {
                                if (int.TryParse(p.Description, out idArt))
                                {
                                    // In completion mode the article is selected directly by id,
                                    // with no warehouse filter and no parameters. The parameter
                                    // list stays empty from the Clear() above, because this branch
                                    // adds none.
                                    cmd.CommandText = string.Format("select top 1 ID_ARTYKULU, RODZAJ from ARTYKUL where ID_ARTYKULU = {0}", idArt);
                                }
                                else
                                {
                                    Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: artId:{0} completion process error", p.Description));
                                    boo2 = false;
                                }
                            }
                            if (!isComplete)
                            {
                                // Outside completion mode the lookup is the same per-warehouse
                                // barcode lookup used by the transfer method.
                                cmd.Parameters.Clear();
                                cmd.CommandText = "select top 1 a.ID_ARTYKULU, a.RODZAJ from KOD_KRESKOWY kk left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU where kk.KOD_KRESKOWY=@kod_kreskowy and kk.ID_MAGAZYNU = @id_magazynu";
                                cmd.Parameters.AddWithValue("@kod_kreskowy", (object)p.Barcode ?? "");
                                cmd.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);
                            }
                            if (boo2)
                            {
                                // The reader is disposed before the next command runs, for the
                                // same single-open-reader reason as in the transfer method.
                                using (SqlDataReader sr = cmd.ExecuteReader())
                                {
                                    if (sr.Read())
                                    {
                                        string artId = sr["ID_ARTYKULU"].ToString();
                                        wa = sr["RODZAJ"].ToString();
                                        if (int.TryParse(artId, out idArt))
                                        {
                                            boo = true;
                                        }
                                        else
                                        {
                                            Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: artId:{0} error.", artId));
                                        }
                                    }
                                }
                            }
                            // Only a resolved product passes. Any unresolved product throws below
                            // and rolls back the whole document, including the header.
                            if (boo)
                            {
                                // Products with zero or negative quantity are dropped silently,
                                // but they must still resolve, or the throw below fires. Here
                                // Price is treated as gross, and net is Price divided by (1 +
                                // Vat/100), rounded to 2 places. For example, 12.30 with Vat 23
                                // gives net 10.00; with Vat 0, net equals the price.
                                if (p.Quantity > 0)
                                    ps.Add(new Tuple<int, decimal, string, decimal, decimal, string, char>(idArt, p.Quantity, p.Jm, Math.Round(p.Price / (1 + p.Vat / 100), 2), p.Price, ((int)p.Vat).ToString(), wa[0]));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: brak produktu o kodzie kreskowym {0}", p.Barcode));
                                // Reaches the outer catch, which rolls back and chooses the
                                // completion or normal message depending on isComplete.
                                throw new Exception(string.Format("brak produktu o kodzie kreskowym {0}", p.Barcode));
                            }
                        }

                        //tutaj przetwarzamy 
                        decimal sumNetto = 0;
                        // The sums add quantity times unit price, as in the transfer method. Here
                        // the gross side is the caller's price, and the net side is derived from
                        // it.
                        decimal sumBrutto = 0;

                        //JEŻELI WIERSZ MA TO ZAPISUJ W JEGO KONTEKŚCIE POW_ZAMOWIENIE
                        // + POZYCJA_STOLIKA = idArt (zakładamy, że to nie może się powtórzyć)
                        Dictionary<int, object> ZamowiGoOut = new Dictionary<int, object>();
                        // ZamowiGoOut maps article id to the new position id, and ZamowiGoQ maps
                        // article id to the quantity as text. Both are used only by the completion
                        // linking below.
                        Dictionary<int, string> ZamowiGoQ = new Dictionary<int, string>();

                        foreach (Tuple<int, decimal, string, decimal, decimal, string, char> item in ps)
                        {
                            sumNetto += item.Item2 * item.Item4;
                            sumBrutto += item.Item2 * item.Item5;

                            cmd.Parameters.Clear();
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "JL_ZatwierdzPozycje";
                            cmd.Parameters.AddWithValue("@id_dok_mag", idWapDocument);
                            cmd.Parameters.AddWithValue("@id_dok_handl", 0);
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
                            cmd.Parameters.AddWithValue("@data", ts.Days + (36163));
                            cmd.Parameters.AddWithValue("@wycena", w);
                            cmd.Parameters.AddWithValue("@op_wydano", 0);
                            cmd.Parameters.AddWithValue("@op_przyjeto", 0);
                            cmd.Parameters.AddWithValue("@nr_paczki", "");
                            cmd.Parameters.AddWithValue("@tryb_rejestracji", 0);
                            cmd.Parameters.AddWithValue("@id_poz_dostawy", 0);
                            cmd.Parameters.AddWithValue("@zn_ceny", 'k');
                            cmd.Parameters.AddWithValue("@czb_marza", 0);
                            cmd.Parameters.AddWithValue("@nr_serii_we", "");
                            cmd.Parameters.AddWithValue("@data_waznosci_we", 0);

                            r = cmd.ExecuteScalar();
                            if (r != null)
                            {
                                // Only the first position per article is recorded. A later
                                // position for the same article id is written to the document but
                                // is not linked to the order.
                                if (!ZamowiGoOut.ContainsKey(item.Item1))
                                {
                                    ZamowiGoOut.Add(item.Item1, r);
                                    // The quantity is formatted with two decimals and a dot, so
                                    // that it can be placed in SQL text as a number regardless of
                                    // culture. For example, 2.5 becomes "2.50" even where ToString
                                    // would produce "2,50".
                                    ZamowiGoQ.Add(item.Item1, item.Item2.ToString("0.00").Replace(',', '.'));
                                }
                            }

                            if (r != null)
                            {
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Utworzono id_poz_dok_mag {0} dla produktu {1}", r, item.Item1));
                            }
                            else
                            {
                                // As in the transfer method, a missing position id is only logged.
                                // The item stays in the sums, and it gets no entry in the linking
                                // dictionaries.
                                Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Nie utworzono id_poz_dok_mag dla produktu {0}", item.Item1));
                            }
                        }

                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Numbering is read after all positions have been added, exactly as in the
                        // transfer method.
                        cmd.CommandText = "JL_PobierzFormatNumeracji_Server";
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@dokument", 1);
                        cmd.Parameters.AddWithValue("@id_typu", idTyp);
                        cmd.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                        
                        SqlParameter format_num;
                        SqlParameter okresnumeracji;
                        SqlParameter Parametr1; //numer automatyczny
                        SqlParameter Parametr2; //numer niezależny
                        format_num = cmd.Parameters.Add("@format_num", SqlDbType.VarChar, 50);
                        format_num.Direction = ParameterDirection.Output;
                        okresnumeracji = cmd.Parameters.Add("@okresnumeracji", SqlDbType.TinyInt);
                        okresnumeracji.Direction = ParameterDirection.Output;
                        Parametr1 = cmd.Parameters.Add("@Parametr1", SqlDbType.TinyInt);
                        Parametr1.Direction = ParameterDirection.Output;
                        Parametr2 = cmd.Parameters.Add("@Parametr2", SqlDbType.TinyInt);
                        Parametr2.Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();

                        string numFormat = format_num.Value.ToString();
                        int numOkresnumeracji = System.Convert.ToInt16(okresnumeracji.Value);
                        int numAuto = System.Convert.ToInt16(Parametr1.Value);
                        int numNiezalezny = System.Convert.ToInt16(Parametr2.Value);

                        cmd.Parameters.Clear();
                        cmd.CommandText = "JL_SumujDokumentMagazynowy";
                        cmd.Parameters.AddWithValue("@id_dok_mag", idWapDocument);
                        // The summing uses the same kind code "WZ" as the header; the result is
                        // not used.
                        cmd.Parameters.AddWithValue("@rodzaj_dok", "WZ");
                        cmd.Parameters.AddWithValue("@nr_filtra", 1);
                        cmd.Parameters.AddWithValue("@brutto_netto", bn);
                        cmd.ExecuteScalar();

                        // Local wall-clock time in 24-hour form, used only inside the completion
                        // remark.
                        string timE = DateTime.Now.ToString("HH:mm");

                        //zatwierdź dokument - standardowa procedura
                        cmd.Parameters.Clear();
                        cmd.CommandText = "JL_ZatwierdzDokumentMagazynowy";
                        cmd.Parameters.AddWithValue("@id_dok_mag", idWapDocument);
                        cmd.Parameters.AddWithValue("@id_typu", idTyp);
                        cmd.Parameters.AddWithValue("@rodzaj_dok", "WZ");
                        cmd.Parameters.AddWithValue("@data", ts.Days + (36163));
                        cmd.Parameters.AddWithValue("@id_kontr", doc.ContractorId);
                        cmd.Parameters.AddWithValue("@id_mag_doc", 0);
                        cmd.Parameters.AddWithValue("@przychod", 0);
                        cmd.Parameters.AddWithValue("@rozchod", 1);
                        cmd.Parameters.AddWithValue("@suma_netto", sumNetto);
                        cmd.Parameters.AddWithValue("@suma_brutto", sumBrutto);
                        cmd.Parameters.AddWithValue("@id_dok_handl", 0);
                        if (numAuto == 1)
                        {
                            cmd.Parameters.AddWithValue("@numer", "<auto>");
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@numer", doc.Number);
                        }
                        cmd.Parameters.AddWithValue("@num_format", numFormat);
                        cmd.Parameters.AddWithValue("@num_okresnumeracji", numOkresnumeracji);
                        cmd.Parameters.AddWithValue("@num_auto", numAuto);
                        cmd.Parameters.AddWithValue("@num_niezalezny", numNiezalezny);
                        cmd.Parameters.AddWithValue("@id_firmy", companyId);
                        cmd.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        cmd.Parameters.AddWithValue("@brutto_netto", bn);
                        cmd.Parameters.AddWithValue("@dh_suma_netto", 0);
                        cmd.Parameters.AddWithValue("@dh_suma_brutto", 0);
                        cmd.Parameters.AddWithValue("@przeliczaj_ceny", 0);
                        // These two flags are 0 for a goods release, whereas the transfer method
                        // passes 1.
                        cmd.Parameters.AddWithValue("@dodaj_ceny_MM", 0);
                        cmd.Parameters.AddWithValue("@aktualizuj_ceny_sprz_MM", 0);
                        cmd.Parameters.AddWithValue("@id_kasy", 1);
                        cmd.Parameters.AddWithValue("@wplata_biezaca", 0);
                        cmd.Parameters.AddWithValue("@zaliczka", 0);
                        cmd.Parameters.AddWithValue("@id_uzytkownika", userLoginId);
                        cmd.Parameters.AddWithValue("@id_pracownika", 1);
                        // The completion remark combines the document number, doc.Uwagi and the
                        // time. For example, number "Z/5", remark "stół 3" and 14:05 give
                        // "kompletacja:Z/5 (stół 3 14:05)".
                        cmd.Parameters.AddWithValue("@uwagi", isComplete?string.Format("kompletacja:{0} ({1} {2})", doc.Number, doc.Uwagi, timE):"z urządzenia mobilnego");
                        cmd.Parameters.AddWithValue("@ro_id", 0);
                        cmd.Parameters.AddWithValue("@ro_forma", "");
                        cmd.Parameters.AddWithValue("@ro_termin", 0);
                        cmd.Parameters.AddWithValue("@Data_VAT", ts.Days + (36163));
                        cmd.ExecuteScalar();

                        // Set before the linking step, because a failure while linking is caught
                        // inside and does not undo the document.
                        result = true;

                        try
                        {
                            if (isComplete) //ostatnio kiedy tego próbowałem dierwsze sprawdzanie wykrywało, że wygląda to na atak z SQL, 
                            {
                                //trzeba było utworzyć bezpośrednią komendę SQL (Insert into)
                                cmd.Parameters.Clear();
                                // The linking statements run as text commands on the same
                                // transaction, so they are committed or rolled back together with
                                // the document.
                                cmd.CommandType = CommandType.Text;

                                foreach (KeyValuePair<int, object> o in ZamowiGoOut)
                                {
                                    // Articles that have no entry in pozycjeZamId are skipped, so
                                    // only positions the caller mapped to an order position are
                                    // linked.
                                    if (pozycjeZamId.ContainsKey(o.Key))
                                    {
                                        //Zapisz pozycje tabeli.
                                        cmd.CommandText = string.Format(@"Insert into TABELA_POWIAZAN_ZAMOWIEN with(rowlock) (ID_POZ_DOK_MAG, ID_POZYCJI_ZAMOWIENIA, ZREALIZOWANO, ID_ZAMOWIENIA, REZ_REALIZ) 
                                                                  values({0}, {1}, {2}, {3}, 2)", o.Value, pozycjeZamId[o.Key], ZamowiGoQ[o.Key], zamowId);
                                        // Inserts one link row per mapped article. It records the
                                        // position id, the order position id, the realised
                                        // quantity from ZamowiGoQ and the order id, with a fixed
                                        // last value of 2.
                                        cmd.ExecuteNonQuery();

                                        //I dodaj wiązanie do pozycje_dokumentu_magazynowego.
                                        cmd.CommandText = string.Format(@"Update POZYCJA_DOKUMENTU_MAGAZYNOWEGO set ID_POZ_ZAM = {0} where ID_POZ_DOK_MAG = {1}", pozycjeZamId[o.Key], o.Value);
                                        // After the insert, the same order position id is written
                                        // onto the warehouse position row, so the link is recorded
                                        // on both sides.
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception is only logged and not rethrown. The commit below
                            // still runs, and links written before the failure stay in place.
                            Logger.DefaultLogger.Log(string.Format("WaproMagPlugin: Problem TABELA_POWIAZAN_ZAMOWIEN: {0}", ex.Message));
                        }
                    }
                }
                // The commit runs after the using block whether or not the header was created. In
                // the null-header case nothing else was written, and result stays false.
                tran.Commit();
            }
            catch (Exception e)
            {
                // The separate try keeps a failing rollback from hiding the original error
                // message.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                if (isComplete)
                {
                    // In completion mode the failure message names the WZ as settling the source
                    // document type.
                    s = string.Format("nie utworzono dokumentu WZ, rozliczającego {0}: {1}", doc.DocType, e.Message);
                }
                else
                {
                    s = string.Format("nie utworzono dokumentu {0}: {1}", doc.DocType, e.Message);
                }
                return false;
            }

            // In completion mode the success and failure messages describe the WZ as settling
            // doc.DocType; otherwise they match the transfer method's wording.
            if (isComplete)
            {
                if (result)
                {
                    s = string.Format("utworzono dokument WZ rozliczający {0}", doc.DocType);
                }
                else
                {
                    s = string.Format("nie utworzono dokumentu WZ rozliczającego {0}", doc.DocType);
                }
            }
            else
            {
                if (result)
                {
                    s = string.Format("utworzono dokument {0}", doc.DocType);
                }
                else
                {
                    s = string.Format("nie utworzono dokumentu {0}", doc.DocType);
                }
            }
            // Equivalent to returning result; s always holds the matching message by this point.
            return result ? true : false;
        }

        #endregion
    }
}
