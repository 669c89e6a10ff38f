/*
 * Drives the Printer class over HTTP. Get returns the default printer name serialized as a JSON
 * string, quotes included. Post chooses an action by id. PRODUCT deserializes a Product, puts its
 * barcode on the loaded HTML form, prints, then resets the form. AMOUNT puts an integer quantity
 * on the form without printing.
 */
namespace Privovio.Controllers
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using Privovio.Model;
    using Privovio.CommonLib;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using Privovio.DefaultPrinter;

    public class DefaultPrinterController : ApiController
    {      
        /// <returns>Nazwa aktualnej drukarki</returns>
        public object Get()
        { 
            Printer p = new Printer();
            string a = Url.Request.RequestUri.PathAndQuery;

            Logger.DefaultLogger.Log(a);

            return JsonConvert.SerializeObject(p.GetDefaultPrinterName());
        }

        /// <summary>
        /// The id match is case-sensitive. Any other id does nothing yet still gets 202 Accepted.
        /// Both helpers log and rethrow, so any failure inside them becomes 406.
        /// </summary>
        public HttpResponseMessage Post(string id, object value)
        {
            try
            {
                Printer p = new Printer();
                switch (id)
                {
                    case "PRODUCT":
                        GetProduct(p, value);
                        break;
                    case "AMOUNT":
                        GetProductAmountToPrint(p, value);
                        break;
                }

            }
            catch (Exception)
            {
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Niezgodność typów.") };
            }
            return new HttpResponseMessage(HttpStatusCode.Accepted) { Content = new StringContent("Ok") };
        }

        private void GetProductAmountToPrint(Printer printer, object value)
        {
             try
            {
                // The body text must parse as an integer: a body of 3 gives 3, and non-numeric
                // text throws.
                int amount = JsonConvert.DeserializeObject<int>(value.ToString());
                var hfHtml = printer.LoadHtmlForm();
                printer.SetProductAmountOnForm(amount, hfHtml);
            }
            catch (Exception)
            {
                Logger.DefaultLogger.Log("DefaultPrinterController: Oczekiwano integer object w metodzie Post");
                throw;
            }

        }

        private void GetProduct(Printer printer, object value)
        {
            try
            {
                Product prodObj = JsonConvert.DeserializeObject<Product>(value.ToString());
                var hfHtml = printer.LoadHtmlForm();
                printer.GeneratePdfBarcode(prodObj, hfHtml);
                printer.Print();
                Logger.DefaultLogger.Log("DefaultPrinterController: Wydrukowano dokument");
                // The form is reset only after a successful print; an exception earlier in this
                // block skips the reset.
                printer.ResetHtmlForm(hfHtml);

            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log($"DefaultPrinterController: {ex.Message}");
                throw;
            }
        }

    }
}
