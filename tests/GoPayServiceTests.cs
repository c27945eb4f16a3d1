/*
 * xUnit tests of GoPayService, run against the in-memory gateway stub. Each test builds a card
 * order, saves it to the shared "tests" repository and drives the service through NewOrder,
 * CallAction, CheckOrder or CheckState. Payments live in GPConnector's static dictionary, so a
 * test reads one back through a fresh connector and changes its state with
 * GPConnector.SetPaymentState, acting as the payer. BaseUrl is static as well and is set in the
 * constructor before any call builds a callback URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Elvavex.Models.Contents;
using Elvavex.Services;
using EvvoLio.Models.Contents;
using EvvoLio.Services.PaymentServices;
using GoPay;
using Payment = GoPay.Model.Payments.Payment;
using Xunit;

public class GoPayServiceTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so a change to this service, such
    /// as RedirectUrl in ReturnRedirectsWithTheState, does not carry over to other tests.
    /// </summary>
    private readonly GoPayService service = new GoPayService("gopay")
    {
        ElvavexMode = true,
        RepositoryName = "tests",
        GopayId = 8123456789,
        ClientId = "client",
        ClientSecureKey = "secret",
        RedirectUrl = "https://shop.test/order/done",
        PayOrderStateUUID = "paid-state",
        CancelOrderStateUUID = "cancelled-state"
    };

    public GoPayServiceTests()
    {
        // The value is a static shared by all tests, which all set the same one; the callback URL
        // assertions depend on it.
        ServiceFactory.PaymentServiceManager.BaseUrl = "https://shop.test";
    }

    /// <summary>
    /// The Guid in Number keeps orders apart in the one static repository the tests share. The item
    /// totals end in half cents on purpose, and the first test checks how they become whole minor
    /// units.
    /// </summary>
    private static Order NewCardOrder(decimal total = 150.01m)
    {
        var order = new Order
        {
            Repository = "tests",
            Number = "N" + Guid.NewGuid().ToString("N"),
            Email = " buyer@shop.test ",
            PaymentId = 5,
            PriceTotal = total,
            OrderItems = { new OrderItem { Title = "Mug", Amount = 2, PriceTotal = 100.005m }, new OrderItem { Title = "Cup", Amount = 1, PriceTotal = 50.005m } }
        };
        order.Save();
        return order;
    }

    /// <summary>
    /// Only the query string varies between calls: the path is a fixed placeholder, and the tests
    /// name the action in the CallAction argument instead.
    /// </summary>
    private static ControllerContext Context(string query)
    {
        var http = new HttpContext(new HttpRequest("", "https://shop.test/payment/gopay/x", query), new HttpResponse(TextWriter.Null));
        return new ControllerContext { RequestContext = new RequestContext(new HttpContextWrapper(http), new RouteData()) };
    }

    private Order PaidOrder()
    {
        var order = NewCardOrder();
        service.NewOrder(Context(""), order);
        return order;
    }

    /// <summary>
    /// A separate connector with its own token sees the same payments because the stub keeps them
    /// in a static dictionary. PaySystemCode holds the gateway id as text, hence the parse.
    /// </summary>
    private static Payment Gateway(Order order)
    {
        var connector = new GPConnector("https://gw.sandbox.gopay.com/api", "client", "secret", true);
        connector.GetAppToken();
        return connector.PaymentStatus(long.Parse(order.PaySystemCode));
    }

    [Fact]
    public void NewOrderCreatesThePaymentAndSendsTheBrowserToTheGateway()
    {
        var order = NewCardOrder();

        string html = service.NewOrder(Context(""), order).ToHtmlString();

        var payment = Gateway(order);
        Assert.Contains($"location.href='{payment.GwUrl}'", html);
        Assert.Equal(OrderPayState.WAITING, order.PayState);
        // The total of 150.01 in major units is expected as 15001 minor units.
        Assert.Equal(15001, payment.Amount);
        Assert.Equal("https://shop.test/payment/gopay/notify", payment.Callback.NotificationUrl);
        // The expected items are 10000 for 100.005 and 5000 for 50.005, plus a third item of 1
        // that covers the rest, 15001 − 10000 − 5000 = 1, so the items add up to the payment
        // amount.
        Assert.Equal(new[] { "Mug:2:10000", "Cup:1:5000", "Dopravné a balné:1:1" }, payment.Items.Select(it => $"{it.Name}:{it.Count}:{it.Amount}"));
        Assert.Equal("CREATED", service.CheckState(payment.Id));
    }

    [Fact]
    public void NewOrderIgnoresOtherPaymentMethodsAndPaidOrders()
    {
        var cashOrder = NewCardOrder();
        cashOrder.PaymentId = 4;
        var startedOrder = NewCardOrder();
        startedOrder.PaySystemCode = "42";

        // PaymentId 4 stands for another payment method, and an order that already has a
        // PaySystemCode counts as started. Both are expected to give empty HTML, and the cash
        // order gets no PaySystemCode.
        Assert.Equal("", service.NewOrder(Context(""), cashOrder).ToHtmlString());
        Assert.Equal("", service.NewOrder(Context(""), startedOrder).ToHtmlString());
        Assert.Null(cashOrder.PaySystemCode);
    }

    [Fact]
    public void NewOrderReportsErrorsAsHtml()
    {
        var order = NewCardOrder();
        // A lowercase order currency is expected to come back as HTML with the first error prefix
        // rather than as an exception.
        order.Currency = "czk";
        Assert.StartsWith("Chyba platby objednávky: ", service.NewOrder(Context(""), order).ToHtmlString());

        // A zero total gives amount 0, which the stub's CreatePayment refuses with a
        // GPClientException. The test expects the gateway's message after "Error: " in the HTML
        // and no PaySystemCode on the order.
        var freeOrder = NewCardOrder(0);
        string html = service.NewOrder(Context(""), freeOrder).ToHtmlString();
        Assert.StartsWith("Chyba komunikace s GoPay: ", html);
        Assert.Contains("Error: The amount 0 is not positive.", html);
        Assert.Null(freeOrder.PaySystemCode);
    }

    [Fact]
    public void NotifyAnswersTheStateAndMovesAPaidOrder()
    {
        var order = PaidOrder();
        var notify = (ContentResult)service.CallAction(Context("id=" + order.PaySystemCode), "notify");
        Assert.Equal("State of order is: CREATED", notify.Content);
        Assert.Equal(OrderPayState.WAITING, order.PayState);

        // This acts as the payer completing the payment. The next notify is expected to report
        // PAID, mark the order PAYED and set its state from PayOrderStateUUID.
        GPConnector.SetPaymentState(long.Parse(order.PaySystemCode), Payment.SessionState.PAID);
        notify = (ContentResult)service.CallAction(Context("id=" + order.PaySystemCode), "notify");

        Assert.Equal("State of order is: PAID", notify.Content);
        Assert.Equal(OrderPayState.PAYED, order.PayState);
        Assert.Equal("paid-state", order.OrderState);
    }

    [Theory]
    [InlineData(Payment.SessionState.CANCELED)]
    [InlineData(Payment.SessionState.TIMEOUTED)]
    public void AnEndedPaymentCancelsTheOrder(Payment.SessionState state)
    {
        var order = PaidOrder();
        GPConnector.SetPaymentState(long.Parse(order.PaySystemCode), state);

        // Both CANCELED and TIMEOUTED are expected to cancel the order and set
        // CancelOrderStateUUID, and CheckOrder returns the name of the gateway state.
        Assert.Equal(state.ToString(), service.CheckOrder(order));
        Assert.Equal(OrderPayState.CANCELED, order.PayState);
        Assert.Equal("cancelled-state", order.OrderState);
    }

    [Fact]
    public void ReturnRedirectsWithTheState()
    {
        var order = PaidOrder();
        var redirect = (RedirectResult)service.CallAction(Context("id=" + order.PaySystemCode), "return");
        // The state is added as a query value: "?state=" after a URL without a query, and
        // "&state=" after one that already has a query.
        Assert.Equal("https://shop.test/order/done?state=CREATED", redirect.Url);

        service.RedirectUrl = "https://shop.test/done?lang=cs";
        redirect = (RedirectResult)service.CallAction(Context("id=" + order.PaySystemCode), "return");
        Assert.Equal("https://shop.test/done?lang=cs&state=CREATED", redirect.Url);
    }

    [Fact]
    public void UnknownPaymentsAndRequestsAreRefused()
    {
        PaidOrder();
        // Stub ids start above 3000000000, so id 1 is unknown and CheckState is expected to give
        // null rather than throw.
        Assert.Null(service.CheckState(1));
        // An order that was never sent to the gateway has no PaySystemCode. Assert.Throws matches
        // exactly Exception, not a subclass.
        Assert.Throws<Exception>(() => service.CheckOrder(NewCardOrder()));
        // A call without an id, or one naming an action other than notify and return, is expected
        // to be answered with 404.
        Assert.IsType<HttpNotFoundResult>(service.CallAction(Context(""), "notify"));
        Assert.IsType<HttpNotFoundResult>(service.CallAction(Context("id=1"), "refund"));
    }
}
