/*
 * Connects shop orders to the GoPay payment gateway. NewOrder creates a gateway payment for a
 * qualifying order, stores the returned payment id in the order's PaySystemCode and returns HTML
 * that sends the browser to the gateway. The gateway's return and notify calls arrive at
 * CallAction, where CheckState finds the order by that stored id. CheckOrder then asks the gateway
 * for the payment state and moves the order to the configured paid or cancelled state. Each
 * gateway call opens its own connector and fetches an app token before any other request.
 */
using System;
using System.Linq;
using System.Text;
using EvvoLio.Services.PaymentServices;
using System.Web.Mvc;
using EvvoLio.Models.Contents;
using Elvavex.Helpers;
using Elvavex.Services;
using System.Web;
using GoPay;
using GoPay.Model.Payment;
using GoPay.Model;
using Kooboo.Web.Mvc;
using Elvavex.Models.Contents;
using Kooboo.CMS.Sites.Globalization;
using GoPay.Model.Payments;

namespace EvvoLio.Services.PaymentServices
{
    public class GoPayService : IPaymentService
    {
        public string ServiceKey { get; set; }

        /// <summary>
        /// When true, every connector is built against the sandbox gateway endpoint instead of the
        /// production one.
        /// </summary>
        public bool ElvavexMode { get; set; }

        /// <summary>
        /// Name of the data repository that CheckState searches for the order owning a gateway
        /// payment id.
        /// </summary>
        public string RepositoryName { get; set; }

        /// <summary>
        /// Key pro hash. Poslan v object a objekt je hashovan.
        /// </summary>
        public string GopayKey { get; set; }

        /// <summary>
        /// Kod eshopu vydany platebni branou.
        /// </summary>
        public long GopayId { get; set; }

        /// <summary>
        /// Heslo pro komunikaci platebni brany a clienta.
        /// </summary>
        public string ClientSecureKey { get; set; }

        /// <summary>
        /// Id clienta vydany platebni branou.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Po zakliknuti na tlacitko Zaplatit dostane klient redirect na tuto adresu.
        /// </summary>
        public string RedirectUrl { get; set; }

        /// <summary>
        /// When null, NewOrder uses the payment service manager's URL for this service's "return"
        /// action, which CallAction handles.
        /// </summary>
        public string ReturnUrl { get; set; }

        /// <summary>
        /// When null, NewOrder uses the manager's URL for the "notify" action, which CallAction
        /// handles in the same way as "return" apart from the response.
        /// </summary>
        public string NotifyUrl { get; set; }

        /// <summary>
        /// Stav objednavky, ktery se ma nastavit po prijeti platby a displatnosti @ExpirationTime
        /// </summary>
        public string PayOrderStateUUID { get; set; }

        /// <summary>
        /// Stav objednavky, ktery se ma nastavit po expiraci platby.
        /// </summary>
        public string CancelOrderStateUUID { get; set; }

        /// <summary>
        /// Popis custom platby, ktera se aplikuje na celou objednavku.
        /// </summary>
        public string ProductName = "Objednávka na xxxxx.cz";

        /// <summary>
        /// Id platebni metody pro karty typu Dobírka
        /// </summary>
        public int OrderPaymentId = 5;

        public GoPayService(string serviceKey)
        {
            ServiceKey = serviceKey;

            // This setting is process-wide: every later ServicePointManager connection in the
            // application uses TLS 1.2, not only gateway calls.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// An empty currency falls back to CZK. Otherwise the text must match a Currency member
        /// name exactly, for example "EUR". An unknown value makes Enum.Parse throw, and NewOrder's
        /// outer catch turns that into error HTML.
        /// </summary>
        private GoPay.Common.Currency getOrderCurrency(Order order)
        {
            if (String.IsNullOrEmpty(order.Currency))
            {
                return GoPay.Common.Currency.CZK;
            }
            else
            {
                return (GoPay.Common.Currency)Enum.Parse(typeof(GoPay.Common.Currency), order.Currency);
            }
        }

        /// <summary>
        /// Builds a multi-line report for gateway client exceptions, separated by \n, which callers
        /// later turn into &lt;br /&gt; for HTML. Any other exception yields only its Message.
        /// </summary>
        private string getExInfo(Exception ex)
        {
            GoPay.GPClientException gopex = ex as GoPay.GPClientException;
            if (gopex != null)
            {
                StringBuilder sbRetEx = new StringBuilder();
                sbRetEx.AppendFormat("Gopay error: {0}\n", ex.Message);
                sbRetEx.AppendFormat("HResult: {0}\n", ex.HResult);
                sbRetEx.AppendFormat("Help link: {0}\n", ex.HelpLink);
                // Any failure while reading the gateway error list is swallowed, so the report
                // still returns the fields already gathered.
                try
                {
                    if (gopex.Error != null && gopex.Error.ErrorMessages != null)
                    {
                        sbRetEx.AppendFormat("Error: {0}\n", gopex.Error.ErrorMessages.Select(it => it.Message).Join(", "));
                    }
                }
                catch
                { }
                // Exception data entries are also read best-effort; a failure here drops only
                // these lines.
                try
                {
                    foreach (System.Collections.DictionaryEntry item in ex.Data)
                    {
                        sbRetEx.AppendFormat("Data[{0}]: {1}\n", item.Key, item.Value);
                    }
                }
                catch
                { }
                sbRetEx.AppendFormat("Source: {0}\n", ex.Source);
                if(ex.InnerException!=null)
                {
                    sbRetEx.AppendFormat("InnerException: {0}\n", ex.InnerException.ToString());
                }
                return sbRetEx.ToString();
            }
            return ex.Message;
        }
        /// <summary>
        /// Acts only when the order's PaymentId equals OrderPaymentId and no gateway payment exists
        /// yet. Because a successful call stores PaySystemCode, a repeat call for the same order
        /// returns empty HTML instead of creating a second payment.
        /// </summary>
        public System.Web.IHtmlString NewOrder(ControllerContext context, Order order)
        {
            //Podporujeme pouze platbu kartou. Platba na dobirku je nepodporovana
            if (order.PaymentId == OrderPaymentId && String.IsNullOrEmpty(order.PaySystemCode))
            {
                string url = "";
                var serviceMng = ServiceFactory.PaymentServiceManager;

                try
                {
                    GoPay.GPConnector connector = new GoPay.GPConnector(ElvavexMode ? "https://gw.sandbox.gopay.com/api" : "https://gate.gopay.cz/api", this.ClientId, this.ClientSecureKey, true);

                    // The app token must be obtained before CreatePayment can be called on this
                    // connector.
                    connector.GetAppToken();

                    // Amounts are sent in hundredths and truncated, not rounded. For example, a
                    // PriceTotal of 199.999 becomes 19999.9 and is sent as 19999. A null total is
                    // sent as 0.
                    var payment = new BasePayment
                    {
                        Currency = getOrderCurrency(order),
                        Lang = "CS",
                        OrderNumber = order.Number,
                        Amount = (long)Math.Truncate((order.PriceTotal ?? 0) * 100),
                        Target = new GoPay.Model.Payments.Target
                        {
                            GoId = this.GopayId,
                            Type = GoPay.Model.Payments.Target.TargetType.ACCOUNT
                        },
                        Callback = new GoPay.Model.Payments.Callback
                        {
                            NotificationUrl = this.NotifyUrl ?? serviceMng.GetActionUrl(this.ServiceKey, "notify"),
                            ReturnUrl = this.ReturnUrl ?? serviceMng.GetActionUrl(this.ServiceKey, "return")
                        },
                        Payer = new GoPay.Model.Payments.Payer
                        {
                            Contact = new GoPay.Model.Payments.PayerContact
                            {
                                Email = order.Email.Trim()
                            }
                        },
                        Items = order.OrderItems.Select(it => new GoPay.Model.Payments.OrderItem()
                        {
                            Name = it.Title,
                            Count = (long)(it.Amount ?? 0),
                            Amount = (long)Math.Truncate((it.PriceTotal ?? 0) * 100)
                        }).ToList()
                    };
                    // If the item lines do not add up to the order total, one extra line carries
                    // the difference so the sum matches Amount. For example, items of 15000 and
                    // 3000 against a total of 19900 add a shipping-and-packing line of 1900.
                    var sumItems = payment.Items.Sum(it => it.Amount);
                    if (sumItems != payment.Amount)
                    {
                        payment.Items.Add(new GoPay.Model.Payments.OrderItem() { Name = "Dopravné a balné", Count = 1, Amount = payment.Amount - sumItems });
                    }
                    //Mame zabezpeceno 3x opakovane poslani pozadavku v pripade pripadne chyby
                    Payment response = null;
                    {
                        // CreatePayment is tried at most three times. The first two failures are
                        // ignored and the loop retries at once. The third failure is logged
                        // together with the serialized request.
                        int retries = 0;
                        while (true)
                        {
                            try
                            {
                                response = connector.CreatePayment(payment);
                                break;
                            }
                            catch (Exception ex)
                            {
                                retries++;
                                if (retries == 3)
                                {
                                    string exstr = getExInfo(ex);
                                    CmsHelper.LogException(ex, string.Format("Chyba komunikace s GoPay, retry = 3, request = {0}, \n{1}", Kooboo.Web.Script.Serialization.JsonHelper.ToJSON(payment), exstr));

                                    // Returning here leaves the order unsaved and without
                                    // PaySystemCode, so a later NewOrder call will try again.
                                    return new HtmlString("Chyba komunikace s GoPay: " + exstr.Replace("\n", "<br />"));
                                }
                            }
                        }
                    }
                    // The gateway's payment id is saved on the order before redirecting, so the
                    // return and notify callbacks can find the order through CheckState.
                    url = response.GwUrl;

                    order.PaySystemCode = response.Id.ToString();
                    order.PayState = OrderPayState.WAITING;
                    order.Save();
                }
                catch (Exception ex)
                {
                    // Catches failures outside the retry loop, such as the token request, currency
                    // parsing, a null Email on Trim, or the order save.
                    string exstr = getExInfo(ex);
                    CmsHelper.LogException(ex, exstr);

                    return new HtmlString("Chyba platby objednávky: " + ex.Message + exstr.Replace("\n", "<br />"));
                }

                // Doubled braces are literal braces in string.Format. The script sends the browser
                // to the gateway URL after 500 ms, while the localized label is shown in the
                // meantime.
                return new HtmlString(string.Format(@"
                <div class=""payment-redirect"">{1}</div>
<script>
    setTimeout(function(){{ location.href='{0}' }}, 500);
</script>
",
                url, SiteLabel.Label("Probíhá přesměrování na platební bránu. Vyčkejte prosím ...", "gopay-redirecting", "")));
            }
            return new HtmlString("");
        }

        /// <summary>
        /// Zkontrolovat stav platby podle Gopay ID platby
        /// </summary>
        /// <param name="id">Gopay ID platby.</param>
        /// <returns>Vraci stav z gopay.
        /// Pokud nenalezne, tak vraci NULL.</returns>
        public string CheckState(long id)
        {
            // Searches the Order schema of RepositoryName for the first order whose PaySystemCode
            // equals the gateway id. A missing order returns null without contacting the gateway.
            var service = ServiceFactory.DataRepository.GetRepository(RepositoryName, false).GetQueryForSchema("Order");
            var order = service.WhereEquals("PaySystemCode", id).CastTo<Order>().FirstOrDefault();

            if (order == null)
            {
                return null;
            }

            return CheckOrder(order);
        }

        /// <summary>
        /// Zkontrolovat stav objednavky v Gopay
        /// </summary>
        /// <param name="order"></param>
        /// <returns>
        /// Podle Gopay vraci stav platby, napr. CREATED, PAID, TIMEOUTED nebo CANCELED.
        /// Pokud stav neni znam, tak vraci NULL
        /// </returns>
        public string CheckOrder(Order order)
        {
            // A missing PaySystemCode reads as 0. The exception for that case is thrown before the
            // try block, so it is neither logged nor wrapped.
            long paymentId = order.GetValue<long>("PaySystemCode", 0);
            if (paymentId == 0)
            {
                throw new Exception($"Order '{order.Number}' has not payment number.");
            }

            try
            {
                GoPay.GPConnector connector = new GoPay.GPConnector(ElvavexMode ? "https://gw.sandbox.gopay.com/api" : "https://gate.gopay.cz/api", this.ClientId, this.ClientSecureKey, true);

                connector.GetAppToken();

                // The status of a single payment is fetched on a fresh connector. Order changes
                // below happen only when the matching target state UUID is configured.
                var payment = connector.PaymentStatus(paymentId);


                //Detail o stavu: https://doc.gopay.com/#status-values
                switch (payment.State)
                {
                    case Payment.SessionState.CREATED:
                    case Payment.SessionState.PAYMENT_METHOD_CHOSEN:
                        //ziskana pouze identifikace platby, platba neni dokoncena a muze byt opakovane v cilove platebni ;
                        //brane inicializovana s pouzitim teto session a tedy platba proveditelna
                        break;
                    // When the order already has the paid target state, only the PayState change
                    // is saved. Otherwise ChangeOrderState is asked to move the order to
                    // PayOrderStateUUID.
                    case Payment.SessionState.PAID:
                        //platba je zaplacena, pokud od zaplaceni ubehlo mene nez 90 dni, je plne proplacitelna.
                        if (!String.IsNullOrEmpty(PayOrderStateUUID))
                        {
                            order.PayState = OrderPayState.PAYED;
                            if (order.OrderState != PayOrderStateUUID)
                            {
                                ServiceFactory.OrderService.ChangeOrderState(order, PayOrderStateUUID, true);
                            }
                            else
                            {
                                order.Save();
                            }
                        }
                        break;
                    // Timed-out and cancelled payments follow the same pattern as PAID, but with
                    // CancelOrderStateUUID and the CANCELED pay state.
                    case Payment.SessionState.TIMEOUTED:
                    case Payment.SessionState.CANCELED:
                        if (!String.IsNullOrEmpty(CancelOrderStateUUID))
                        {
                            order.PayState = OrderPayState.CANCELED;
                            if (order.OrderState != CancelOrderStateUUID)
                            {
                                ServiceFactory.OrderService.ChangeOrderState(order, CancelOrderStateUUID, true);
                            }
                            else
                            {
                                order.Save();
                            }
                        }
                        break;
                        
                    default:
                        //ostatni stavy
                        break;
                }

                // Returns the state's enum name, such as "PAID", or null when the gateway reports
                // no state.
                return payment.State?.ToString();
            }
            catch (Exception ex)
            {
                // Gateway and save failures are logged, then rethrown wrapped with the original as
                // inner exception. CallAction does not catch them.
                CmsHelper.LogException(ex, "");
                throw new Exception("Chyba stavu gopay objednávky: " + ex.Message, ex);
            }
        }

        public ActionResult CallAction(ControllerContext context, string actionName)
        {
            // Both actions expect the gateway payment id in the "id" route value. A non-numeric id
            // makes long.Parse throw a FormatException.
            string id = (string)context.RequestContext.AllRouteValues()["id"];
            if (String.IsNullOrEmpty(id))
            {
                return new HttpNotFoundResult("Parametr id is required.");
            }
            switch (actionName)
            {
                case "return":
                    string state = CheckState(long.Parse(id));
                    // The state is appended to RedirectUrl with "&" when it already has a query
                    // string. For example, "/done?x=1" with PAID becomes "/done?x=1&state=PAID",
                    // while "/done" becomes "/done?state=PAID". A null state leaves "state="
                    // empty.
                    return new RedirectResult(string.Format("{0}{1}{2}", this.RedirectUrl, (RedirectUrl.Contains("?")) ? "&state=" : "?state=", state));

                case "notify":
                    // The notify call runs the same state check and order update as return, but
                    // answers with plain text instead of a redirect.
                    string state2 = CheckState(long.Parse(id));
                    return new ContentResult() { Content = string.Format("State of order is: " + state2) };
                    
                default:
                    return new HttpNotFoundResult($"Unknown action '{actionName}'");
            }
        }
    }
}
