/*
 * Wraps Stripe's price, checkout, subscription and billing portal calls in tasks that return
 * nested dictionaries keyed by billing interval, such as "monthProduct". Init sets the global key
 * that Live reads, and Live chooses both the publishable key and the registry subkey that holds
 * the stored customer id. Subscribe first asks SubscriptionList for a matching subscription.
 * Without one, it runs checkout in a browser and, on success, stores the customer id that
 * SubscriptionList and ManageSubscription later read.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stripe;
using Stripe.Checkout;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DS_Defender_VPN
{
    class StripeUtil
    {
        /// <summary>
        /// Stored under HKLM Software\DSDefenderVPN\Live or \Test, so each mode keeps its own
        /// customer. The getter creates those keys when they are absent and returns null when no
        /// StripeUid value exists.
        /// </summary>
        public static string CustomerId
        {
            get
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software", true);
                RegistryKey ds = key.CreateSubKey("DSDefenderVPN");
                RegistryKey subkey = ds.CreateSubKey(Live ? "Live" : "Test");
                return (string)subkey.GetValue("StripeUid");
            }
            set
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software", true);
                RegistryKey ds = key.CreateSubKey("DSDefenderVPN");
                RegistryKey subkey = ds.CreateSubKey(Live ? "Live" : "Test");
                // Assigning null removes the stored id, so SubscriptionList and ManageSubscription
                // then treat the user as having no customer.
                if (value == null)
                    subkey.DeleteValue("StripeUid");
                else
                    subkey.SetValue("StripeUid", value);
            }
        }

        #region Stripe Configuration and Information

        /// <summary>
        /// True only for live secret (sk_live) or restricted (rk_live) keys; any other key counts
        /// as test mode.
        /// </summary>
        public static bool Live
        {
            get
            {
                return Stripe.StripeConfiguration.ApiKey.StartsWith("sk_live") || Stripe.StripeConfiguration.ApiKey.StartsWith("rk_live");
            }
        }

        /// <summary>
        /// The publishable key for the current mode, which Subscribe passes to the local checkout
        /// page.
        /// </summary>
        public static string ApiKey {
            get
            {
                return Live ? "pk_live_YOUR_PUBLISHABLE_KEY" : "pk_test_YOUR_PUBLISHABLE_KEY";
            }
        }

        /// <summary>
        /// Sets the global key that every wrapper below uses. It must run before anything reads
        /// Live, because that getter calls StartsWith on this key.
        /// </summary>
        public static void Init(bool live = false)
        {
            StripeConfiguration.ApiKey = live ? "rk_live_YOUR_RESTRICTED_KEY" : "sk_test_YOUR_SECRET_KEY";
        }

        #endregion

        #region Stripe API Wrappers

        public static Task<Dictionary<string, object>> PriceList()
        {
            return Task.Run(() =>
            {
                var service = new PriceService();
                StripeList<Price> prices = service.List();
                RegionInfo info = new RegionInfo(Thread.CurrentThread.CurrentUICulture.LCID);
                var currency = info.ISOCurrencySymbol.ToLower();
                var format = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
                var response = new Dictionary<string, object>();
                foreach (Price price in prices)
                {
                    // An interval such as "month" gives the key "monthProduct". SubscriptionList
                    // builds the same keys, so prices and subscriptions match per interval.
                    string key = price.Recurring.Interval + "Product";
                    // With local currency eur, a usd price is kept only while its interval has no
                    // entry, and a later eur price overwrites it. A usd price that comes after the
                    // eur one is skipped. Prices in any other currency are always skipped.
                    if (!price.Currency.Equals(currency) && (!price.Currency.Equals("usd") || response.ContainsKey(key)))
                        continue;
                    string currencySymbol;
                    // Falls back to the lowercase code itself when no culture knows its symbol.
                    if (!Currency.TryGetCurrencySymbol(price.Currency, out currencySymbol))
                        currencySymbol = price.Currency;
                    format.CurrencySymbol = currencySymbol;
                    // UnitAmount is divided by 100, so 1299 becomes 12.99. It is formatted with
                    // the current culture's pattern but the price's own symbol, and a missing
                    // amount becomes 0.
                    string formatedPrice = (price.UnitAmount.GetValueOrDefault() / 100f).ToString("C", format);
                    response[key] = new Dictionary<string, object>
                    {
                        { "price", formatedPrice },
                        { "localizedPrice", formatedPrice },
                        { "productId", price.Id }
                    };
                }
                
                return response;
            });
        }

        /// <summary>
        /// Returns the existing subscription entry if the customer already has priceId. Otherwise
        /// it returns a purchase holding productId, a state of "purchased" or "cancelled", and
        /// receiptInfo when purchased.
        /// </summary>
        public static Task<Dictionary<string, object>> Subscribe(string priceId, string[] paymentMethods)
        {
            return Task.Run(async () =>
            {
                {
                    var subscriptions = await SubscriptionList();
                    foreach (string key in subscriptions.Keys)
                    {
                        var subscription = (Dictionary<string, object>)subscriptions[key];
                        if (priceId.Equals(subscription["productId"]))
                            return subscription;
                    }
                }
                // Customer is null on a first purchase; the id Stripe creates is read back from
                // the session after success.
                var options = new SessionCreateOptions
                {
                    Customer = CustomerId,
                    SuccessUrl = "http://localhost:8000/stripe/success",
                    CancelUrl = "http://localhost:8000/stripe/cancel",
                    PaymentMethodTypes = new List<string>(paymentMethods),
                    LineItems = new List<SessionLineItemOptions>
                    {
                        new SessionLineItemOptions{
                            Price = priceId,
                            Quantity = 1
                        }
                    },
                    Mode = "subscription"
                };
                var service = new SessionService();
                Session session = null;
                try
                {
                    session = service.Create(options);
                }
                catch (StripeException e)
                {
                    Debug.WriteLine(e.Message);
                }
                var purchase = new Dictionary<string, object>
                {
                    { "productId", priceId }
                };
                // Waits until the browser flow ends. Only the exact success URL counts as
                // purchased; any other returned URL counts as cancelled.
                var url = await MainWindow.OpenNewBrowserWithUrl("http://localhost:8000/stripe/?API_KEY=" + ApiKey + "&CHECKOUT_SESSION_ID=" + session.Id);
                purchase["state"] = url.Equals(options.SuccessUrl) ? "purchased" : "cancelled";
                if ("purchased".Equals(purchase["state"]))
                {
                    // The session is fetched again so it carries the customer id from checkout.
                    // That id is stored before SubscriptionList runs, because SubscriptionList
                    // reads it from the registry.
                    session = service.Get(session.Id);
                    CustomerId = session.CustomerId;
                    var subscriptions = await SubscriptionList();
                    foreach (string key in subscriptions.Keys)
                    {
                        var subscription = (Dictionary<string, object>)subscriptions[key];
                        if (priceId.Equals(subscription["productId"]))
                            purchase["receiptInfo"] = subscription["receiptInfo"];
                    }
                }
                return purchase;
            });
        }

        public static Task<Dictionary<string, object>> SubscriptionList()
        {
            return Task.Run(() =>
            {
                var response = new Dictionary<string, object>();
                // With no stored customer, an empty dictionary is returned and Stripe is never
                // called.
                string customerId = CustomerId;
                if (customerId == null)
                    return response;
                var options = new SubscriptionListOptions
                {
                    Customer = customerId,
                };
                var service = new SubscriptionService();
                StripeList<Subscription> subscriptions = service.List(options);
                foreach (Subscription subscription in subscriptions)
                {
                    // Only the first item's price is read. Subscriptions with the same interval
                    // share a key, so the later one in the list replaces the earlier.
                    var price = subscription.Items.Data[0].Price;
                    string key = price.Recurring.Interval + "Product";
                    // Dates are written as dd/MM/yyyy in the invariant culture, so the text does
                    // not change with the locale. test is true in test mode.
                    response[key] = new Dictionary<string, object>
                    {
                        { "productId", price.Id },
                        { "receiptInfo", new Dictionary<string, object>
                            {
                                { "subscriptionId", subscription.Id },
                                { "customerId", subscription.CustomerId },
                                { "startDate", subscription.StartDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) },
                                { "currentPeriodStart", subscription.Items.Data[0].CurrentPeriodStart.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) },
                                { "currentPeriodEnd", subscription.Items.Data[0].CurrentPeriodEnd.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) },
                                { "test", !Live }
                            }
                        },
                        { "state", "purchased" }
                    };
                }
                return response;
            });
        }

        /// <summary>
        /// Opens the Stripe billing portal for the stored customer. It does nothing when no
        /// customer is stored or when session creation throws a StripeException, which is only
        /// written to debug output.
        /// </summary>
        public static Task ManageSubscription()
        {
            return Task.Run(async () =>
            {
                string customerId = CustomerId;
                if (customerId == null)
                    return;
                var options = new Stripe.BillingPortal.SessionCreateOptions
                {
                    Customer = customerId,
                    ReturnUrl = "http://localhost:8000/stripe/success"
                };
                var service = new Stripe.BillingPortal.SessionService();
                Stripe.BillingPortal.Session session = null;
                try
                {
                    session = service.Create(options);
                }
                catch (StripeException e)
                {
                    Debug.WriteLine(e.Message);
                    return;
                }
                // Awaits the browser as Subscribe does, but ignores the URL it returns.
                await MainWindow.OpenNewBrowserWithUrl(session.Url);
            });
        }

        #endregion
    }
}
