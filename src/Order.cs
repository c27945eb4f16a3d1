using System.Collections.Generic;
using Elvavex.Models.Contents;

namespace EvvoLio.Models.Contents
{
    public class Order : ContentBase
    {
        public string Number { get; set; }
        public string Email { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// Id of the payment in the payment system, stored as text.
        /// </summary>
        public string PaySystemCode { get; set; }

        /// <summary>
        /// UUID of the order's state.
        /// </summary>
        public string OrderState { get; set; }

        /// <summary>
        /// Id of the payment method chosen for the order.
        /// </summary>
        public int PaymentId { get; set; }

        public decimal? PriceTotal { get; set; }
        public OrderPayState PayState { get; set; }
        public List<OrderItem> OrderItems { get; set; } = new List<OrderItem>();
    }

    public class OrderItem : ContentBase
    {
        public string Title { get; set; }

        /// <summary>
        /// Count of pieces.
        /// </summary>
        public decimal? Amount { get; set; }

        public decimal? PriceTotal { get; set; }
    }
}
