/*
 * Front plugin entry point that wires host notifications to receipt and order handling. When a
 * cash cheque prints, a QR block built by Helpers.MakeQr is appended to it. Closed or deleted
 * orders and cafe session closing are forwarded to Helpers. All subscriptions live in one
 * CompositeDisposable so Dispose can release them together, and process-wide hooks log exceptions
 * that escape elsewhere.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace LormeDor.Plugin.Front.SRB
{
    [PluginLicenseModuleId(21016318)]
    public sealed class SRBPlugin : IFrontPlugin, IDisposable
    {
        private readonly CompositeDisposable _subscriptions;

        public SRBPlugin()
        {
            // These hooks are attached before the try, so stray exceptions are still logged even
            // if a subscription below fails.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            try
            {
                _subscriptions = new CompositeDisposable();

                _subscriptions.Add(PluginContext.Notifications.SubscribeOnCashChequePrinting(AddQrToBill));

                // The Where keeps only notifications whose order has Closed status, and the Select
                // hands the order entity itself to the handler.
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x => x.Entity.Status == OrderStatus.Closed)
                    .Select(x => x.Entity)
                    .Subscribe(Helpers.AddExternalDataToOrder));
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x => x.Entity.Status == OrderStatus.Deleted)
                    .Select(x => x.Entity)
                    .Subscribe(Helpers.DeleteOrder));
                _subscriptions.Add(PluginContext.Notifications.SubscribeOnCafeSessionClosing(Helpers.CafeSessionClosing));

                PluginContext.Log.Info("Initializing SRBPlugin");
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so only the subscriptions added before it
                // stay active.
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// The host calls this with the order id. The returned cheque carries a doc element as
        /// AfterCheque that wraps the MakeQr output.
        /// </summary>
        public static CashCheque AddQrToBill(Guid guid)
        {
            try
            {
                PluginContext.Log.Info("AddQrToBill");
                var result = new CashCheque();
                var order = PluginContext.Operations.TryGetOrderById(guid);
                var tableID = order.Tables.FirstOrDefault()?.Id;
                var newElem = new XElement("doc");
                newElem.Add(Helpers.MakeQr(order, ""));
                result.AfterCheque = newElem;
                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including a null order from the lookup, is logged, and null is
                // returned instead of an exception.
                PluginContext.Log.Error($"addToQr{ex}");
                return null;
            }
        }

        private  void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }
        private  void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain",(Exception) e.ExceptionObject);
        }
        public void Dispose()
        {
           // Subscriptions are released first, so no handler runs after the exception hooks are
           // removed.
           _subscriptions.Dispose();
           AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
           TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
           PluginContext.Log.Info("Disposing plugin");
        }
    }
}
