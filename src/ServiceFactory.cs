using EvvoLio.Models.Contents;

namespace Elvavex.Services
{
    public static class ServiceFactory
    {
        public static PaymentServiceManager PaymentServiceManager { get; } = new PaymentServiceManager();
        public static DataRepository DataRepository { get; } = new DataRepository();
        public static OrderService OrderService { get; } = new OrderService();
    }

    public class PaymentServiceManager
    {
        /// <summary>
        /// Absolute URL of the shop, set at its start, e.g. https://shop.example.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// The URL at which the shop hands a call to the CallAction of the payment service.
        /// </summary>
        public string GetActionUrl(string serviceKey, string actionName)
        {
            return $"{BaseUrl}/payment/{serviceKey}/{actionName}";
        }
    }

    public class OrderService
    {
        public void ChangeOrderState(Order order, string orderStateUUID, bool save)
        {
            order.OrderState = orderStateUUID;
            if (save)
            {
                order.Save();
            }
        }
    }
}
