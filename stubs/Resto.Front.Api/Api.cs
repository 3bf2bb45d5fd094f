// Stand-in of the point-of-sale host's plug-in API, written from the SRB plug-in's own calls: only the
// types and members that the plug-in uses. FrontHost.cs beside it is the host that fills PluginContext.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// Declares the plug-in API surface. It has service interfaces reached through the static
    /// PluginContext, whose setters are internal. It also has order, entry and cheque types, three
    /// exception types, and XElement subclasses whose constructors name print-markup elements such
    /// as center, f0 and qrcode.
    /// </summary>
    public interface IFrontPlugin : IDisposable { }

    public interface IReceiptPrinter { }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);
        void AddNotificationMessage(string message, string source);
        IRestaurant GetHostRestaurant();
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials);
        string TryGetOrderExternalDataByKey(Guid orderId, string key);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler);
        IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler);
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception { }

    public class EntityAlreadyInUseException : Exception { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string CompanyName { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public sealed class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed, Deleted }

    public interface IEntity
    {
        Guid Id { get; }
    }

    public interface ITable : IEntity { }

    public interface IProduct
    {
        string Name { get; }
    }

    public interface IService
    {
        string Name { get; }
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
    }

    /// <summary>A priced line of an order: product, modifier, compound component or service.</summary>
    public interface IOrderEntry : IEntity
    {
        decimal? TaxPercent { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderRootItem : IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem : IOrderRootItem, IOrderEntry
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderRootItem, IOrderEntry
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderEntry
    {
        IProduct Product { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem, IOrderEntry
    {
        IService Service { get; }
    }
}

namespace Resto.Framework.Common.Print.Tags.Xml
{
    public sealed class Center : XElement
    {
        public Center(XElement content) : base("center", content) { }
    }

    public sealed class F0 : XElement
    {
        public F0(string text) : base("f0", text) { }
    }

    public sealed class F1 : XElement
    {
        public F1(string text) : base("f1", text) { }
    }

    public sealed class F2 : XElement
    {
        public F2(string text) : base("f2", text) { }
    }

    public sealed class QRCode : XElement
    {
        public QRCode(string text) : base("qrcode", text) { }
    }

    public sealed class Pagecut : XElement
    {
        public Pagecut() : base("pagecut") { }
    }
}
