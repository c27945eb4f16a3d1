// Stand-in for the GoPay SDK and its payment gateway, which no package registry serves. The gateway
// runs in this process and keeps its payments in memory; a new payment stays CREATED (unpaid) unless a
// test sets its state through GPConnector.SetPaymentState.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GoPay.Common;
using GoPay.Model;
using GoPay.Model.Payment;
using GoPay.Model.Payments;
using Newtonsoft.Json;

namespace GoPay
{
    public class GPConnector
    {
        private static readonly ConcurrentDictionary<long, Payment> payments = new ConcurrentDictionary<long, Payment>();
        private static long lastId = 3000000000;

        private readonly string apiUrl;
        private readonly string clientId;
        private readonly string clientSecret;
        private string token;

        public GPConnector(string apiUrl, string clientId, string clientSecret, bool unused)
        {
            this.apiUrl = apiUrl;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public void GetAppToken()
        {
            if (String.IsNullOrEmpty(clientId) || String.IsNullOrEmpty(clientSecret))
            {
                throw new GPClientException("The client id and secret are required for a token.");
            }
            // The token is a random value made locally; the real SDK obtains it from the gateway
            // over HTTP with the client id and secret.
            token = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Stores the payment as the gateway receives it, in JSON, under a new id.
        /// </summary>
        public Payment CreatePayment(BasePayment basePayment)
        {
            RequireToken();
            if (basePayment.Amount <= 0)
            {
                throw new GPClientException($"The amount {basePayment.Amount} is not positive.");
            }
            var payment = JsonConvert.DeserializeObject<Payment>(JsonConvert.SerializeObject(basePayment));
            payment.Id = Interlocked.Increment(ref lastId);
            payment.GwUrl = $"{apiUrl}/gw/{payment.Id}";
            payment.State = Payment.SessionState.CREATED;
            payments[payment.Id] = payment;
            return payment;
        }

        public Payment PaymentStatus(long id)
        {
            RequireToken();
            if (!payments.TryGetValue(id, out var payment))
            {
                throw new GPClientException($"No payment has the id {id}.");
            }
            return payment;
        }

        /// <summary>
        /// What the payer does at the gateway; for tests only.
        /// </summary>
        public static void SetPaymentState(long id, Payment.SessionState state)
        {
            payments[id].State = state;
        }

        private void RequireToken()
        {
            if (token == null)
            {
                throw new GPClientException("No token: call GetAppToken first.");
            }
        }
    }

    public class GPClientException : Exception
    {
        public GPClientException(string why) : base("The gateway refused the request.")
        {
            Error = new GatewayError { ErrorMessages = new List<ErrorMessage> { new ErrorMessage { Message = why } } };
        }

        public GatewayError Error { get; }
    }
}

namespace GoPay.Common
{
    public enum Currency
    {
        CZK,
        EUR,
        PLN,
        HUF,
        USD,
        GBP,
        BGN,
        RON
    }
}

namespace GoPay.Model
{
    public class GatewayError
    {
        public List<ErrorMessage> ErrorMessages { get; set; }
    }

    public class ErrorMessage
    {
        public string Message { get; set; }
    }
}

namespace GoPay.Model.Payment
{
    public class BasePayment
    {
        public Currency Currency { get; set; }
        public string Lang { get; set; }
        public string OrderNumber { get; set; }

        /// <summary>
        /// In minor units of the currency.
        /// </summary>
        public long Amount { get; set; }

        public Target Target { get; set; }
        public Callback Callback { get; set; }
        public Payer Payer { get; set; }
        public List<OrderItem> Items { get; set; }
    }
}

namespace GoPay.Model.Payments
{
    public class Payment : BasePayment
    {
        public enum SessionState
        {
            CREATED,
            PAYMENT_METHOD_CHOSEN,
            PAID,
            AUTHORIZED,
            CANCELED,
            TIMEOUTED,
            REFUNDED,
            PARTIALLY_REFUNDED
        }

        public long Id { get; set; }
        public string GwUrl { get; set; }
        public SessionState? State { get; set; }
    }

    public class Target
    {
        public enum TargetType
        {
            ACCOUNT
        }

        public long GoId { get; set; }
        public TargetType Type { get; set; }
    }

    public class Callback
    {
        public string NotificationUrl { get; set; }
        public string ReturnUrl { get; set; }
    }

    public class Payer
    {
        public PayerContact Contact { get; set; }
    }

    public class PayerContact
    {
        public string Email { get; set; }
    }

    public class OrderItem
    {
        public string Name { get; set; }
        public long Count { get; set; }
        public long Amount { get; set; }
    }
}
