/*
 * Opens a Sfera session for the Handel product with explicit SQL credentials from
 * connectionBuilder, logs in the configured operator and caches the handle in _sfera for later
 * calls.
 */
using System;

using Newtonsoft.Json.Linq;

using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Moria.API;
using InsERT.Mox.Product;

using Privovio.CommonLib;
using Privovio.Model;
using System.Data.SqlClient;
using InsERT.Moria.DaneDomyslne;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        #region Private methods

        private Uchwyt UruchomSfere()
        {
            try
            {
                // Reusing the cached handle keeps one connection and login for all later calls.
                if (_sfera != null)
                    return _sfera;

                DanePolaczenia dp = DanePolaczenia.Jawne(connectionBuilder.DataSource, connectionBuilder.InitialCatalog, false, connectionBuilder.UserID, connectionBuilder.Password);
                Uchwyt sfera = new MenedzerPolaczen().Polacz(dp, ProductId.Handel);

                sfera.ZalogujOperatora(userLogin, userPass);
                // The handle is cached only after login succeeds, so a failed login leaves _sfera
                // null and the next call retries.
                _sfera = sfera;


                return sfera;
            }
            catch (Exception e)
            {
                Logger.DefaultLogger.LogException(e, "SubiektNexo: UruchomSfere() dla userLogin=" + userLogin);
                // On any failure the exception is logged, syncEventgetProducts is set, and the
                // caller gets null.
                syncEventgetProducts.Set();
                return null;
            }
        }

        #endregion

    }
}
