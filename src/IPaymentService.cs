using System.Web;
using System.Web.Mvc;
using EvvoLio.Models.Contents;

namespace EvvoLio.Services.PaymentServices
{
    /// <summary>
    /// A payment method of the shop: starts the payment of an order and answers the calls that
    /// its payment system makes back to the shop.
    /// </summary>
    public interface IPaymentService
    {
        IHtmlString NewOrder(ControllerContext context, Order order);

        ActionResult CallAction(ControllerContext context, string actionName);
    }
}
