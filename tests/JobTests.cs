/*
 * Runs SRBPlugin inside a fresh FrontHost for each test and checks what it sends to a
 * SalesInvoiceService started once for the class at the configured urlEndPoint. PluginContext and
 * AppSettings.Default are static, so the assembly attribute turns off parallel tests and the
 * constructor resets the settings that tests change. The shared service keeps every request of the
 * run, so helpers pick a test's requests by invoice id, which matches the order number, and by
 * invoice type. Pointing urlEndPoint at SrbDownUrl is how the tests make the service unreachable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using LormeDor.Plugin.Front.SRB.Properties;
using Resto.Front.Api.InMemory;
using SrbService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Plugin.Front.SRB.Tests
{
    /// <summary>
    /// The jobs as the host runs them: the in-memory host from stubs/ creates SRBPlugin and raises its
    /// events, and the SRB stand-in listens at the default urlEndPoint.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        private static readonly string SrbUrl = AppSettings.Default.urlEndPoint, SrbDownUrl = "http://localhost:1/SalesInvoiceService";
        /// <summary>
        /// Static, so one listener serves the whole run and its Requests list grows across tests.
        /// </summary>
        private static readonly SalesInvoiceService Service = new SalesInvoiceService(SrbUrl);
        /// <summary>
        /// Incremented atomically before use, so the first order is number 101 and no two orders of
        /// a run share a number.
        /// </summary>
        private static int _lastOrderNumber = 100;

        /// <summary>
        /// A random folder per test, so files the plug-in writes to data storage, such as
        /// ChequeContent.json, do not carry over between tests.
        /// </summary>
        private readonly FrontHost _host = new FrontHost("Test Cafe", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        private readonly SRBPlugin _plugin;
        private readonly Order _order;

        public JobTests()
        {
            // Tests change both settings and they are static, so each test restores them before
            // the plug-in starts.
            AppSettings.Default.qrTextSize = 1;
            AppSettings.Default.urlEndPoint = SrbUrl;
            // Field initializers run before this body, so the host has already filled
            // PluginContext and the plug-in subscribes to this test's host.
            _plugin = new SRBPlugin();
            // Burger 200 × 2 = 400 plus Cheese 50, while Onion and Cancelled are deleted; the
            // compound adds 300 + 100 at amount 1 and the service 100, so ResultSum is 950.
            var burger = new ProductItem { Name = "Burger", Price = 200, Amount = 2, TaxPercent = 13 };
            burger.Modifiers.Add(new ModifierItem { Name = "Cheese", Price = 50, TaxPercent = 13 });
            burger.Modifiers.Add(new ModifierItem { Name = "Onion", Price = 30, TaxPercent = 13, Deleted = true });
            _order = NewOrder();
            _order.Products.Add(burger);
            _order.Products.Add(new ProductItem { Name = "Cancelled", Price = 999, TaxPercent = 13, Deleted = true });
            _order.Compounds.Add(new CompoundItem {
                Primary = new Component { Name = "Half Margherita", Price = 300, TaxPercent = 13 },
                Secondary = new Component { Name = "Half Veggie", Price = 100 }
            });
            _order.Services.Add(new ServiceItem { Name = "Delivery", Price = 100, TaxPercent = 5 });
        }

        /// <summary>
        /// PluginStartsLogsUnobservedTaskFaultsAndStops has already disposed the plug-in, so there
        /// Dispose runs a second time.
        /// </summary>
        public void Dispose() => _plugin.Dispose();

        private Order NewOrder() => _host.AddOrder(new Order { Number = Interlocked.Increment(ref _lastOrderNumber) });

        /// <summary>
        /// Locks because the service thread appends to the list; a null Request from an unparsable
        /// body fails the ?. comparison before invoiceType is read.
        /// </summary>
        private static List<(JsonNode Request, string Answer)> Requests(Order order, int invoiceType)
        {
            lock(Service.Requests)
                return Service.Requests.Where(r => (string)r.Request?["invoiceId"] == order.Number.ToString() && (int)r.Request["invoiceType"] == invoiceType).ToList();
        }

        /// <summary>
        /// Not inlined, so the task is referenced only from this frame and becomes collectable once
        /// it returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference LeaveFaultedTask()
        {
            // Waiting on the handle, unlike Wait or Result, does not rethrow the fault, so it
            // stays unobserved.
            var task = Task.Run(() => throw new InvalidOperationException("never observed"));
            ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
            return new WeakReference(task);
        }

        /// <summary>
        /// Returns the running count of this host's log lines for such faults; each call leaves one
        /// more faulted task.
        /// </summary>
        private int UnobservedTaskFaultsLogged()
        {
            // The fault is reported when the task is collected; the thread pool may hold it briefly.
            var task = LeaveFaultedTask();
            // Once the reference is dead, collection and pending finalizers have run, which is
            // when the fault is reported.
            do {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            } while(task.IsAlive);
            lock(_host.LogLines)
                return _host.LogLines.Count(line => line.StartsWith("ERROR Unobserver exception in task scheduler") && line.Contains("never observed"));
        }

        [Fact]
        public void PluginStartsLogsUnobservedTaskFaultsAndStops()
        {
            Assert.Contains("INFO Initializing SRBPlugin", _host.LogLines);

            int logged = UnobservedTaskFaultsLogged();
            // Nonzero means the fault was logged to the host while the plug-in was live.
            Assert.NotEqual(0, logged);

            _plugin.Dispose();
            Assert.Contains("INFO Disposing plugin", _host.LogLines);
            // After Dispose, printing finds no handler and returns an empty list, and a new fault
            // adds no log line.
            Assert.Empty(_host.PrintCashCheque(_order.Id));
            Assert.Equal(logged, UnobservedTaskFaultsLogged());
        }

        [Fact]
        public void PrintedChequeCarriesTheSaleRegisteredWithSrb()
        {
            // A delivery order has no table; with the SRB service down the cheque gets no invoice block.
            _order.Delivery = true;
            AppSettings.Default.urlEndPoint = SrbDownUrl;
            // With the service unreachable and no table, the cheque still comes back, but its
            // AfterCheque is an empty doc element.
            Assert.Equal("<doc />", _host.PrintCashCheque(_order.Id).Single().AfterCheque.ToString());
            AppSettings.Default.urlEndPoint = SrbUrl;

            var cheque = Assert.Single(_host.PrintCashCheque(_order.Id));

            // The failed first print never reached the service, so exactly one sale request is
            // recorded for this order.
            var sale = Assert.Single(Requests(_order, 1));
            string number = (string)JsonNode.Parse(sale.Answer)["srbInvoceId"];
            // 950 is the sample order's ResultSum; 102.5 is 13% of 400, 50 and 300 plus 5% of the
            // 100 service, that is 52 + 6.5 + 39 + 5, with the untaxed Half Veggie adding nothing.
            Assert.Equal(950m, (decimal)sale.Request["saleValue"]);
            Assert.Equal(102.5m, (decimal)sale.Request["taxAmount"]);
            Assert.Equal(number, _host.GetOrderExternalData(_order.Id)["srb_invoice"]);
            // Header, number as text and as QR code, verification lines and a page cut, compared
            // without indentation.
            Assert.Equal("<doc><center><f1></f1></center><center><f0>SRB ELECTRONIC INVOICE NUMBER</f0></center>"
                + $"<center><f0>{number}</f0></center><qrcode>{number}</qrcode>"
                + "<center><f0>Verify this invoice through SRB</f0></center><center><f0>TaxAsaan MobileApp or</f0></center>"
                + "<center><f0>SMS at 9966 and win exciting price in draw</f0></center><pagecut /></doc>",
                cheque.AfterCheque.ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void ChequeForAnOrderTheHostDoesNotHoldIsNull()
        {
            // For an order id the host does not hold, the handler still answers, with null, and
            // logs an error.
            Assert.Null(Assert.Single(_host.PrintCashCheque(Guid.NewGuid())));
            Assert.Contains(_host.LogLines, line => line.StartsWith("ERROR addToQr"));
        }

        [Fact]
        public void ChequeTextIsReadFromChequeContentJsonAtEachPrint()
        {
            string path = Path.Combine(_host.GetDataStorageDirectoryPath(), "ChequeContent.json");
            // After the first print the file holds the default text; the test then replaces it and
            // expects the new lines at the next print.
            _host.PrintCashCheque(_order.Id);
            Assert.Contains("SRB ELECTRONIC INVOICE NUMBER", File.ReadAllText(path));

            File.WriteAllText(path, "{'ChequeLinesBefore': [{'Text': 'small', 'FontSize': 0}, {'Text': 'medium', 'FontSize': 1},"
                + " {'Text': 'large', 'FontSize': 2}, {'Text': 'huge', 'FontSize': 5}], 'ChequeLinesAfter': []}");
            AppSettings.Default.qrTextSize = 2;
            string markup = _host.PrintCashCheque(_order.Id).Single().AfterCheque.ToString(SaveOptions.DisableFormatting);

            // Font sizes 0, 1 and 2 become f0, f1 and f2; the line with size 5 is left out with a
            // warning.
            Assert.StartsWith("<doc><center><f0>small</f0></center><center><f1>medium</f1></center><center><f2>large</f2></center><center><f0>", markup);
            Assert.DoesNotContain("huge", markup);
            Assert.Contains(_host.LogLines, line => line.StartsWith("WARN The font size in the configuration must be 0, 1 or 2"));
            // One notification in all, over both prints.
            Assert.Single(_host.NotificationMessages);
        }

        [Fact]
        public void ClosedOrderHoldsItsRegisteredSale()
        {
            // A sale that the SRB service did not register is not stored.
            AppSettings.Default.urlEndPoint = SrbDownUrl;
            // This print fails to register, so the close after it stores no SRB entry.
            _host.PrintCashCheque(_order.Id);
            AppSettings.Default.urlEndPoint = SrbUrl;
            _host.CloseOrder(_order.Id);
            Assert.False(_host.GetOrderExternalData(_order.Id).ContainsKey("SRB"));

            // A successful print and a second close event then store the sent sale request as
            // JSON.
            _host.PrintCashCheque(_order.Id);
            _host.CloseOrder(_order.Id);

            var stored = JsonNode.Parse(_host.GetOrderExternalData(_order.Id)["SRB"]);
            Assert.Equal(_order.Number.ToString(), (string)stored["invoiceId"]);
            Assert.Equal(1, (int)stored["invoiceType"]);
            Assert.Equal(950m, (decimal)stored["saleValue"]);
        }

        [Fact]
        public void DeletedOrderRefundsItsStoredSaleOnce()
        {
            _host.PrintCashCheque(_order.Id);
            _host.CloseOrder(_order.Id);
            // A refund that fails while the SRB service is down is sent again at the next delete event.
            AppSettings.Default.urlEndPoint = SrbDownUrl;
            // This refund fails; the next delete sends it and the third sends nothing more, so
            // Single holds.
            _host.DeleteOrder(_order.Id);
            AppSettings.Default.urlEndPoint = SrbUrl;
            _host.DeleteOrder(_order.Id);
            _host.DeleteOrder(_order.Id);

            var refund = Assert.Single(Requests(_order, 2));
            Assert.Equal(950m, (decimal)refund.Request["saleValue"]);
            // Success shows the service still held the sale registered at print, since a refund of
            // an unknown sale gets SaleNotFound.
            Assert.Equal("00", (string)JsonNode.Parse(refund.Answer)["resCode"]);

            // An order whose "SRB" entry carries another order's number, and one with no entry, send none.
            var other = NewOrder();
            // The copied entry carries _order's invoiceId, so any refund it triggered would be
            // counted under _order.
            _host.AddOrderExternalData("SRB", _host.GetOrderExternalData(_order.Id)["SRB"], other, null);
            _host.DeleteOrder(other.Id);
            var bare = NewOrder();
            _host.DeleteOrder(bare.Id);
            Assert.Single(Requests(_order, 2));
            Assert.Empty(Requests(bare, 2));
        }

        [Fact]
        public void CafeSessionClosingForgetsUnstoredSalesAndRefundedOrders()
        {
            _host.PrintCashCheque(_order.Id);
            _host.CloseOrder(_order.Id);
            _host.DeleteOrder(_order.Id);
            var unclosed = NewOrder();
            // Printed but never closed before the session ends.
            unclosed.Services.Add(new ServiceItem { Name = "Delivery", Price = 100 });
            _host.PrintCashCheque(unclosed.Id);

            // After the session closes, closing unclosed stores nothing and deleting _order
            // refunds it again, giving two refunds.
            _host.CloseCafeSession();
            _host.CloseOrder(unclosed.Id);
            _host.DeleteOrder(_order.Id);

            Assert.False(_host.GetOrderExternalData(unclosed.Id).ContainsKey("SRB"));
            Assert.Equal(2, Requests(_order, 2).Count);
        }
    }
}
