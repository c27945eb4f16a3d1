// Plays the web shop's part: creates the card-payment service as the shop does, pays an order by
// card, then hands the service the gateway's notification and the customer's return.
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Elvavex.Services;
using EvvoLio.Models.Contents;
using EvvoLio.Services.PaymentServices;

public static class Program
{
    public static void Main()
    {
        // The manager is a static shared by the whole process, so BaseUrl has to be set before
        // GetActionUrl builds the callback URLs used below.
        var paymentServices = ServiceFactory.PaymentServiceManager;
        paymentServices.BaseUrl = "http://localhost:8080";
        IPaymentService service = new GoPayService("gopay")
        {
            ElvavexMode = true,
            RepositoryName = "shop",
            GopayId = 8123456789,
            ClientId = "1234567890",
            ClientSecureKey = "sandbox-secret",
            RedirectUrl = "http://localhost:8080/order/done",
            PayOrderStateUUID = "3f7c0c1e-paid",
            CancelOrderStateUUID = "9a1d52b4-cancelled"
        };
        // PriceTotal is set on its own and need not equal the sum of the items: here it is 589.90,
        // while the items add up to 398 + 112 = 510.
        var order = new Order
        {
            Repository = "shop",
            Number = "2026-0001",
            Email = "customer@example.com",
            PaymentId = 5,
            PriceTotal = 589.90m,
            OrderItems =
            {
                new OrderItem { Title = "Hrnek", Amount = 2, PriceTotal = 398m },
                new OrderItem { Title = "Podtácek", Amount = 4, PriceTotal = 112m }
            }
        };
        // Save puts the order into the in-memory "shop" repository and creates that repository on
        // first use.
        order.Save();

        Console.WriteLine(service.NewOrder(RequestTo(paymentServices.BaseUrl + "/order/pay"), order));
        Console.WriteLine("PaySystemCode: {0}, PayState: {1}", order.PaySystemCode, order.PayState);

        var notify = (ContentResult)service.CallAction(RequestTo(paymentServices.GetActionUrl("gopay", "notify") + "?id=" + order.PaySystemCode), "notify");
        Console.WriteLine("notify: " + notify.Content);
        var customerReturn = (RedirectResult)service.CallAction(RequestTo(paymentServices.GetActionUrl("gopay", "return") + "?id=" + order.PaySystemCode), "return");
        Console.WriteLine("return: " + customerReturn.Url);
    }

    /// <summary>
    /// The text before the first '?' becomes the request URL and the text after it becomes the
    /// query string. The response output is discarded, and the empty RouteData leaves the query
    /// string as the only source of values such as id.
    /// </summary>
    private static ControllerContext RequestTo(string url)
    {
        var parts = url.Split('?');
        var http = new HttpContext(new HttpRequest("", parts[0], parts.Length > 1 ? parts[1] : ""), new HttpResponse(TextWriter.Null));
        return new ControllerContext { RequestContext = new RequestContext(new HttpContextWrapper(http), new RouteData()) };
    }
}
