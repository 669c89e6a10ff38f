/*
 * Serves warehouse requests from a SQL Server database and turns incoming documents into EDI text
 * files. Products, documents, contractors, warehouses and batch attributes are read through FOR
 * XML queries and returned as XmlDocument objects, and product images are read from disk.
 * Initialize must run first: it fills the static settings and opens the one static SqlConnection
 * that every query uses, and each builder calls isDBopen again to replace a connection that is no
 * longer open. The public interface members only choose a filter key and pass their arguments to a
 * private builder, and every method that runs a command or writes a file locks thisLock. A
 * document write goes from setEdiDocument through ConvertToEdi.getEdi to writeEdiFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using Privovio.CommonLib;
using Privovio.Model;
using System.Reflection;
using System.IO;
using Unity;
using Unity.Lifetime;

namespace Privovio.PCMarketPlugin
{
	/// <summary>
	/// The plugin is published under this name and implements both the general plugin contract and
	/// the warehouse contract.
	/// </summary>
	[PluginName("PCMarket")]
	public class PCMarketPlugin : IBasePlugin, IWarehousePlugin
	{
		#region CTOR

		/// <summary>
		/// Runs once, before the type is first used, and registers the class with a
		/// container-controlled lifetime so that every Resolve through Instance returns the same
		/// object.
		/// </summary>
		static PCMarketPlugin()
		{
			ContainerFactory.DIContainer.RegisterType<PCMarketPlugin>(
				new ContainerControlledLifetimeManager());
		}



		/// <summary>
		/// A new object starts out as Registered, and Initialize later moves it to Working.
		/// </summary>
		public PCMarketPlugin()
		{
			if (this.PluginState != PluginStateEnum.Working)
			{
				this.PluginState = PluginStateEnum.Registered;
			}
		}

		/// <summary>
		/// Each read resolves through the container again, and the lifetime registered above makes
		/// it the same instance every time.
		/// </summary>
		public static PCMarketPlugin Instance { get { return ContainerFactory.DIContainer.Resolve<PCMarketPlugin>(); } }


		#endregion

		#region Member definition
		/// <summary>
		/// Serializes every command and file write on this instance. All of them share one
		/// connection, and a connection can serve only one open reader at a time unless multiple
		/// active result sets are enabled.
		/// </summary>
		readonly object thisLock = new Object();
		/// <summary>
		/// The connection is static, so every instance shares it. isDBopen creates and opens it,
		/// and each builder reuses it while it stays open.
		/// </summary>
		private static SqlConnection sqlConn { set; get; }
		private static string sqlConnString { set; get; }	
		/// <summary>
		/// The file names stored in Notatki are appended to this value with no separator added, so
		/// the configured path has to end with one.
		/// </summary>
		private static string pathImage { set; get; }
		/// <summary>
		/// The folder for EDI files. "Doc_…" is appended to it directly, so it needs a trailing
		/// separator. When a network drive letter is configured, this value is instead the share
		/// that gets mapped to that letter.
		/// </summary>
		private static string path4EDI { set; get; }
		/// <summary>
		/// The price mode. "NETTO" and "MAGAZYNOWE" are tested in getXmlProducts, and the value is
		/// also passed to ConvertToEdi.
		/// </summary>
		private static string jakieCeny { set; get; }
		/// <summary>
		/// Decides which contractor group GetWorkSettings puts first. The recognised values are
		/// "SKLEPY", "ODBIORCY" and "DOSTAWCY".
		/// </summary>
		private static string contractorTypeDefault { set; get; }
		/// <summary>
		/// When false, getXmlProducts limits results to rows where t.Aktywny = 1.
		/// </summary>
		private static bool showInactiveProducts { set; get; }
		/// <summary>
		/// When true, the EDI file name also carries the contractor name and city.
		/// </summary>
		private static bool addCNameToEdiFile { set; get; }
		private static bool noAddNrToEdiFile { set; get; }
		/// <summary>
		/// Compared against fixed codes to switch on client-specific query fragments and a shorter
		/// list of document types.
		/// </summary>
		private static string customizationCode { set; get; }
		/// <summary>
		/// A single letter turns on mapping path4EDI to that drive before each write. Any other
		/// length is ignored.
		/// </summary>
		private static string networkDrive { set; get; }
		private static string networkUser { set; get; }
		private static string networkPass { set; get; }
		/// <summary>
		/// Set to Client.NIEC only for one customization code. It controls whether Partia lines are
		/// written and is also passed to getEdi.
		/// </summary>
		private static Client client { set; get; }
		#endregion

		public PluginStateEnum PluginState { get; private set; }

		/// <summary>
		/// Sets the state to Working before anything else, then stores the configuration in static
		/// fields. Because the fields are static, a second call overwrites the settings for every
		/// instance.
		/// </summary>
		public void Initialize(ConfigSettings config)
		{
			this.PluginState = PluginStateEnum.Working;
			// PassDecode is disposed as soon as it has produced the connection string from the
			// public number and the stored string.
			using (var d = new PassDecode())
			{
				sqlConnString = d.GetSqlConnString(config.PublicNumber, config.ConnectionString);
			}

			path4EDI = config.expPath;
			pathImage = config.ImagePath;
			customizationCode = config.CustomizationCode;
			// Any other code, null included, gives Client.None.
			client = (customizationCode == "657008") ? Client.NIEC : Client.None;
			jakieCeny = config.JakieCeny;
			showInactiveProducts = config.ShowInactiveProductsFromPCMarket;
			addCNameToEdiFile = config.AddCNameToEdiFile;
			contractorTypeDefault = config.ContractorTypeDefault;
			noAddNrToEdiFile = config.NoAddNrToEdiFile;
			networkDrive = config.NetworkDr;
			networkUser = config.NetworkUser;
			networkPass = config.NetworkPass;

			// Opens the connection right away. The return value is ignored here, so a failure to
			// open shows up as an exception from SqlConnection.Open thrown out of Initialize.
			isDBopen();
		}

		/// <summary>
		/// Only resets the state. The static connection and settings stay as they are.
		/// </summary>
		public void Finalize()
		{
			this.PluginState = PluginStateEnum.NotInitialized;
		}

		/// <summary>
		/// An open connection is reused. Otherwise, whether it is closed, broken or not yet
		/// created, a new SqlConnection is built from sqlConnString and opened. Open reports
		/// failure by throwing, so false is returned only when Open returns without reaching the
		/// Open state.
		/// </summary>
		private bool isDBopen()
		{
			if (sqlConn != null && sqlConn.State == System.Data.ConnectionState.Open) return true;
			sqlConn = new SqlConnection(sqlConnString);
			sqlConn.Open();
			return sqlConn.State == System.Data.ConnectionState.Open;
		}

		#region Warehouse-Interface Implementation

		/// <summary>
		/// An empty key adds no search filter, so every product code is listed, limited to active
		/// products unless showInactiveProducts is set.
		/// </summary>
		public object GetProducts(string privovio) { return getXmlProducts(privovio, ""); }

		public object GetProductsByFromName(string privovio, string name) { return getXmlProducts(privovio, "FROMNAME", name); }

		public object GetProductsByLocation(string privovio, string location) { return getXmlProducts(privovio, "LOCATION", location); }

		public object GetProductsBySymbol(string privovio, string symbol) { return getXmlProducts(privovio, "SYMBOL", symbol); }

		public object GetProductsByFromEan(string privovio, string ean) { return getXmlProducts(privovio, "FROMEAN", ean); }

		public object GetProductsByEan(string privovio, string ean) { return getXmlProducts(privovio, "EAN", ean); }

		public object GetProductsByWarehouse(string privovio, string id) { return getXmlProducts(privovio, "WAREHOUSE", id); }

		public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false) { return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean); }

		public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr) { return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean); }

		public object GetProductsByWarehouseByFromName(string privovio, string id, string name) { return getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name); }

		public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol) { return getXmlProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol); }

		public object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr) { return getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name); }

		public object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr) { return getXmlProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol); }

		/// <summary>
		/// An empty key selects the list query, which returns every active document of the
		/// warehouse whose content state is not COMPLETE.
		/// </summary>
		public object GetDocuments(string magazynId) { return getXmlDocuments("", "", magazynId); }

		/// <summary>
		/// Number, SuperNumber and Show all run the same exact-number query, which returns a single
		/// document with its product lines nested inside.
		/// </summary>
		public object GetDocumentsByNumber(string number, string magazynId, string info) { return getXmlDocuments("Number", number, magazynId); }

		public object GetDocumentsBySuperNumber(string number, string magazynId, string info) { return getXmlDocuments("SuperNumber", number, magazynId); }

		public object GetDocumentsByShow(string number, string magazynId, string info) { return getXmlDocuments("Show", number, magazynId); }

		/// <summary>
		/// getXmlDocuments upper-cases the key, so "SHOW" and "Show" lead to the same query.
		/// </summary>
		public object GetDocumentsByShowIC(string number, string magazynId, string info) { return getXmlDocuments("SHOW", number, magazynId); }

		public object GetDocumentsByAnyNumber(string number, string magazynId) { return getXmlDocuments("AnyNumber", number, magazynId); }

		public object GetDocumentsByAnyNumberOryg(string number, string magazynId) { return getXmlDocuments("AnyNumber", number, magazynId); }

		/// <summary>
		/// The value is the lower date bound, given as eight digits (year, month, day), and
		/// documents on or after that day are returned.
		/// </summary>
		public object GetDocumentsByDate(string number, string magazynId) { return getXmlDocuments("Date", number, magazynId); }

		public object GetDocumentsByContractor(string number, string magazynId) { return getXmlDocuments("Contractor", number, magazynId); }

		/// <summary>
		/// All three operations share setEdiDocument. What actually differs is the document's
		/// ContentDocType, which writeEdiFile checks.
		/// </summary>
		public Dictionary<string, string> CompleteDocument(object ob) { return setEdiDocument(ob); }

		public Dictionary<string, string> SetDocument(object ob) { return setEdiDocument(ob); }

		public Dictionary<string, string> EditDocument(object ob) { return setEdiDocument(ob); }

		/// <summary>
		/// A property, yet every read runs a new query.
		/// </summary>
		public object GetContractors { get { return getXmlContractors(); } }

		/// <summary>
		/// typ has to be empty or one of the exact filter expressions that GetWorkSettings hands
		/// out. Any other value returns an error document.
		/// </summary>
		public object GetContractorsByName(string name, string typ) { return getXmlContractors("NAME", name, typ); }
		public object GetContractorsBySymbol(string symbol, string typ) { return getXmlContractors("SYMBOL", symbol, typ); }

		public object GetContractorsByNip(string nip, string typ) { return getXmlContractors("NIP", nip, typ); }

		/// <summary>
		/// Returns an empty array when no image is found or when reading fails.
		/// </summary>
		public byte[] GetProductImage(string ean) { return getProductImage(ean); }

		
		public object GetWarehouses { get { return getXmlWarehouses(); } }

		#region CastomizationPCMarket
		/// <summary>
		/// "ZD" returns the last ZD quantity and date for a barcode, "HIST" returns the delivery
		/// history, and any other selector returns an empty dictionary.
		/// </summary>
		public Dictionary<string, string> GetInfo(string val1, string val2)
		{
			switch (val1)
			{
				case "ZD": return getInfo(val2);
				case "HIST": return getHistDostaw(val2);
				default: return new Dictionary<string, string>();
			}

		}
		
		public object GetProductBatchAttr(string prodId)
		{
			return this.getProductBatchAttr(prodId);
		}

		/// <summary>
		/// batchSignature has the form "x;warehouseId;attributeName", and the attribute name is one
		/// of those that GetProductBatchAttr returns.
		/// </summary>
		public object GetProductBatch(string prodId, string batchSignature)
		{
			return this.getProductBatch(prodId, batchSignature);
		}

		/// <summary>
		/// Builds the contractor groups offered to the client. Each tuple holds a label, the SQL
		/// filter that getXmlContractors applies, and an index that matches the IsFiltrIdx columns
		/// of the contractor query. The configured default group comes first and "All", with no
		/// filter, comes last. A value that matches no case leaves the list empty.
		/// </summary>
		public WorkSettings GetWorkSettings()
		{
			lock (thisLock)
			{
				var wset = new WorkSettings();
				wset.FirstIdx = -1;
				wset.isShowContractorsGroupOffline = true;
				switch (contractorTypeDefault)
				{
					case "SKLEPY":
						{
							// getXmlContractors accepts only these exact filter strings, plus the
							// empty one, so any change here has to be made in its whitelist as
							// well.
							wset.KindOfContractor.Add(new Tuple<string, string, string>("SKLEPY", "isnull(S.NrSklepu, 0)<>0", "1"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("ODBIORCY", "K.Odbiorca=1", "2"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("DOSTAWCY", "K.Dostawca=1", "3"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("All", "", ""));
							break;
						}
					case "ODBIORCY":
						{
							wset.KindOfContractor.Add(new Tuple<string, string, string>("ODBIORCY", "K.Odbiorca=1", "2"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("DOSTAWCY", "K.Dostawca=1", "3"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("SKLEPY", "isnull(S.NrSklepu, 0)<>0", "1"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("All", "", ""));
							break;
						}
					case "DOSTAWCY":
						{
							wset.KindOfContractor.Add(new Tuple<string, string, string>("DOSTAWCY", "K.Dostawca=1", "3"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("ODBIORCY", "K.Odbiorca=1", "2"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("SKLEPY", "isnull(S.NrSklepu, 0)<>0", "1"));
							wset.KindOfContractor.Add(new Tuple<string, string, string>("All", "", ""));
							break;
						}
				}

				return wset;
			}
		}

		/// <summary>
		/// Sums the remaining unreserved quantity of a product's lots, grouped by the chosen
		/// attribute value and by warehouse. A bad signature gives an error document, and no rows
		/// gives an empty document. For example, "x;3;NrDostawy" groups the lots in warehouse 3 by
		/// batch number.
		/// </summary>
		public XmlDocument getProductBatch(string prodId, string batchSignature)
		{
			lock (thisLock)
			{
				XmlDocument xml = new XmlDocument();

				// Split always returns at least one element, so the empty-string test is what
				// catches a blank signature.
				var arg = batchSignature.Split(';');
				if (batchSignature == "" || arg.Count() == 0)
				{
					Logger.DefaultLogger.Log("PCMarketPlugin error: Błąd wyszukania atrybutu w bazie danych:" + batchSignature);
					xml.LoadXml("<error>Błąd wyszukania atrybutu w bazie danych</error>");
					return xml;
				}
				else if (arg.Count() < 3)
				{
					Logger.DefaultLogger.Log("PCMarketPlugin error: Brak nazwy atrybutu:");
					xml.LoadXml("<error>Brak nazwy atrybutu</error>");
					return xml;
				}

				string attrName = arg[2];

				string strSql1 = "";

				string warWhere = "";
				// A warehouse id that is blank, a single space or "0" adds no warehouse condition,
				// so lots in all warehouses are summed.
				if (arg.Count() > 1 && arg[1] != "" && arg[1] != " " && arg[1] != "0")
				{
					warWhere = "and p.MagId = @magId ";
				}


				// These two attributes are read from PrtMag columns directly. Every other
				// attribute is read from the SzczegPrtMag detail rows.
				if (attrName == "NrDostawy" || attrName == "DataWażności")
				{
					// The expiry date is grouped as text in yyyy-mm-dd form (convert style 126
					// into char(10)), so lots with the same day fall into one group.
					string what = attrName == "NrDostawy" ? "p.NrPartii" : "convert(char(10), p.DataWazn, 126)";

					// Keeps only lots with nonzero status, a positive remainder after reservations
					// and a nonempty NrDostawy. Val2b is always 'szt' and Val3 is the warehouse
					// name.
					strSql1 = string.Format(
					@"select {0} as Val1, sum(p.Pozostalo) as Val2, 'szt' as Val2b, (select top 1 Nazwa from Magazyn m where m.MagId = p.MagId) as Val3 
  from PrtMag p 
  where p.TowId = @prodId 
  and p.Status <> 0 
  and p.Pozostalo - coalesce(p.Rezerwacja, 0.0) > 0.0 
  and isnull(p.NrDostawy, '') != '' 
  {1} 
  group by {0}, p.MagId 
  FOR XML path('BatchItems'), root('PrivovioBatch')", what, warWhere);
				}

				else
				{
					// getProductBatchAttr appends the suffixes "(op1)" to "(op4)". Each one
					// selects TypDanych 101 to 104, and a name without a suffix falls back to 101.
					string dist = "101";
					if (attrName.Contains("(op1)")) dist = "101";
					else if (attrName.Contains("(op2)")) dist = "102";
					else if (attrName.Contains("(op3)")) dist = "103";
					else if (attrName.Contains("(op4)")) dist = "104";

					// Groups on the detail text whose TypDanych matches dist, using the same lot
					// conditions as the branch above.
					strSql1 =
					string.Format(@"select szcz.Tekst as Val1, sum(p.Pozostalo) as Val2, 'szt' as Val2b, (select top 1 Nazwa from Magazyn m where m.MagId = p.MagId) as Val3 
  from PrtMag p 
  left join SzczegPrtMag szcz on szcz.TowId = p.TowId and szcz.PMId = p.PMId 
  where p.TowId = @prodId 
  and p.Status <> 0 
  and p.Pozostalo - coalesce(p.Rezerwacja, 0.0) > 0.0  
  and isnull(p.NrDostawy, '') != ''  
  {0}  
  and szcz.TypDanych = {1} 
  group by szcz.Tekst, p.MagId
  FOR XML path('BatchItems'), root('PrivovioBatch')", warWhere, dist);
				}

				// A null prodId is sent as an empty string. @magId is added only when its fragment
				// is part of the SQL.
				using (SqlCommand cmdXml = new SqlCommand(strSql1, sqlConn))
				{
					cmdXml.Parameters.AddWithValue("@prodId", prodId ?? "");
					if (warWhere != "") cmdXml.Parameters.AddWithValue("@magId", arg[1]);
					try
					{
						using (SqlDataReader reader = cmdXml.ExecuteReader())
						{
							if (reader != null)
							{
								var str = new StringBuilder();
								// FOR XML output can come back split across several rows, so every
								// row is joined before parsing.
								while (reader.Read())
								{
									str.Append(reader[0]);
								}
								var strXml = str.ToString();
								// With no rows the document stays empty, with no root element.
								if (!String.IsNullOrEmpty(strXml))
								{
									xml.LoadXml(strXml);
								}
							}
						}
					}
					catch (Exception e)
					{
						Logger.DefaultLogger.LogException(e, "ExecuteXmlReader");
						Logger.DefaultLogger.Log(cmdXml.CommandText);
					}
				}

				// The number of child elements under the root, or 0 for an empty document. This is
				// used only for the log line.
				int k = xml.ChildNodes.Count > 0 ? xml.ChildNodes[0].ChildNodes.Count : xml.ChildNodes.Count;
				Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getBatches) ilość zwróconych pozycji:{0}", k));

				return xml;
			}
		}

		/// <summary>
		/// Lists the batch attributes that can be chosen for a product. NrDostawy appears if any
		/// active lot with remaining stock has a batch number, and DataWażności appears if any has
		/// an expiry date. Up to four configured descriptions from Konfig follow, and they do not
		/// depend on the product.
		/// </summary>
		private XmlDocument getProductBatchAttr(string prodId)
		{
			lock (thisLock)
			{
				XmlDocument xml = new XmlDocument();

				#region string strSql1

				// Each configured description gets the suffix that getProductBatch later maps to a
				// TypDanych value.
				string strSql1 = @"select 'NrDostawy' as val1 where (select count(*) as countt from PrtMag prt where isnull(NrPartii, '') != '' and prt.TowId = @prodId and prt.Status > 0 and prt.Pozostalo > 0) > 0
  union all
  select 'DataWażności' as val1 where (select count(*) as countt from PrtMag prt where isnull(DataWazn, '') != '' and prt.TowId = @prodId and prt.Status > 0 and prt.Pozostalo > 0) > 0
  union all
  select ParWartosc+' (op1)' as val1 from Konfig where (ParNazwa = 'A00_DodOpisPartii1' and ParWartosc != '') 
  union all
  select ParWartosc+' (op2)' as val1 from Konfig where (ParNazwa = 'A00_DodOpisPartii2' and ParWartosc != '') 
  union all
  select ParWartosc+' (op3)' as val1 from Konfig where (ParNazwa = 'A00_DodOpisPartii3' and ParWartosc != '') 
  union all
  select ParWartosc+' (op4)' as val1 from Konfig where (ParNazwa = 'A00_DodOpisPartii4' and ParWartosc != '') 
  FOR XML path('BatchItems'), root('PrivovioBatch')";
				#endregion

				using (SqlCommand cmdXml = new SqlCommand(strSql1, sqlConn))
				{
					cmdXml.Parameters.AddWithValue("@prodId", prodId ?? "");
					try
					{
						using (SqlDataReader reader = cmdXml.ExecuteReader())
						{
							if (reader != null)
							{
								var str = new StringBuilder();
								while (reader.Read())
								{
									str.Append(reader[0]);
								}
								var strXml = str.ToString();
								if (!String.IsNullOrEmpty(strXml))
								{
									xml.LoadXml(strXml);
								}
							}
						}
					}
					catch (Exception e)
					{
						Logger.DefaultLogger.LogException(e, "ExecuteXmlReader");
						Logger.DefaultLogger.Log(cmdXml.CommandText);
					}
				}

				int ii = xml.ChildNodes.Count > 0 ? xml.ChildNodes[0].ChildNodes.Count : xml.ChildNodes.Count;
				Logger.DefaultLogger.Log(String.Format("PCMarketPlugin(getAttrBatches) ilość zwróconych pozycji:{0}", ii));

				return xml;
			}
		}

		/// <summary>
		/// Finds the product through its main code or an additional barcode, takes the first
		/// Notatki text the server returns for it as a file name, and reads that file from
		/// pathImage.
		/// </summary>
		private byte[] getProductImage(string ean)
		{
			lock (thisLock)
			{
				byte[] buff = new byte[] { };
				try
				{
					#region string sqlip

					string sqlip =
@"
select top 1 n.Tekst from
(
  select t.TowId as Id from Towar t where t.Kod = @ean
  union
  select k.TowId as Id from KodDod k where k.Kod= @ean
) s
join Notatki n on n.TowId = s.Id";
					#endregion
					using (SqlCommand cmd = new SqlCommand())
					{
						cmd.Connection = sqlConn;
						cmd.Parameters.Clear();
						cmd.Parameters.AddWithValue("@ean", ean ?? "");
						cmd.CommandType = System.Data.CommandType.Text;
						cmd.CommandText = sqlip;
						// ExecuteScalar gives null when no product or note matches, and the empty
						// array is then returned.
						var p = (string)cmd.ExecuteScalar();
						if (p != null)
						{
							var fileName = (string)p;
							// The whole file is loaded into memory. A missing file or an invalid
							// path is caught below, which also leaves the empty array.
							buff = File.ReadAllBytes(pathImage + fileName);
						}
					}


				}
				catch (Exception e)
				{
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin: błąd pobrania pliku zdjęcia {0}", e.Message));
				}
				return buff;
			}
		}
		#endregion

		/// <summary>
		/// Starts from every DocumentTypes name and removes the types this plugin does not offer.
		/// Each read builds a new list.
		/// </summary>
		public List<string> GetAllowedDocumentTypes
		{
			get
			{
				lock (thisLock)
				{
					var strLst = Enum.GetValues(typeof(Privovio.Model.DocumentTypes))
						.Cast<Privovio.Model.DocumentTypes>()
						.Select(v => v.ToString())
						.ToList();
					strLst.RemoveAll(d => d == "NONE");
					strLst.RemoveAll(d => d == "RW");
					strLst.RemoveAll(d => d == "MMW");
					strLst.RemoveAll(d => d == "MMP");
					strLst.RemoveAll(d => d == "PWP");
					strLst.RemoveAll(d => d == "PZksef");

					if (customizationCode == "9260008670")
					{
						// dokumenty tymczasowe niedozwolone
						strLst.RemoveAll(d => d == "ZK");
						strLst.RemoveAll(d => d == "PZ");
						strLst.RemoveAll(d => d == "FZ");
						strLst.RemoveAll(d => d == "PA");
					}

					Logger.DefaultLogger.Log(String.Format("PCMarketPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}", strLst.Count));
					return strLst;

				}
			}

		}

		#endregion WMS_PCMarket-Interface-Implementation

		#region xmlMethods
		/// <summary>
		/// For a barcode, whether the main code or an additional one, takes the newest line on a
		/// TypDok 50 document, newest meaning the highest DokId. It returns that line's date as
		/// DATA and its quantity as ILOSC, or an empty dictionary when nothing matches or the query
		/// fails.
		/// </summary>
		private Dictionary<string, string> getInfo(string barcode)
		{
			lock (thisLock)
			{
				Dictionary<string, string> rValue = new Dictionary<string, string>();
				try
				{
					using (SqlCommand cmd = new SqlCommand())
					{
						cmd.Connection = sqlConn;
						cmd.Parameters.Clear();
						cmd.Parameters.AddWithValue("@barcode", barcode ?? "");
						cmd.CommandType = System.Data.CommandType.Text;
						#region strSql2
						string strSql2 = @"
select top 1 kody.TowId, kody.Kod, d.DokId, pd.IloscPlus, d.Data from
(SELECT t.TowId, t.Kod from Towar t union select kd.TowId, kd.Kod from KodDod kd) kody
left join PozDok pd on pd.TowId = kody.TowId
left join Dok d on d.DokId = pd.DokId
where d.TypDok = 50 and kody.Kod = @barcode order by d.DokId desc";
						#endregion
						cmd.CommandText = strSql2;

						// Because the WHERE clause filters on d.TypDok, codes with no such
						// document produce no row, even though the joins are left joins.
						using (SqlDataReader dr = cmd.ExecuteReader())
						{
							if (dr.Read())
							{
								string Data = dr["Data"].ToString();
								string IloscPlus = dr["IloscPlus"].ToString();
								rValue.Add("DATA", Data);
								rValue.Add("ILOSC", IloscPlus);
							}
						}
					}
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin: zwrócono ost.ilość w ZD produktu {0}", barcode));
				}
				catch (Exception exc)
				{
					Logger.DefaultLogger.LogException(exc, "PCMarket: GetInfo error: " + exc.Message);
				}
				return rValue;
			}

		}


		/// <summary>
		/// The value has the form "barcode/contractorId", and the second part is optional. The
		/// method returns up to ten of the newest TypDok 2 documents containing that code. The keys
		/// run "1", "2" and so on, and each value is "date|number|price|contractor|quantity".
		/// </summary>
		private Dictionary<string, string> getHistDostaw(string val)
		{
			lock (thisLock)
			{
				Dictionary<string, string> rValue = new Dictionary<string, string>();
				// For example, "5901234/17" filters on contractor 17, while "5901234" alone leaves
				// contractors unfiltered.
				string[] arg = val.Split('/');
				string kod = arg.Count() > 0 ? arg[0] : "";
				string idKontr = arg.Count() > 1 ? arg[1] : "";
				try
				{
					using (SqlCommand cmd = new SqlCommand())
					{
						cmd.Connection = sqlConn;
						cmd.Parameters.Clear();
						cmd.CommandType = System.Data.CommandType.Text;
						// The contractor condition is included only when a contractor part was
						// given, together with the parameter added below.
						cmd.CommandText = String.Format(@"
select top 10 D.Data, D.NrDok, D.CenyZakBrutto, D.CenySpBrutto,  DK.KontrId, PD.CenaPoRab, PD.Stawka, K.Nazwa, PD.IloscPlus
from 
(select tw.TowId, tw.Kod from Towar tw where tw.Kod is not null and tw.Kod <> '' 
union 
select kd.TowId, kd.Kod from KodDod kd where kd.Kod is not null and kd.Kod <> '') KK 
left join PozDok PD on PD.TowId = KK.TowId 
left join Dok D on D.DokId = PD.DokId 
left join DokKontr DK on DK.DokId = D.DokId 
left join Kontrahent K on K.KontrId = DK.KontrId
where KK.Kod = @kod 
{0}  
and D.TypDok = 2 
order by D.Data desc
", idKontr.Length > 0 ? " and DK.KontrId = @kontrId" : "");
						cmd.Parameters.AddWithValue("@kod", kod);
						if (idKontr.Length > 0) cmd.Parameters.AddWithValue("@kontrId", idKontr);

						using (SqlDataReader dr = cmd.ExecuteReader())
						{
							int i = 0;
							while (dr.Read())
							{
								i++;
								string data = dr["Data"].ToString();
								// Keeps only the first ten characters of the date text.
								if (data.Length > 10) data = data.Substring(0, 10);
								string nrDok = dr["NrDok"].ToString();
								string cenaPoRab = dr["CenaPoRab"].ToString();
								string iloscPlus = dr["IloscPlus"].ToString();

								// Looks for the last '.' or ',' as the decimal separator. If more
								// than two characters follow it, exactly two are removed from the
								// end. For example, "12,3400" has its separator at index 2, its
								// length of 7 is greater than 5, and it becomes "12,34".
								int idxD = cenaPoRab.LastIndexOf('.');
								int idxP = cenaPoRab.LastIndexOf(',');
								int idO = idxD > idxP ? idxD : idxP;
								if (idO > 0 && cenaPoRab.Length > 1 + idO + 2) cenaPoRab = cenaPoRab.Substring(0, cenaPoRab.Length - 2);

								// The quantity is trimmed with the same rule as the price.
								idxD = iloscPlus.LastIndexOf('.');
								idxP = iloscPlus.LastIndexOf(',');
								idO = idxD > idxP ? idxD : idxP;

								if (idO > 0 && iloscPlus.Length > 1 + idO + 2) iloscPlus = iloscPlus.Substring(0, iloscPlus.Length - 2);


								string kontNazwa = dr["Nazwa"].ToString();
								// Contractor names are cut to 30 characters.
								if (kontNazwa.Length > 30) kontNazwa = kontNazwa.Substring(0, 30);
								rValue.Add(i.ToString(), string.Format("{0}|{1}|{2}|{3}|{4}", data, nrDok, cenaPoRab, kontNazwa, iloscPlus));
							}
						}

					}
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin: zwrócono historię dostaw x{0}", rValue.Count));
				}
				catch (Exception exc)
				{
					Logger.DefaultLogger.LogException(exc, "PCMarket: GetInfo error: " + exc.Message);
				}
				return rValue;
			}

		}



		/// <summary>
		/// Rejects a null or wrongly typed argument with an ERROR entry. Otherwise it resolves the
		/// warehouse name, converts the document to an EDI record and writes it.
		/// </summary>
		private Dictionary<string, string> setEdiDocument(object ob)
		{
			lock (thisLock)
			{
				Dictionary<string, string> rValue = new Dictionary<string, string>();

				if (ob == null) //If the object can't be casted, we return false (An error ocurred when processing document)
				{
					Logger.DefaultLogger.Log("PCMarket: null dokument.");
					rValue.Add("ERROR", "PCMarket-null dokument");
					return rValue;
				}

				PrivovioDocument document = null; //Try to cast the object, if it's not possible we return false
				try
				{
					document = (PrivovioDocument)ob;
				}
				catch (Exception e)
				{
					Logger.DefaultLogger.LogException(e, "PCMarket: Convert to PrivovioDocument error.");
					rValue.Add("ERROR", "PrivovioDocument error");
					return rValue;
				}

				DocumentTypes typDok = document.DocType;
				string magazynName = "";

				// If the connection cannot be opened, conversion still goes ahead with an empty
				// warehouse name.
				if (isDBopen())
				{
					List<Tuple<string, string>> magLst = new List<Tuple<string, string>>();
					try
					{
						// Reads every warehouse and matches the document's WarehouseId as text. An
						// id with no match makes FirstOrDefault return null, which ends in the
						// catch below, so conversion continues with an empty name.
						SqlCommand cmdV = new SqlCommand(string.Format(@"select * from Magazyn"), sqlConn);
						using (SqlDataReader reader = cmdV.ExecuteReader())
						{
							while (reader.Read())
							{
								magLst.Add(new Tuple<string, string>(reader["MagId"].ToString(), reader["Nazwa"].ToString()));
							}
						}
						magazynName = magLst.FirstOrDefault(m => m.Item1 == document.WarehouseId.ToString()).Item2;
					}
					catch (Exception e)
					{
						Logger.DefaultLogger.LogException(e, "PCMarket error: Brak dostępu do bazy danych przy doc.WarehouseId");
					}
				}
				else Logger.DefaultLogger.Log("PCMarket: doc.WarehouseId = null lub DBOpen=false");

				// The flags and the price mode set in Initialize are passed to the converter along
				// with the document.
				EDI ekspEdi = new ConvertToEdi().getEdi(document, magazynName, noAddNrToEdiFile, client, jakieCeny);

				return writeEdiFile(document, ekspEdi, typDok);
			}
		}

		/// <summary>
		/// Writes the record as an EDI text file (code page 852) into expPath and answers "OK" with
		/// the file name, or "ERROR". typDok is the document type from before getEdi remapped it.
		/// </summary>
		private Dictionary<string, string> writeEdiFile(PrivovioDocument document, EDI ekspEdi, DocumentTypes typDok)
		{
			// Also called while setEdiDocument holds the same lock. C# locks can be re-entered by
			// the thread that holds them, so this does not block.
			lock (thisLock)
			{
				Dictionary<string, string> rValue = new Dictionary<string, string>();

				if (ekspEdi == null) //If the object can't be casted, we return false (An error ocurred when processing document)
				{
					Logger.DefaultLogger.Log("PCMarket: null EDI dokument.");
					rValue.Add("ERROR", "PCMarket-null EDI dokument");
					return rValue;
				}

				// Only these three content types can be written. Any other value returns ERROR
				// without creating a file.
				if (!(document.ContentDocType == Privovio.Model.ContentDocumentType.INCOMPLETE ||
					  document.ContentDocType == Privovio.Model.ContentDocumentType.NONE ||
					  document.ContentDocType == Privovio.Model.ContentDocumentType.COMPLETE))
				{
					Logger.DefaultLogger.Log("PCMarket: Brak możliwości kompletacji dokumentu przez EDI.");
					rValue.Add("ERROR", "PCMarket-Brak możliwości kompletacji dokumentu przez EDI.");
					return rValue;
				}

				// A document with no number uses "doc" in the file name.
				var num = String.IsNullOrEmpty(document.Number) ? "doc" : document.Number;

				//Remove unsupported signs from EDI filename
				num = num.Replace("\\", "");
				num = num.Replace("/", "");
				num = num.Replace(" ", "");

				// numS is the number of seconds since 00:00:01 on January 1 of the current year,
				// padded to 8 digits. For example, 00:00:01 on February 1 gives 31 × 86400 =
				// 2678400, written as "02678400". A full year stays within 8 digits.
				DateTime start = DateTime.Now;
				var st = new DateTime(start.Year, 1, 1, 00, 00, 01);

				TimeSpan interval = start - st;
				var numS = Math.Round(interval.TotalSeconds, 0).ToString().PadLeft(8, '0');
				// The same value again, used as a placeholder when the contractor name is empty.
				var iloscSek = Math.Round(interval.TotalSeconds, 0).ToString().PadLeft(8, '0');


				// The contractor name goes into the file name, so quotes, slashes and apostrophes
				// are removed. The city is only trimmed.
				var contr = String.IsNullOrEmpty(document.ContractorName) ? iloscSek : document.ContractorName.Trim();
				contr = contr.Replace("\"", "");
				contr = contr.Replace("\\", "");
				contr = contr.Replace("/", "");
				contr = contr.Replace("'", "");

				var city = String.IsNullOrEmpty(document.ContractorCity) ? "" : document.ContractorCity.Trim();
				string subDir = "";

				string edi_filename = "";

				try
				{
					//odbicie sieciowe w innym oddziale lub wirtualnym dysku
					string path4EDI1 = "";
					// Mapping happens only for a one-letter drive. The share path is passed
					// without its trailing backslash.
					if (networkDrive != "" && networkDrive.Length == 1)
					{
						path4EDI1 = path4EDI;
						var length = path4EDI1.Length;
						if (path4EDI1[length - 1] == '\\')
						{
							path4EDI1 = path4EDI1.Substring(0, length - 1);
						}
						Logger.DefaultLogger.Log(string.Format("PCMarket: Mapowanie dysku sieciowego ({0}:){1}", networkDrive, path4EDI1));
						// A nonempty result is treated as an error message and returned to the
						// caller as ERROR, and no file is written.
						var addNetDrErr = new MapNetworkDrive().Mapping(networkDrive, path4EDI1, networkUser, networkPass);
						if (addNetDrErr != "")
						{
							Logger.DefaultLogger.Log("PCMarket: " + addNetDrErr);
							rValue.Add("ERROR", "PCMarket-" + addNetDrErr);
							return rValue;
						}
						// Files then go to the root of the mapped drive, for example "Z:\".
						subDir = string.Format("{0}:\\", networkDrive);
					}


					string strWhere = subDir != "" ? subDir : path4EDI;

					// For example, the number "WZ 15/3" at second 2678400 gives
					// "Doc_WZ153_02678400.txt" when contractor names are off.
					if (addCNameToEdiFile)
						edi_filename = string.Format("{0}Doc_{1}_{2}_{3}_{4}.txt", strWhere, num, numS, contr, city);
					else edi_filename = strWhere + "Doc_" + num + "_" + numS + ".txt";

					Logger.DefaultLogger.Log(string.Format("PCMarket: Tworzenie pliku EDI: {0}.", edi_filename));


					// The file is written in code page 852. If that encoding is not available,
					// GetEncoding throws, and the catch below reports the error.
					System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("CP852");


					// FileMode.Create replaces any existing file with the same name.
					// FileShare.ReadWrite lets other processes open the file while it is being
					// written.
					using (StreamWriter sw = new StreamWriter(File.Open(edi_filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite), encoding))
					{
						// Each public property of the EDI record becomes one or more lines, in the
						// order GetProperties returns them. A plain property is written as its
						// name immediately followed by its value.
						foreach (PropertyInfo pi in ekspEdi.GetType().GetProperties())
						{

							// Each item becomes one "Linia:" line of name-and-value pairs with no
							// separators between them, and properties whose names contain "Opis"
							// are left out. An empty or null list writes a single bare "Linia:"
							// line.
							if (pi.Name == "Linia")
							{
								if (ekspEdi.Linia != null)
								{
									var linie = ekspEdi.Linia;
									foreach (var linia in linie)
									{
										string linija = string.Format("{0}:", pi.Name);
										foreach (PropertyInfo lpi in linia.GetType().GetProperties())
										{
											if (!lpi.Name.Contains("Opis"))
											{
												linija = linija + lpi.Name + lpi.GetValue(linia)?.ToString();
											}
										}
										// A Cena or CenaSp value that renders as "{}" is removed
										// together with its name.
										if (linija.Contains("Cena{}")) linija = linija.Replace("Cena{}", "");
										if (linija.Contains("CenaSp{}")) linija = linija.Replace("CenaSp{}", "");
										sw.WriteLine(linija);
									}
									if (linie.Count == 0) sw.WriteLine("Linia:");
								}
								else sw.WriteLine("Linia:");
							}
							else if (pi.Name == "Partia")
							{
								// For any other client the Partia property writes nothing, not
								// even an empty line.
								if (client == Client.NIEC)
								{
									if (ekspEdi.Partia != null)
									{
										var partie = ekspEdi.Partia;
										foreach (var partia in partie)
										{
											string partija = string.Format("{0}:", pi.Name);
											foreach (PropertyInfo lpi in partia.GetType().GetProperties())
											{
												partija = partija + lpi.Name + lpi.GetValue(partia)?.ToString();
											}
											if (partija.Contains("CenaSpDet{}")) partija = partija.Replace("CenaSpDet{}", "");
											sw.WriteLine(partija);
										}
										if (partie.Count == 0) sw.WriteLine("Partia:");
									}
									else sw.WriteLine("Partia:");
								}
							}
							else if (pi.Name == "Stawka")
							{
								// Rate lines follow the same pattern as Linia, except that every
								// property is included.
								if (ekspEdi.Stawka != null)
								{
									var stawki = ekspEdi.Stawka;
									foreach (var stawk in stawki)
									{
										string stawka = string.Format("{0}:", pi.Name);
										foreach (PropertyInfo lpi in stawk.GetType().GetProperties())
										{
											stawka = stawka + lpi.Name + lpi.GetValue(stawk)?.ToString();
										}
										sw.WriteLine(stawka);
									}
									if (stawki.Count == 0) sw.WriteLine("Stawka:");
								}
								else sw.WriteLine("Stawka:");
							}
							else sw.WriteLine(pi.Name + pi.GetValue(ekspEdi)?.ToString());
						}


					}
				}
				catch (Exception e)
				{
					Logger.DefaultLogger.LogException(e, "PCMarket error: Create EDI dokument");
					rValue.Add("ERROR", "PCMarket-tworzenie EDI.");
					return rValue;
				}

				// For a completed document the OK text names the original type, the converted type
				// and the file. Otherwise it holds just the file path.
				if (document.ContentDocType == ContentDocumentType.COMPLETE)
				{
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin Skompletowano dokument {0} i utworzono dokument EDI: {1} numer {2}", typDok, document.DocType, edi_filename));
					edi_filename = string.Format("Skompletowano dokument {0} i utworzono dokument EDI: {1}  {2}", typDok, document.DocType, edi_filename);
					rValue.Add("OK", edi_filename);
				}
				else
				{
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin utworzono dokument EDI: {0}", edi_filename));
					rValue.Add("OK", edi_filename);
				}

				return rValue;

			}
		}


		#region Attr. from Custom9260008670

		/// <summary>
		/// A SQL fragment inserted directly after "select". It builds one pipe-separated Additives
		/// column from the StatusZam label (values 1 to 3), NowoscOd as yyyy-mm-dd, NowoscPrzez,
		/// the notes with Kolejnosc 1 and 137, and Opis1 to Opis4. It refers to the outer alias t,
		/// and the main query also emits its own Additives column, so each row then carries two.
		/// </summary>
		private string getProductAdditives9260008670()
		{
			return @"
(
select 
case t3.StatusZam
  when 1 then 'Rekomendowany'
  when 2 then 'Obowiązkowy'
  when 3 then 'Wysprzedaż'
  else ''
end + '|' + 
convert(varchar(10), isnull(t3.NowoscOd, ''), 120) + '|' + 
cast(isnull(t3.NowoscPrzez, 0) as varchar) + '|' + 
isnull((select Tekst from Notatki n where n.TowId = t3.TowId and n.Kolejnosc = 1), '') + '|' +
isnull((select Tekst from Notatki n where n.TowId = t3.TowId and n.Kolejnosc = 137), '') + '|' +
isnull(t3.Opis1, '') + '|' +
isnull(t3.Opis2, '') + '|' +
isnull(t3.Opis3, '') + '|' +
isnull(t3.Opis4, '') 
from Towar t3 
where t3.TowId = t.TowID 
) as Additives, ";
		}


		/// <summary>
		/// Builds the WarehouseState part for two customizations. For each warehouse it joins name,
		/// stock, minimum, maximum and the summed IloscPlus of active TypDok 21 and 33 lines over
		/// the last seven days, all separated by pipes. The dates are written into the SQL as
		/// yyyy/MM/dd text.
		/// </summary>
		private string getWarehousesInfo9260008670(bool isPriceChecker, string mag)
		{
			// poniżej wyliczenia daty 'od' i 'do' do obliczenia średniej sprzedaży
			string dF;
			string dT;
			try
			{
				DateTime start = DateTime.Now;

				string d = start.Day.ToString().PadLeft(2, '0');
				string m = start.Month.ToString().PadLeft(2, '0');
				string rok = start.Year.ToString();
				// A year that does not format to four digits is replaced by a fixed year.
				if (rok.Length != 4) rok = "2020";
				dT = string.Format("{0}/{1}/{2}", rok, m, d);

				start = start.AddDays(-7d); //od dzisiaj cofamy się o tydzień
				d = start.Day.ToString().PadLeft(2, '0');
				m = start.Month.ToString().PadLeft(2, '0');
				rok = start.Year.ToString();
				if (rok.Length != 4) rok = "2020";
				dF = string.Format("{0}/{1}/{2}", rok, m, d);

			}
			catch (Exception e)
			{
				// On failure an empty fragment is returned, and the product query then has no
				// per-warehouse block.
				Logger.DefaultLogger.Log("PCMarketPlugin getWarehousesInfoCastomiz error: " + e.Message);
				return "";
			}

			// Used when no warehouse key was given, so every warehouse is listed. Rows are wrapped
			// in 'Info' when the product has more than one Istw row, and in 'Infor' otherwise.
			if (isPriceChecker)
			{
				return @",
case
    when (select count(*) from (select st2.StanMag from Istw st2 where st2.TowId = t.TowId) x) > 1
    then (select mg.Nazwa + '|' + Str(st2.StanMag, 10, 2) + '|' + Str(st2.StanMin, 10, 2) + '|' + Str(st2.StanMax, 10, 2) + '|' +
	              (select Str(isnull(sum(pd.IloscPlus), 0), 10, 2) from PozDok pd left join Dok d on d.DokId = pd.DokId 
                   where d.MagId = mg.MagId and d.TypDok in (21, 33) and d.Aktywny = 1 and pd.TypPoz in (1, 2, 3, 4, 7, 0, 6) and pd.TowId = t.TowId
                   and D.Data > '" + dF + @"' and D.Data <= '" + dT + @"')
          from Istw st2 left join Magazyn mg on mg.MagId = st2.MagId where st2.TowId = t.TowId FOR XML path('Info'), ELEMENTS, TYPE) 

    else (select mg.Nazwa + '|' + Str(st2.StanMag, 10, 2) + '|' + Str(st2.StanMin, 10, 2) + '|' + Str(st2.StanMax, 10, 2) + '|' +
	              (select Str(isnull(sum(pd.IloscPlus), 0), 10, 2) from PozDok pd left join Dok d on d.DokId = pd.DokId 
                   where d.MagId = mg.MagId and d.TypDok in (21, 33) and d.Aktywny = 1 and pd.TypPoz in (1, 2, 3, 4, 7, 0, 6) and pd.TowId = t.TowId
                   and D.Data > '" + dF + @"' and D.Data <= '" + dT + @"')
          from Istw st2 left join Magazyn mg on mg.MagId = st2.MagId where st2.TowId = t.TowId FOR XML path('Infor'), ELEMENTS, TYPE) 
end ";
			}

			// With a warehouse key, only the row for @mag is returned.
			return @",
(select mg.Nazwa + '|' + Str(st2.StanMag, 10, 2) + '|' + Str(st2.StanMin, 10, 2) + '|' + Str(st2.StanMax, 10, 2) + '|' +
       (select Str(isnull(sum(pd.IloscPlus), 0), 10, 2) from PozDok pd left join Dok d on d.DokId = pd.DokId
                   where d.MagId = mg.MagId and d.TypDok in (21, 33) and d.Aktywny = 1 and pd.TypPoz in (1, 2, 3, 4, 7, 0, 6) and pd.TowId = t.TowId
                   and D.Data > '" + dF + @"' and D.Data <= '" + dT + @"')
          from Istw st2 left join Magazyn mg on mg.MagId = st2.MagId where st2.TowId = t.TowId and mg.MagId = @mag FOR XML path('Infor'), ELEMENTS, TYPE) ";
		}


		/// <summary>
		/// Builds one product query from text pieces, joined in the order sql, where1, strFrom,
		/// where, group, order, and returns the FOR XML result. privovio is either "PRIVOVIO" or a
		/// document type name, optionally followed by "." and a letters-and-digits price column of
		/// Towar that replaces CenaDet. The document type changes which price is reported.
		/// </summary>
		private XmlDocument getXmlProducts(string privovio, string key = "", string val1 = "", string val2 = "")
		{
			lock (thisLock)
			{
				XmlDocument xml = new XmlDocument();
				string jaka_cena = "CenaDet";
				DocumentTypes typ_dok = DocumentTypes.NONE;

				#region konstrukcja strSql
				try
				{
					// "PRIVOVIO" is matched without regard to case. Enum.Parse is case-sensitive,
					// and any failure, including a null argument, is swallowed and leaves the type
					// as NONE, while a price column set before the failure is kept.
					if (privovio.ToUpper() != "PRIVOVIO")
					{
						var narg = privovio.Split('.').ToList();
						if (narg.Count() > 1)
						{
							privovio = narg[0];
							// Only letters and digits are accepted, because the name is inserted
							// into the SQL as t.{0}.
							if (!string.IsNullOrEmpty(narg[1]) && !string.IsNullOrWhiteSpace(narg[1]) && narg[1].All(char.IsLetterOrDigit))
							{
								jaka_cena = narg[1];
							}
						}
						typ_dok = (DocumentTypes)Enum.Parse(typeof(DocumentTypes), privovio);
					}
				}
				catch { }


				// The key passes when any listed key contains it, so the empty key and fragments
				// of listed keys are both accepted.
				if (!(new List<string> { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL", "LOCATION" }).Any(k => k.Contains(key.ToUpper())))
				{
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin error: Błędny argument /{0}", key));
					xml.LoadXml("<error>Błędny argument url</error>");
					return xml;
				}

				if (!isDBopen())
				{
					Logger.DefaultLogger.Log("PCMarketPlugin error: Błąd otwarcia bazy");
					xml.LoadXml("<error>Błąd otwarcia bazy</error>");
					return xml;
				}

				// By default, NETTO gives the purchase price. Any other mode gives the chosen
				// price plus VAT, where Stawka is in hundredths of a percent. For example, 10.00
				// with Stawka 2300 becomes 10 + 10 × 2300 / 10000 = 12.30, which is then
				// multiplied by IleWKodzie. A negative Stawka adds no tax.
				string sPrice = jakieCeny == "NETTO" ? @"t.CenaEw * k.IleWKodzie as Price," :
string.Format(@"case 
                                                                        when t.Stawka < 0 then t.{0} * k.IleWKodzie
	                                                                    else (t.{0} + (t.{0} * t.Stawka / 10000)) * k.IleWKodzie
                                                                      end as Price, ", jaka_cena);


				string sWhatPrice = jakieCeny == "NETTO" ? @"'CenyZak.netto' as WhatPrices," :
				@"'CenySprz.brutto' as WhatPrices, ";

				// Purchase-side types always use the net purchase price, and sales and internal
				// types always use the gross price. WZ and MW follow the price mode. NONE and any
				// other type keep the defaults set above.
				switch (typ_dok)
				{
					case DocumentTypes.PZ:
					case DocumentTypes.FZ:
					case DocumentTypes.FWA:
					case DocumentTypes.PA:
					case DocumentTypes.PZksef:
						{
							sPrice = @"t.CenaEw * k.IleWKodzie as Price, ";
							sWhatPrice = @"'CenyZak.netto' as WhatPrices, ";
							break;
						}
					case DocumentTypes.WZ:
					case DocumentTypes.MW:
						{
							switch (jakieCeny)
							{
								case "NETTO":
									{
										sPrice = @"t.CenaEw * k.IleWKodzie as Price, ";
										sWhatPrice = @"'CenyZak.netto' as WhatPrices, ";
										break;
									}
								case "MAGAZYNOWE":
									{
										// Uses the average warehouse price from Istw for @mag.
										// Without a warehouse key @mag is DBNull, so the subquery
										// yields NULL.
										sPrice = @"(select CenaMag * k.IleWKodzie from Istw I where I.TowId = t.TowId and I.MagId = @mag) as Price, ";
										sWhatPrice = @"'CenyŚrMag.netto' as WhatPrices, ";
										break;
									}
								default:
									{
										sPrice = string.Format(@"case 
                                                          when t.Stawka < 0 then t.{0} * k.IleWKodzie
	                                                      else (t.{0} + (t.{0} * t.Stawka / 10000)) * k.IleWKodzie
                                                        end as Price, ", jaka_cena);
										sWhatPrice = @"'CenySprz.brutto' as WhatPrices, ";
										break;
									}
							}



							break;
						}
					case DocumentTypes.RW:
					case DocumentTypes.PAR:
					case DocumentTypes.FS:
					case DocumentTypes.MMW:
					case DocumentTypes.MMP:
						{
							sPrice = string.Format(@"case 
                                                  when t.Stawka < 0 then t.{0} * k.IleWKodzie
	                                              else (t.{0} + (t.{0} * t.Stawka / 10000)) * k.IleWKodzie
                                                end as Price, ", jaka_cena);
							sWhatPrice = @"'CenySprz.brutto' as WhatPrices, ";
							break;
						}
					default: break;
				}


				// The idx column holds the position of the search text, and the ordering below
				// sorts on it. For example, a search for "ser" puts "ser żółty" (idx 1) ahead of
				// "twaróg ser" (idx 8).
				string selectString = @"select ";
				if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != "")
				{
					selectString = "select CHARINDEX(@strname, t.Nazwa) as idx, ";
				}
				else if (key.ToUpper() == "SYMBOL" && val1 != "" || key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != "")
				{
					selectString = "select CHARINDEX(@strname, k.Skrot) as idx, ";
				}
				else if (key.ToUpper().Contains("LOCATION"))
				{
					// Location searches always get idx, even when the search text is empty.
					selectString = "select CHARINDEX(@strname, sz.Tekst) as idx, ";
				}


				string additiv = "";
				if (customizationCode == "9260008670" || customizationCode == "681447")
				{
					additiv = getProductAdditives9260008670();
				}

				string location = key.ToUpper().Contains("LOCATION") ? @"sz.Tekst as Location, " : "";

				// Besides the shared columns, this adds PriceLitr, which is the price divided by
				// IleWCalosci, or 0 when that is 0. The text ends inside an open stock-sum
				// subquery, which where1 and the leading ") as WarehouseState" of strFrom close.
				string sql = selectString + additiv + location +
				string.Format(@"t.TowId as Id, 
	                    t.Nazwa as Name,   
                        case when isnull(n.Tekst, '') = '' then 'False' else 'True' end as IsImage,
                        k.IleWKodzie as QuantityTimes,                         
	                    k.Kod as Barcode, 
                        t.Kod as [Description],
                        k.isAdditionalBarcode as IsAdditionalBarcode,      
                        isnull(n2.Tekst, '') as Additives,  
                        case 
                          when (select count(*) as countt from PrtMag prt where prt.TowId =  t.TowId and prt.Status > 0 and prt.Pozostalo > 0) > 0 then 'True' 
                          else 'False' 
                        end as IsProductBatch,                        
	                    k.Skrot as Symbol, 
                        case
                          when t.IleWCalosci = 0 then 0
                          else
                            case 
                              when t.Stawka < 0 then t.{0} / t.IleWCalosci
	                          else (t.{0} + (t.{0} * t.Stawka / 10000)) / t.IleWCalosci 
                            end
                        end as PriceLitr,                        
                        t.CenaEw * k.IleWKodzie as PriceZak, 
                        case 
                           when t.Stawka < 0 then t.{0} * k.IleWKodzie
	                       else (t.{0} + (t.{0} * t.Stawka / 10000)) * k.IleWKodzie
                        end as PriceSp, ", jaka_cena) + sPrice + sWhatPrice + "case\r\n" +
							  @"						  when t.Stawka < 0 then 0
						      else t.Stawka/100
						    end as Vat,
                        jm.Nazwa as Jm,
	                    (select sum(StanMag) from Istw st where st.TowId = t.TowId ";

				string strWarehouseState = "";
				// Without a warehouse key, each product gets an Info element per warehouse holding
				// its stock, its minimum and maximum, and its blocked quantity.
				if (!key.ToUpper().Contains("WAREHOUSE"))
				{
					strWarehouseState = ", \r\n(select \r\n" +
  @"  (select mg.Nazwa + '|' + Str(st2.StanMag, 10, 2) + ' ' + jm.Nazwa 
   from Istw st2 
   where st2.TowId = t.TowId and mg.MagId=st2.MagId 
   FOR XML path('Note'), ELEMENTS, TYPE),

  (select 'StanMin:' + Str(st2.StanMin, 10, 2) + ' ' + jm.Nazwa + '|StanMax:' + Str(st2.StanMax, 10, 2) + ' ' + jm.Nazwa 
   from Istw st2 
   where st2.TowId = t.TowId and mg.MagId=st2.MagId 
   FOR XML path('Note'), ELEMENTS, TYPE), 

  (select 'Zablokowano:|' + Str(st2.BlokadaMag, 10, 2) + ' ' + jm.Nazwa 
   from Istw st2 
   where st2.TowId = t.TowId and mg.MagId=st2.MagId 
   FOR XML path('Note'), ELEMENTS, TYPE) 
from Magazyn mg 
FOR XML path('Info'), ELEMENTS, TYPE) 
";
				}

				if (customizationCode == "9260008670" || customizationCode == "681447")
				{
					// For the two customizations, the seven-day sales fragment replaces the block
					// above.
					strWarehouseState = getWarehousesInfo9260008670(!key.ToUpper().Contains("WAREHOUSE"), val1);
				}

				// k combines main codes, each with a multiplier of 1, and additional barcodes,
				// leaving out empty or null codes. A product therefore appears once per code. Note
				// 3 supplies IsImage and note 142 supplies Additives.
				string strFrom = @") as WarehouseState " + strWarehouseState + @"FROM (select tw.TowId, tw.kod, tw.Skrot, 1 as IleWKodzie, 'False' as isAdditionalBarcode from Towar tw where tw.Kod is not null and tw.Kod <> '' 
                          union 
	                      select kd.TowId, kd.kod, kd.Skrot, kd.IleWKodzie, 'True' as isAdditionalBarcode from KodDod kd where kd.Kod is not null and kd.Kod <> '') k
                    left join Towar t on t.TowId = k.TowId
                    left join Notatki n on n.TowId = k.TowId and n.Kolejnosc=3
                    left join Notatki n2 on n2.TowId = k.TowId and n2.Kolejnosc=142
                    left join JM jm on t.JMId = jm.JMId
                    left join Asort ON t.AsId = Asort.AsId ";

				if (key.ToUpper().Contains("LOCATION"))
				{
					// Location search joins every lot of the product with its detail rows. The
					// group by below folds the duplicates this creates.
					strFrom = strFrom + "left join PrtMag pm on pm.TowId = t.TowId left join SzczegPrtMag sz on sz.PMId = pm.PMId and sz.TowId = pm.TowId ";
				}



				string where = "where 1=1 ";
				if (!showInactiveProducts)
					where = "where t.Aktywny = 1 ";

				// Keeps lots with status 1, a positive remainder and TypDanych 102 whose text
				// matches the pattern.
				if (key.ToUpper().Contains("LOCATION"))
					where = where + "and sz.TypDanych = 102 and pm.Status = 1 and pm.Pozostalo > 0 and sz.Tekst like @location ";

				// The key "WAREHOUSE+FROMNAME" also contains "FROMNAME", and likewise for SYMBOL,
				// so these filters apply with or without a warehouse.
				if (key.ToUpper().Contains("FROMNAME"))
					where = where + "and t.Nazwa like @name ";

				if (key.ToUpper().Contains("SYMBOL"))
					where = where + "and k.Skrot like @symbol ";

				string where1 = "";
				// where1 is placed inside the stock-sum subquery. It narrows WarehouseState to one
				// warehouse and does not remove any product rows.
				if (key.ToUpper().Contains("WAREHOUSE")) where1 = "and st.MagId = @mag ";

				// "EAN" also matches "FROMEAN" and "WAREHOUSE+EAN". Only FROMEAN matches by
				// prefix, and the others require an exact code.
				if (key.ToUpper().Contains("EAN"))
				{
					if (key.ToUpper() == "FROMEAN")
						where = where + "and k.Kod like @ean ";
					else
						where = where + "and k.Kod = @ean ";
				}

				// Must list every non-aggregated column of the select, the chosen price column
				// included, or SQL Server rejects the location query.
				string group = key.ToUpper().Contains("LOCATION") ? string.Format(@"group by sz.Tekst, t.TowId, t.Nazwa, n.Tekst, k.IleWKodzie, k.Kod, t.Kod, k.isAdditionalBarcode, n2.Tekst, k.Skrot, t.IleWCalosci, t.Stawka, t.{0}, t.CenaEw, jm.Nazwa ", jaka_cena) : "";

				string order = "order by t.Nazwa FOR XML path('PrivovioProducts'), root('PrivovioProduct')"; ;

				if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != "")
				{
					order = "order by idx, t.Nazwa FOR XML path('PrivovioProducts'), root('PrivovioProduct')"; ;
				}
				if (key.ToUpper() == "SYMBOL" && val1 != "" || key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != "")
				{
					order = "order by idx, k.Skrot FOR XML path('PrivovioProducts'), root('PrivovioProduct')"; ;
				}
				#endregion

				using (SqlCommand cmdXml = new SqlCommand(sql + where1 + strFrom + where + group + order, sqlConn))
				{
					// Allows 60 seconds for the query.
					cmdXml.CommandTimeout = 60;
					// @strname is added exactly when the select uses idx, taking val1 or val2 to
					// match the key.
					if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper() == "SYMBOL" && val1 != "")
					{
						cmdXml.Parameters.AddWithValue("@strname", val1);
					}

					if (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != "" || key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != "")
					{
						cmdXml.Parameters.AddWithValue("@strname", val2);
					}

					if (key.ToUpper().Contains("LOCATION"))
					{
						cmdXml.Parameters.AddWithValue("@strname", val1);
					}

					// The exact key decides the parameter values: "contains" patterns for name,
					// symbol and location, a prefix pattern for FROMEAN, and exact values
					// otherwise. The empty key adds none.
					switch (key.ToUpper())
					{
						case "LOCATION": cmdXml.Parameters.AddWithValue("@location", "%" + val1 + "%"); break;
						case "FROMNAME": cmdXml.Parameters.AddWithValue("@name", "%" + val1 + "%"); break;
						case "SYMBOL": cmdXml.Parameters.AddWithValue("@symbol", "%" + val1 + "%"); break;
						case "WAREHOUSE": cmdXml.Parameters.AddWithValue("@mag", val1); break;
						case "EAN": cmdXml.Parameters.AddWithValue("@ean", val1); break;
						case "FROMEAN": cmdXml.Parameters.AddWithValue("@ean", val1 + "%"); break;
						case "WAREHOUSE+EAN": cmdXml.Parameters.AddWithValue("@mag", val1); cmdXml.Parameters.AddWithValue("@ean", val2); break;
						case "WAREHOUSE+FROMNAME": cmdXml.Parameters.AddWithValue("@mag", val1); cmdXml.Parameters.AddWithValue("@name", "%" + val2 + "%"); break;
						case "WAREHOUSE+SYMBOL": cmdXml.Parameters.AddWithValue("@mag", val1); cmdXml.Parameters.AddWithValue("@symbol", "%" + val2 + "%"); break;
					}
					// @mag is always declared, because the MAGAZYNOWE price and the customization
					// fragment refer to it even without a warehouse key.
					if (!cmdXml.Parameters.Contains("@mag")) cmdXml.Parameters.AddWithValue("@mag", DBNull.Value);

					try
					{
						using (SqlDataReader reader = cmdXml.ExecuteReader())
						{
							if (reader != null)
							{
								var str = new StringBuilder();
								while (reader.Read())
								{
									str.Append(reader[0]);
								}
								var strXml = str.ToString();
								if (!String.IsNullOrEmpty(strXml))
								{
									xml.LoadXml(strXml);
								}
							}
						}
					}
					catch (Exception e)
					{
						Logger.DefaultLogger.LogException(e, "ExecuteXmlReader");
						Logger.DefaultLogger.Log(cmdXml.CommandText);
						xml.LoadXml("<error>Niedozwolony znak ASCII w produkcie - patrz logi</error>");
					}
				}

				int k = xml.ChildNodes.Count > 0 ? xml.ChildNodes[0].ChildNodes.Count : xml.ChildNodes.Count;
				Logger.DefaultLogger.Log(String.Format("PCMarketPlugin ilość zwróconych pozycji do kontrolera:{0}", k));

				return xml;
			}
		}

		/// <summary>
		/// Checks the warehouse id and the key, then runs one of two query shapes. Unlike the
		/// product query there is no catch, so SQL errors reach the caller.
		/// </summary>
		private XmlDocument getXmlDocuments(string key = "", string val = "", string magazynId = "-1")
		{
			lock (thisLock)
			{
				XmlDocument xml = new XmlDocument();

				if (!isDBopen())
				{
					Logger.DefaultLogger.Log("PCMarketPlugin error: Błąd otwarcia bazy");
					xml.LoadXml("<error>Błąd otwarcia bazy</error>");
					return xml;
				}

				// Uses the same containment test as the product keys.
				if (!(new List<string> { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR", "DATE" }).Any(s => s.Contains(key.ToUpper())))
				{
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin error: Błędny argument /{0}", key));
					xml.LoadXml("<error>Błędny argument url</error>");
					return xml;
				}

				int idMagazyn = 0;
				// A non-numeric or negative warehouse id returns an error document.
				if (!Int32.TryParse(magazynId, out idMagazyn) || idMagazyn < 0)
				{
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin error: Błędny argument: IdMagazyn= {0}", magazynId));
					xml.LoadXml("<error>Błędny argument url</error>");
					return xml;
				}

				#region Map strSql
				var strSql = "";
				var strWhere = "";
				var strOrder = "";

				if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
				{
					// The exact-number query maps TypDok codes to type names and nests each
					// document's product lines, limited to products with a code. No root element
					// is added.
					strSql = "select D.DokId, D.MagId as WarehouseId, D.Data as Date, D.NrDok as Number, 'True' as AllowIncomplete, 'False' as IsDocUpdateInWarehouse, (SELECT COUNT(*) from PozDok pd inner join Towar t on t.TowId = pd.TowId where D.DokId = pd.DokId and t.Kod <> '') as ProductsCount, case D.TypDok when 2 then 'PZ' when 3 then 'MP' when 5 then 'WZ' when 6 then 'MW' when 9 then 'PW' when 12 then 'MM' when 49 then 'ZK' when 50 then 'ZD' when 160 then 'PZksef' else 'NONE' end as DocType, D.Aktywny,	K.Nazwa as ContractorName, K.Miasto as ContractorCity, K.NIP as ContractorNIP, ( select t.Nazwa as Name, t.Skrot as Symbol, t.Kod as Barcode, isnull(n2.Tekst, '') as Additives, case when t.Stawka < 0 then 0 else t.Stawka/100 end as Vat, pd.NrPozycji as Id, pd.IloscPlus as Quantity, pd.CenaMag as Price from PozDok pd inner join Towar t on t.TowId = pd.TowId left join Notatki n2 on n2.TowId = t.TowId and n2.Kolejnosc = 142 where pd.DokId = D.DokId and t.Kod <> '' FOR XML path('PrivovioProducts'), ELEMENTS, TYPE ) from Dok D left join DokKontr DK on D.DokId = DK.DokId left join Kontrahent K on K.KontrId = DK.KontrId where D.Aktywny <> 0 and D.NrDok = @number and D.MagId = @magazyn ";
					strOrder = "ORDER BY D.DokId FOR XML path('PrivovioDocument')";
				}

				if (key.ToUpper() == "" || key.ToUpper() == "ANYNUMBER" || key.ToUpper() == "CONTRACTOR" || key.ToUpper() == "DATE")
				{
					// ContentDocType comes from the TekstDok text with Znaczenie 96. 'ciowo
					// zrealizowane' is checked first because it also contains 'zrealizowane' and
					// has to map to INCOMPLETE rather than COMPLETE.
					strSql = @"
select 
  dd.DokId, 
  dd.IsDocUpdateInWarehouse, 
  dd.WarehouseId, 
  dd.Date, 
  dd.Number, 
  dd.DocType,
  dd.ContentDocType,  
  dd.Aktywny, 
  dd.ProductsCount, 
  dd.Netto, 
  dd.Brutto, 
  dd.ContractorName, 
  dd.KontrId, 
  dd.Skrot, 
  dd.Ulica, 
  dd.ContractorCity, 
  dd.ContractorNIP
from (select 
        D.DokId, 
        'False' as IsDocUpdateInWarehouse, 
        D.MagId as WarehouseId, 
        D.Data as Date, 
        D.KolejnyWDniu as KolejnyWDniu,
        D.NrDok as Number, 
        case D.TypDok
          when 2 then 'PZ'
          when 3 then 'MP'
          when 5 then 'WZ'
          when 6 then 'MW' 
          when 9 then 'PW'
          when 12 then 'MM'
          when 49 then 'ZK'
          when 50 then 'ZD'
          when 160 then 'PZksef'
	      else 'NONE'
        end as DocType,    
        case 
          when charindex('ciowo zrealizowane', isnull(td.Tekst, '')) > 0 then 'INCOMPLETE'
          when charindex('zrealizowane', isnull(td.Tekst, '')) > 0 then 'COMPLETE'
          else 'NONE'
        end as ContentDocType,  
        isnull(roz.DokId, 0) as zd,
        D.Aktywny, 
        (SELECT COUNT(*) from PozDok pd inner join Towar t on t.TowId = pd.TowId where D.DokId = pd.DokId and t.Kod <> '') as ProductsCount,                                
        D.Netto, 
        D.Netto + D.Podatek as Brutto, 
        K.Nazwa as ContractorName, 
        K.KontrId, 
        K.Skrot, 
        K.Ulica, 
        K.Miasto as ContractorCity, 
        K.NIP as ContractorNIP 
      from Dok D 
      left join DokKontr DK on D.DokId = DK.DokId 
      left join Kontrahent K on K.KontrId = DK.KontrId
      left join TekstDok td on td.DokId = D.DokId and td.Znaczenie = 96
      left join Rozlicza roz on roz.RozliczanyDokId = D.DokId
      where D.Aktywny <> 0 and D.TypDok in (2, 3, 5, 6, 9, 12, 49, 50) and D.MagId = @magazyn 
     ) dd ";

					// The list hides completed documents.
					strWhere = @"where dd.ContentDocType <> 'COMPLETE' ";
					// Sorts newest first, by date and then by KolejnyWDniu.
					strOrder = "ORDER BY dd.Date desc, dd.KolejnyWDniu desc FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments')";
				}

				// Every added condition starts with "and" because it follows the where clause
				// above.
				switch (key.ToUpper())
				{
					case "CONTRACTOR": strWhere = strWhere + "and dd.ContractorName like @name "; break;
					// Also matches the type name by prefix, so "WZ" finds every WZ document as
					// well as numbers starting with "WZ".
					case "ANYNUMBER": strWhere = strWhere + "and (dd.Number like @number or dd.DocType like @number) "; break;
					// The date is turned into eight digits and compared as text, which orders the
					// same way as dates only when val also has eight digits.
					case "DATE": strWhere = strWhere + "and replace(convert(varchar(10),  dd.Date, 126), '-', '') >= @date "; break;
				}
				#endregion
				using (SqlCommand cmdXml = new SqlCommand(strSql + strWhere + strOrder, sqlConn))
				{
					cmdXml.Parameters.AddWithValue("@magazyn", idMagazyn);
					switch (key.ToUpper())
					{
						case "SHOW": cmdXml.Parameters.AddWithValue("@number", val); break;
						case "NUMBER": cmdXml.Parameters.AddWithValue("@number", val); break;
						case "SUPERNUMBER": cmdXml.Parameters.AddWithValue("@number", val); break;
						case "ANYNUMBER": cmdXml.Parameters.AddWithValue("@number", val + "%"); break;
						case "CONTRACTOR": cmdXml.Parameters.AddWithValue("@name", "%" + val + "%"); break;
						case "DATE": cmdXml.Parameters.AddWithValue("@date", val); break;
					}

					using (SqlDataReader reader = cmdXml.ExecuteReader())
					{
						if (reader != null)
						{
							var str = new StringBuilder();
							while (reader.Read())
							{
								str.Append(reader[0]);
							}
							var strXml = str.ToString();
							if (!String.IsNullOrEmpty(strXml))
							{
								xml.LoadXml(strXml);
							}
						}
					}
				}

				int k = xml.ChildNodes.Count > 0 ? xml.ChildNodes[0].ChildNodes.Count : xml.ChildNodes.Count;
				Logger.DefaultLogger.Log(String.Format("PCMarketPlugin(getDocuments) ilość zwróconych pozycji:{0}", k));

				return xml;
			}
		}

		/// <summary>
		/// Lists active contractors, optionally filtered by name, symbol or NIP and by one group
		/// filter. contrType is inserted into the SQL as raw text, so only the whitelisted
		/// expressions are accepted.
		/// </summary>
		private XmlDocument getXmlContractors(string key = "", string arg = "", string contrType = "")
		{
			lock (thisLock)
			{
				XmlDocument xml = new XmlDocument();

				if (!isDBopen())
				{
					Logger.DefaultLogger.Log("PCMarketPlugin error: Błąd otwarcia bazy");
					xml.LoadXml("<error>Błąd otwarcia bazy</error>");
					return xml;
				}

				var contractorFilters = new List<string> { "", "isnull(S.NrSklepu, 0)<>0", "K.Odbiorca=1", "K.Dostawca=1" };
				if (!contractorFilters.Contains(contrType))
				{
					Logger.DefaultLogger.Log(string.Format("PCMarketPlugin error: Błędny argument /{0}", contrType));
					xml.LoadXml("<error>Błędny argument url</error>");
					return xml;
				}

				string strSql = "select ";
				// idx is added only when a search text is given, and its ordering puts matches
				// nearer the start first.
				if (key.ToUpper() == "NAME" && arg != "")
				{
					strSql = "select CHARINDEX(@strname, K.Nazwa) as Idx, ";
				}
				if (key.ToUpper() == "SYMBOL" && arg != "")
				{
					strSql = "select CHARINDEX(@strname, K.Skrot) as Idx, ";
				}

				// IsFiltrIdx1 to IsFiltrIdx3 correspond to group indexes "1" to "3" in
				// GetWorkSettings, which are shops, receivers and suppliers. PriceLevel replaces
				// 'PozSp' with 'Cena' in Rezerwa1, and NIP has its dashes and spaces removed.
				string strSql1 = strSql +
				"K.KontrId as ContractorIdInWarehouse, K.Nazwa as Name, K.Skrot as Symbol, replace(isnull(K.Rezerwa1, ''), 'PozSp', 'Cena') as PriceLevel, replace(replace(K.NIP, '-', ''), ' ', '') as NIP, isnull(S.NrSklepu, 0) as Extra, case isnull(S.NrSklepu, 0) when 0 then 'False' else 'True' end as IsFiltrIdx1, case isnull(K.Dostawca, 0) when 0 then 'False' else 'True' end as IsFiltrIdx3, case isnull(K.Odbiorca, 0) when 0 then 'False' else 'True' end as IsFiltrIdx2, 'False' as IsFiltrIdx4, (K.Miasto + ' ' + K.Kod + ', ul.' + K.Ulica) as Address, K.KodKontr from Kontrahent K left join Sklep S on S.SklepId = K.KontrId ";

				string filtr = contrType == "" ? "where K.Aktywny = 1 " : string.Format("where K.Aktywny = 1 and {0} ", contrType);

				string order = "";
				// This switch compares the key as given, while the idx test upper-cases it. The
				// public wrappers pass upper-case keys.
				switch (key)
				{
					case "NAME":
						{
							// An empty name gives the pattern '%%', which lists every contractor
							// with a non-null name, sorted by name.
							filtr = filtr + "and K.Nazwa like @name ";
							order = arg == "" ? "order by K.Nazwa FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" : "order by Idx, K.Nazwa FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
							break;
						}
					case "SYMBOL":
						{
							filtr = filtr + "and K.Skrot like @name ";
							order = arg == "" ? "order by K.Skrot FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" : "order by Idx, K.Skrot FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
							break;
						}
					case "NIP":
						{
							// NIP matches by prefix.
							filtr = filtr + "and K.NIP like @nip ";
							order = "order by K.NIP FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
							break;
						}
					default:
						{
							order = "order by K.Nazwa FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
							break;
						}
				}



				using (SqlCommand cmdXml = new SqlCommand(strSql1 + filtr + order, sqlConn))
				{
					if (key.ToUpper() == "NAME" && arg != "")
					{
						cmdXml.Parameters.AddWithValue("@strname", arg);
					}
					if (key.ToUpper() == "SYMBOL" && arg != "")
					{
						cmdXml.Parameters.AddWithValue("@strname", arg);
					}
					switch (key)
					{
						case "NAME": cmdXml.Parameters.AddWithValue("@name", "%" + arg + "%"); break;
						case "SYMBOL": cmdXml.Parameters.AddWithValue("@name", "%" + arg + "%"); break;
						case "NIP": cmdXml.Parameters.AddWithValue("@nip", arg + "%"); break;
					}

					using (SqlDataReader reader = cmdXml.ExecuteReader())
					{
						if (reader != null)
						{
							var str = new StringBuilder();
							while (reader.Read())
							{
								str.Append(reader[0]);
							}
							var strXml = str.ToString();
							if (!String.IsNullOrEmpty(strXml))
							{
								xml.LoadXml(strXml);
							}
						}
					}
				}

				int k = xml.ChildNodes.Count > 0 ? xml.ChildNodes[0].ChildNodes.Count : xml.ChildNodes.Count;
				Logger.DefaultLogger.Log(String.Format("PCMarketPlugin(getContractors) ilość zwróconych pozycji:{0}", k));

				return xml;
			}
		}

		/// <summary>
		/// Lists every warehouse by id. This is the only builder that reads through
		/// ExecuteXmlReader, and it calls Read first so that Load starts at the first node.
		/// </summary>
		private XmlDocument getXmlWarehouses(string name = "")
		{
			lock (thisLock)
			{
				XmlDocument xml = new XmlDocument();

				if (!isDBopen())
				{
					Logger.DefaultLogger.Log("PCMarketPlugin error: Błąd otwarcia bazy");
					xml.LoadXml("<error>Błąd otwarcia bazy</error>");
					return xml;
				}

				string strSql = @"SELECT 
                                    magId as Id,
                                    Nazwa as Name
                                from Magazyn ";
				string strWhere = "";
				string strOrder = "order by magId FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')";
				using (SqlCommand cmdXml = new SqlCommand(strSql + strWhere + strOrder, sqlConn))
				{
					using (XmlReader reader = cmdXml.ExecuteXmlReader())
					{
						if (reader.Read())
						{
							xml.Load(reader);
						}
					}
				}

				int k = xml.ChildNodes.Count > 0 ? xml.ChildNodes[0].ChildNodes.Count : xml.ChildNodes.Count;
				Logger.DefaultLogger.Log(String.Format("PCMarketPlugin(getWarehouses) ilość zwróconych pozycji:{0}", k));



				return xml;
			}
		}
		#endregion

		#endregion

	}
}
