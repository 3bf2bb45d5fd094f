// Stand-in of the point-of-sale host program: a plain in-memory host. It fills PluginContext, keeps
// orders and their external data, writes log lines and notifications to the console and raises the
// events that plug-ins subscribe to. It grants and checks no licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// Holds orders and their external data in dictionaries keyed by order id. When constructed, it
    /// makes itself all four PluginContext services, so the most recently built host is the one
    /// plug-ins reach. AddOrder must come first for an id: the external-data calls, close and
    /// delete index the dictionaries directly and throw KeyNotFoundException for an unknown id,
    /// while TryGetOrderById gives null. Events run synchronously on the caller's thread. Cheque
    /// and session handlers are called over a copy of their list. Each close or delete pushes the
    /// order through OrderChanged even when its status does not change.
    /// </summary>
    public sealed class FrontHost : IOperationService, INotificationService, ILog, IIntegrationService, IRestaurant, IReceiptPrinter, IViewManager
    {
        private readonly string _dataFolder;
        private readonly Dictionary<Guid, Order> _orders = new Dictionary<Guid, Order>();
        private readonly Dictionary<Guid, Dictionary<string, string>> _externalData = new Dictionary<Guid, Dictionary<string, string>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly List<Func<Guid, CashCheque>> _chequePrinting = new List<Func<Guid, CashCheque>>();
        private readonly List<Action<IReceiptPrinter, IViewManager>> _cafeSessionClosing = new List<Action<IReceiptPrinter, IViewManager>>();

        public FrontHost(string companyName, string dataFolder)
        {
            CompanyName = companyName;
            _dataFolder = Directory.CreateDirectory(dataFolder).FullName;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        public string CompanyName { get; }
        public List<string> LogLines { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();

        public Order AddOrder(Order order)
        {
            _orders.Add(order.Id, order);
            _externalData.Add(order.Id, new Dictionary<string, string>());
            return order;
        }

        public IReadOnlyDictionary<string, string> GetOrderExternalData(Guid orderId) => _externalData[orderId];

        /// <summary>Prints a cash cheque for the order: answers what each subscriber returns.</summary>
        public List<CashCheque> PrintCashCheque(Guid orderId) => _chequePrinting.ToList().Select(handler => handler(orderId)).ToList();

        public void CloseOrder(Guid orderId) => ChangeStatus(orderId, OrderStatus.Closed);

        public void DeleteOrder(Guid orderId) => ChangeStatus(orderId, OrderStatus.Deleted);

        public void CloseCafeSession()
        {
            foreach(var handler in _cafeSessionClosing.ToList())
                handler(this, this);
        }

        private void ChangeStatus(Guid orderId, OrderStatus status)
        {
            var order = _orders[orderId];
            order.Status = status;
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        public ICredentials AuthenticateByPin(string pin) => new Credentials(pin);

        public void AddNotificationMessage(string message, string source)
        {
            NotificationMessages.Add($"{source}: {message}");
            Console.WriteLine($"NOTIFICATION {source}: {message}");
        }

        public IRestaurant GetHostRestaurant() => this;

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found");

        public IOrder TryGetOrderById(Guid orderId) => _orders.TryGetValue(orderId, out var order) ? order : null;

        public void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials) => _externalData[order.Id][key] = value;

        public string TryGetOrderExternalDataByKey(Guid orderId, string key) => _externalData[orderId].TryGetValue(key, out var value) ? value : null;

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials) => _externalData[order.Id].Remove(key);

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler) => Subscribe(_chequePrinting, handler);

        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler) => Subscribe(_cafeSessionClosing, handler);

        private static IDisposable Subscribe<T>(List<T> handlers, T handler)
        {
            handlers.Add(handler);
            return Disposable.Create(() => handlers.Remove(handler));
        }

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");

        private void Write(string level, string message)
        {
            lock(LogLines)
                LogLines.Add($"{level} {message}");
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}");
        }

        public string GetDataStorageDirectoryPath() => _dataFolder;

        private sealed class Credentials : ICredentials
        {
            public Credentials(string pin) { Pin = pin; }

            public string Pin { get; }
        }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; internal set; }
        /// <summary>A delivery or takeaway order has no table.</summary>
        public bool Delivery { get; set; }
        public IReadOnlyList<ITable> Tables => Delivery ? new ITable[0] : new ITable[] { _table };
        public List<ProductItem> Products { get; } = new List<ProductItem>();
        public List<CompoundItem> Compounds { get; } = new List<CompoundItem>();
        public List<ServiceItem> Services { get; } = new List<ServiceItem>();
        public IReadOnlyList<IOrderRootItem> Items => Products.Concat<IOrderRootItem>(Compounds).Concat(Services).ToList();

        /// <summary>The sum of the undeleted items, their undeleted modifiers included.</summary>
        public decimal ResultSum =>
            Sum(Products) + Products.Where(p => !p.Deleted).Sum(p => Sum(p.Modifiers))
            + Compounds.Where(c => !c.Deleted).Sum(c => Sum(new[] { c.Primary, c.Secondary }.Where(x => x != null)) + Sum(c.Modifiers))
            + Sum(Services);
        public decimal FullSum => ResultSum;

        private readonly ITable _table = new Table();

        private static decimal Sum(IEnumerable<OrderEntry> entries) => entries.Where(e => !e.Deleted).Sum(e => e.ResultSum);

        private sealed class Table : ITable
        {
            public Guid Id { get; } = Guid.NewGuid();
        }
    }

    /// <summary>A priced line of an order; its sums come from its price and amount.</summary>
    public class OrderEntry : IProduct, IService
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public decimal Price { get; set; }
        public virtual decimal Amount { get; set; } = 1;
        public decimal? TaxPercent { get; set; }
        public bool Deleted { get; set; }
        public decimal Cost => Price * Amount;
        public decimal ResultSum => Cost;
        public IProduct Product => this;
    }

    public sealed class ModifierItem : OrderEntry, IOrderModifierItem { }

    public sealed class ServiceItem : OrderEntry, IOrderServiceItem
    {
        public IService Service => this;
    }

    public sealed class ProductItem : OrderEntry, IOrderProductItem
    {
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    /// <summary>A component of a compound item: it takes the amount of its compound.</summary>
    public sealed class Component : OrderEntry, IOrderCompoundItemComponent
    {
        internal CompoundItem Compound;

        public override decimal Amount { get => Compound.Amount; set { } }
    }

    public sealed class CompoundItem : IOrderCompoundItem
    {
        private Component _primary, _secondary;

        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public Component Primary { get => _primary; set => _primary = Own(value); }
        public Component Secondary { get => _secondary; set => _secondary = Own(value); }
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Modifiers;

        private Component Own(Component component)
        {
            if(component != null)
                component.Compound = this;
            return component;
        }
    }
}
