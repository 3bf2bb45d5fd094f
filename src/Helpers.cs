/*
 * Reports restaurant orders to SRB as electronic invoices and prints the returned invoice number
 * on the receipt. At print time MakeQr calls GetInvoiceNumber, which flattens the order's items
 * into Item records, posts a sale request through SendInvoice and parks the accepted request in
 * _sendedInvoices. When the order closes, AddExternalDataToOrder moves that parked request onto
 * the order as "SRB" external data. When the order is deleted, DeleteOrder reads it back and posts
 * it again as a refund. The shared collections and in-progress ids are guarded by _lock and are
 * emptied by CafeSessionClosing.
 */
using LormeDor.Plugin.Front.SRB.DTOs;
using LormeDor.Plugin.Front.SRB.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Framework.Common.Print.Tags.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LormeDor.Plugin.Front.SRB {
    public static class Helpers {
        /// <summary>
        /// One PCT code is written on every Item: products, components, services and modifiers
        /// alike.
        /// </summary>
        private static readonly string _codePCT = "11001010";
        /// <summary>
        /// Credentials are taken once, when the class is first used, and reused by
        /// AddExternalDataToOrder for each external-data change.
        /// </summary>
        private static readonly ICredentials _credentials = PluginContext.Operations.AuthenticateByPin("YOUR_PIN");
        /// <summary>
        /// Guards the fields below, which print, close and delete events change from different threads.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Sale requests that SRB accepted, keyed by order id, waiting for the order to close. A
        /// second print of the same order replaces the entry with the newer request.
        /// </summary>
        private static Dictionary<Guid, RequestToSrbDTO> _sendedInvoices = new Dictionary<Guid, RequestToSrbDTO>();
        /// <summary>
        /// Orders whose refund was sent in this session. DeleteOrder checks it before and after its
        /// wait, so later delete events for these orders send nothing.
        /// </summary>
        private static List<Guid> _refundedOrders = new List<Guid>();
        /// <summary>
        /// Id of the order whose close is being handled, so repeated close events for it during the
        /// wait are ignored. It returns to Guid.Empty when handling ends.
        /// </summary>
        private static Guid _closedOrderId = Guid.Empty;
        /// <summary>
        /// Id of the order whose delete is being handled. Only one id is held, so a delete for
        /// another order replaces it.
        /// </summary>
        private static Guid _deletedOrderId = Guid.Empty;
        /// <summary>
        /// Receipt texts, reloaded by CreateChequeDTOAndSerializeToJson on each MakeQr call.
        /// </summary>
        private static ChequeDTO _chequeDTO;

        /// <summary>
        /// Builds the receipt block: caption, configured lines before, invoice number as text and
        /// as QR code, configured lines after, then a page cut. Registering the sale is part of
        /// building it, so each call sends a new invoice. Returns null on any error, an invoice
        /// that SRB did not register included.
        /// </summary>
        public static XElement[] MakeQr(IOrder order, string qrText) {
            try {
                string invoiceNumber = GetInvoiceNumber(order);
                // Without an SRB invoice id no receipt block is built at all.
                if(invoiceNumber == null)
                    return null;
                List<XElement> qr = new List<XElement>();

                // The caption uses font 0 or 1. Any other qrTextSize only raises a notification
                // and leaves the caption out, but the rest of the block is still built.
                if(AppSettings.Default.qrTextSize == 0)
                    qr.Add(new Center(new F0(qrText)));
                else if(AppSettings.Default.qrTextSize == 1)
                    qr.Add(new Center(new F1(qrText)));
                else
                    PluginContext.Operations.AddNotificationMessage("The font size in the configuration must be 0, 1 or 2. Check the checks configuration file.", "SRB");

                // The file is re-read on every call, so edits to it apply to the next printed
                // receipt. The sale is already registered by this point, so a failure from here on
                // still leaves a sent invoice behind.
                CreateChequeDTOAndSerializeToJson();

                qr.AddRange(MakeTextLinesQr(_chequeDTO.ChequeLinesBefore));

                qr.Add(new Center(new F0(invoiceNumber)));
                // The same invoice id is printed as text and encoded in the QR code.
                qr.Add(new QRCode(invoiceNumber));

                qr.AddRange(MakeTextLinesQr(_chequeDTO.ChequeLinesAfter));

                qr.Add(new Pagecut());

                PluginContext.Log.Info($"QR code {invoiceNumber} generated successfully");

                return qr.ToArray();
            }
            catch(Exception ex) {
                // Any exception, from the texts file or the element builders, ends in null, so the
                // caller gets no receipt block.
                PluginContext.Log.Error($"Error in MakeQr {ex}");
                return null;
            }
        }

        /// <summary>
        /// Sends a refund for a deleted order that was closed with a stored SRB sale request.
        /// Errors are logged, not thrown.
        /// </summary>
        public static void DeleteOrder(IOrder order) {
            lock(_lock) {
                // Returns at once for an order that is already being deleted or already refunded.
                if(_deletedOrderId == order.Id || _refundedOrders.Contains(order.Id))
                    return;
                _deletedOrderId = order.Id;
            }
            try {
                // Waits 5 seconds, then checks the refund list again, because a refund may have
                // been recorded while this call was waiting.
                Thread.Sleep(5000);
                lock(_lock)
                    if(_refundedOrders.Contains(order.Id))
                        return;
                // Reads the sale request that AddExternalDataToOrder stored on close. An order
                // closed without one has nothing to refund.
                string orderExternalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order.Id, "SRB");
                if(!string.IsNullOrEmpty(orderExternalData)) {
                    RequestToSrbDTO dto = JsonConvert.DeserializeObject<RequestToSrbDTO>(orderExternalData);
                    // The stored request must carry this order's number as InvoiceId; otherwise
                    // nothing is sent.
                    if(dto is null || dto.InvoiceId != order.Number.ToString())
                        return;
                    PluginContext.Log.Info($"Delete order #{order.Number}({order.Id})");
                    // The refund reuses the sale's items and amounts unchanged; only the time and
                    // InvoiceType 2 are new.
                    dto.InvoiceDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    dto.InvoiceType = 2;
                    PluginContext.Log.Info($"Send refund for order #{order.Number}");
                    // A refund that failed is not marked, so the next delete event sends it again.
                    if(SendInvoice(order, dto) == null)
                        return;

                    // Marks the order refunded. The loop runs again after EntityModifiedException,
                    // and after a 1-second pause on EntityAlreadyInUseException.
                    // EntityNotFoundException ends it after a 10-second pause.
                    bool repeat = false;
                    do {
                        repeat = false;
                        try {
                            lock(_lock)
                                _refundedOrders.Add(order.Id);
                        }
                        catch(EntityNotFoundException) {
                            Thread.Sleep(10000);
                        }
                        catch(EntityModifiedException) {
                            repeat = true;
                        }
                        catch(EntityAlreadyInUseException) {
                            repeat = true;
                            Thread.Sleep(1000);
                        }
                        catch(Exception e) {
                            PluginContext.Log.Error($"{e}");
                        }
                    } while(repeat);
                }
            }
            catch(Exception e) {
                PluginContext.Log.Error($"{e}");
            }
            finally {
                // Runs on every exit, early returns included, so a later delete event for this
                // order is handled again.
                lock(_lock)
                    _deletedOrderId = Guid.Empty;
            }
        }

        /// <summary>
        /// Registers the order as a sale (InvoiceType 1) and returns the invoice number from the
        /// response, or null on error. A registered request is also kept in _sendedInvoices so it
        /// can be stored on the order when the order closes.
        /// </summary>
        public static string GetInvoiceNumber(IOrder order) {
            try {
                // Deleted items are left out, and each modifier becomes its own Item.
                var items = GetItemsToSerialize(order.Items);

                // RateValue is the highest item rate, SaleValue sums Price times Quantity, and
                // TaxAmount sums each item's tax. For example, a 2 × 100 item at 16% with Cost 200
                // plus an untaxed 1 × 50 item give RateValue 16, SaleValue 250 and TaxAmount 32.
                // With no items left, Max throws, so the method logs and returns null.
                RequestToSrbDTO objInvoice = new RequestToSrbDTO {
                    Address = "",
                    ConsumerName = "",
                    PosId = AppSettings.Default.PosId,
                    ConsumerNTN = "",
                    ExtraInf = "",
                    InvoiceDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    InvoiceId = order.Number.ToString(),
                    InvoiceType = 1,
                    Name = PluginContext.Operations.GetHostRestaurant().CompanyName,
                    Ntn = AppSettings.Default.NTN,
                    RateValue = items.Max(x => x.TaxRate),
                    SaleValue = items.Sum(i => i.SaleValue * i.Quantity),
                    TariffCode = "",
                    TaxAmount = items.Sum(i => i.TaxCharged),
                    TransType = AppSettings.Default.TransType
                };

                // Only requests that SRB accepted are parked, and a later call for the same order
                // overwrites the entry.
                string srbId = SendInvoice(order, objInvoice);
                if(srbId != null)
                    lock(_lock)
                        _sendedInvoices[order.Id] = objInvoice;

                return srbId;
            }
            catch(Exception e) {
                PluginContext.Log.Error(e.Message ?? "");
                return null;
            }
        }

        /// <summary>
        /// Posts the request as JSON to the configured endpoint and blocks on each async call. It
        /// stores the returned SRB id on the order under "srb_invoice" and returns that id. Any
        /// error, including a body that deserializes to null, is logged and gives null.
        /// </summary>
        public static string SendInvoice(IOrder order, RequestToSrbDTO objInvoice) {
            try {
                PluginContext.Log.Info($"Request body {JsonConvert.SerializeObject(objInvoice)}");
                PluginContext.Log.Info($"Order prices from iiko\nResultSum: {order.ResultSum}\tFullSum: {order.FullSum}");
                using var httpClient = new HttpClient();

                StringContent content = new StringContent(JsonConvert.SerializeObject(objInvoice), UTF8Encoding.UTF8, "application/json");

                // The status code is not checked; whatever body comes back is parsed.
                using var response = httpClient.PostAsync(AppSettings.Default.urlEndPoint, content).Result;

                PluginContext.Log.Info($"Response:\n{response.Content.ReadAsStringAsync().Result}");
                PluginContext.Log.Info($"Order prices from iiko\nResultSum: {order.ResultSum}\tFullSum: {order.FullSum}");
                using StreamReader sr = new StreamReader(response.Content.ReadAsStreamAsync().Result);
                string result = sr.ReadToEnd();
                ResponseSRB objResponseSRB = JsonConvert.DeserializeObject<ResponseSRB>(result);
                // Authenticates by PIN again for this write. Every successful send, sale or
                // refund, writes its id under the same key.
                PluginContext.Operations.AddOrderExternalData("srb_invoice", objResponseSRB.SrbInvoceId, order, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));

                return objResponseSRB.SrbInvoceId;
            }
            catch(Exception e) {
                PluginContext.Log.Error($"{e}");
                return null;
            }
        }

        /// <summary>
        /// Flattens non-deleted root items into Items. A product gives one Item plus one per
        /// non-deleted assigned modifier. A compound gives one per present component plus its
        /// common modifiers. A service gives one Item with quantity 1, and a root-level modifier
        /// gives one Item. Other item types are only logged.
        /// </summary>
        private static List<Item> GetItemsToSerialize(IReadOnlyList<IOrderRootItem> orderItems) {
            var itemsToSerialize = new List<Item>();
            foreach (var item in orderItems.Where(x => !x.Deleted)) {
                Item itemToSerialize = new Item();
                // Starts empty for each root item and is turned into Items at the end of that
                // iteration.
                var modifiers = new List<IOrderModifierItem>();
                if (item is IOrderProductItem product) {
                    // A null or zero TaxPercent gives rate and tax 0. Otherwise the tax is that
                    // percent of Cost: 16 on a Cost of 250 gives 40.
                    if (product.TaxPercent != null && product.TaxPercent != 0) {
                        itemToSerialize.TaxRate = (decimal)product.TaxPercent;
                        itemToSerialize.TaxCharged = (decimal)product.TaxPercent / 100 * product.Cost;
                    }
                    else {
                        itemToSerialize.TaxRate = decimal.Zero;
                        itemToSerialize.TaxCharged = decimal.Zero;
                    }
                    itemToSerialize.ItemCode = product.Id.ToString();
                    itemToSerialize.ItemName = product.Product.Name;
                    itemToSerialize.Quantity = product.Amount;
                    itemToSerialize.PCTCode = _codePCT;
                    itemToSerialize.SaleValue = product.Price;
                    itemToSerialize.TotalAmount = product.ResultSum;
                    itemToSerialize.Discount = 0;
                    itemToSerialize.FurtherTax = 0;
                    itemToSerialize.RefUSIN = null;

                    itemsToSerialize.Add(itemToSerialize);

                    if (product.AssignedModifiers.Where(x => !x.Deleted) != null)
                        modifiers = product.AssignedModifiers.Where(x => !x.Deleted).ToList();
                }
                else if (item is IOrderCompoundItem compound) {
                    if (compound.PrimaryComponent != null) {
                        if (compound.PrimaryComponent.TaxPercent != null && compound.PrimaryComponent.TaxPercent != 0) {
                            itemToSerialize.TaxRate = (decimal)compound.PrimaryComponent.TaxPercent;
                            itemToSerialize.TaxCharged = (decimal)compound.PrimaryComponent.TaxPercent / 100 * compound.PrimaryComponent.Cost;
                        }
                        else {
                            itemToSerialize.TaxRate = decimal.Zero;
                            itemToSerialize.TaxCharged = decimal.Zero;
                        }
                        itemToSerialize.ItemCode = compound.PrimaryComponent.Id.ToString();
                        itemToSerialize.ItemName = compound.PrimaryComponent.Product.Name;
                        // Both components take the compound's Amount as their quantity, and each
                        // keeps its own price and tax.
                        itemToSerialize.Quantity = compound.Amount;
                        itemToSerialize.PCTCode = _codePCT;
                        itemToSerialize.SaleValue = compound.PrimaryComponent.Price;
                        itemToSerialize.TotalAmount = compound.PrimaryComponent.ResultSum;
                        itemToSerialize.Discount = 0;
                        itemToSerialize.FurtherTax = 0;
                        itemToSerialize.RefUSIN = null;

                        itemsToSerialize.Add(itemToSerialize);
                    }

                    if (compound.SecondaryComponent != null) {
                        itemToSerialize = new Item();
                        if (compound.SecondaryComponent.TaxPercent != null && compound.SecondaryComponent.TaxPercent != 0) {
                            itemToSerialize.TaxRate = (decimal)compound.SecondaryComponent.TaxPercent;
                            itemToSerialize.TaxCharged = (decimal)compound.SecondaryComponent.TaxPercent / 100 * compound.SecondaryComponent.Cost;
                        }
                        else {
                            itemToSerialize.TaxRate = decimal.Zero;
                            itemToSerialize.TaxCharged = decimal.Zero;
                        }

                        itemToSerialize.ItemCode = compound.SecondaryComponent.Id.ToString();
                        itemToSerialize.ItemName = compound.SecondaryComponent.Product.Name;
                        itemToSerialize.Quantity = compound.Amount;
                        itemToSerialize.PCTCode = _codePCT;
                        itemToSerialize.SaleValue = compound.SecondaryComponent.Price;
                        itemToSerialize.TotalAmount = compound.SecondaryComponent.ResultSum;
                        itemToSerialize.Discount = 0;
                        itemToSerialize.FurtherTax = 0;
                        itemToSerialize.RefUSIN = null;

                        itemsToSerialize.Add(itemToSerialize);
                    }

                    if (compound.CommonModifiers.Where(x => !x.Deleted) != null)
                        modifiers = compound.CommonModifiers.Where(x => !x.Deleted).ToList();
                }
                else if (item is IOrderServiceItem service) {
                    if (service.TaxPercent != null && service.TaxPercent != 0) {
                        itemToSerialize.TaxRate = (decimal)service.TaxPercent;
                        itemToSerialize.TaxCharged = (decimal)service.TaxPercent / 100 * service.Cost;
                    }
                    else {
                        itemToSerialize.TaxRate = decimal.Zero;
                        itemToSerialize.TaxCharged = decimal.Zero;
                    }

                    itemToSerialize.ItemCode = service.Id.ToString();
                    itemToSerialize.ItemName = service.Service.Name;
                    // Quantity is fixed at 1, so SaleValue in the request sum counts the service
                    // price once.
                    itemToSerialize.Quantity = decimal.One;
                    itemToSerialize.PCTCode = _codePCT;
                    itemToSerialize.SaleValue = service.Price;
                    itemToSerialize.TotalAmount = service.ResultSum;
                    itemToSerialize.Discount = 0;
                    itemToSerialize.FurtherTax = 0;
                    itemToSerialize.RefUSIN = null;

                    itemsToSerialize.Add(itemToSerialize);
                }
                else if (item is IOrderModifierItem modifier) {
                    // A root-level modifier goes through the same conversion as attached modifiers
                    // in the loop below.
                    modifiers.Add(modifier);
                }
                else
                    PluginContext.Log.Warn($"Unsupported order item type - item {item.Id} ({item.GetType()})");

                // Each modifier is sent as its own Item with its own price, tax and amount.
                foreach (var mod in modifiers) {
                    Item modifierToSerialize = new Item();

                    if (mod.TaxPercent != null && mod.TaxPercent != 0) {
                        modifierToSerialize.TaxRate = (decimal)mod.TaxPercent;
                        modifierToSerialize.TaxCharged = (decimal)mod.TaxPercent / 100 * mod.Cost;
                    }
                    else {
                        modifierToSerialize.TaxRate = decimal.Zero;
                        modifierToSerialize.TaxCharged = decimal.Zero;
                    }

                    modifierToSerialize.ItemCode = mod.Id.ToString();
                    modifierToSerialize.ItemName = mod.Product.Name;
                    modifierToSerialize.Quantity = mod.Amount;
                    modifierToSerialize.PCTCode = _codePCT;
                    modifierToSerialize.SaleValue = mod.Price;
                    modifierToSerialize.TotalAmount = mod.ResultSum;
                    modifierToSerialize.Discount = 0;
                    modifierToSerialize.FurtherTax = 0;
                    modifierToSerialize.RefUSIN = null;

                    itemsToSerialize.Add(modifierToSerialize);
                }
            }

            return itemsToSerialize;
        }

        /// <summary>
        /// Loads receipt texts from ChequeContent.json in the plugin's data folder. When the file
        /// is missing, it first writes the default texts there and uses them.
        /// </summary>
        private static void CreateChequeDTOAndSerializeToJson() {
            string filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ChequeContent.json");
            if(!File.Exists(filePath)) {
                _chequeDTO = new ChequeDTO() {
                    ChequeLinesBefore = new List<ChequeLine>() { new ChequeLine("SRB ELECTRONIC INVOICE NUMBER", 0) },
                    ChequeLinesAfter = new List<ChequeLine>() {
                        new ChequeLine ("Verify this invoice through SRB", 0),
                        new ChequeLine ("TaxAsaan MobileApp or", 0),
                        new ChequeLine ("SMS at 9966 and win exciting price in draw", 0) }
                };

                using(StreamWriter streamWriter = new StreamWriter(filePath)) {
                    var json = JsonConvert.SerializeObject(_chequeDTO, Formatting.Indented);
                    streamWriter.WriteLine(json);
                }
            }
            else {
                try {
                    using(StreamReader streamReader = new StreamReader(filePath)) {
                        _chequeDTO = JsonConvert.DeserializeObject<ChequeDTO>(streamReader.ReadToEnd());
                    }
                }
                catch(Exception e) {
                    PluginContext.Log.Error($"Error DeserializeObject ChequeContent.json: \"{e.Message}\"");
                }
            }
        }

        /// <summary>
        /// Turns each configured line into a centered F0, F1 or F2 element by its FontSize. Lines
        /// with any other size are left out after a warning.
        /// </summary>
        private static List<XElement> MakeTextLinesQr(List<ChequeLine> chequeLines) {
            List<XElement> lstChequeLines = new List<XElement>();

            foreach(var chequeLine in chequeLines) {
                switch(chequeLine.FontSize) {
                    case (0):
                        lstChequeLines.Add(new Center(new F0(chequeLine.Text)));
                        break;
                    case (1):
                        lstChequeLines.Add(new Center(new F1(chequeLine.Text)));
                        break;
                    case (2):
                        lstChequeLines.Add(new Center(new F2(chequeLine.Text)));
                        break;
                    default:
                        PluginContext.Log.Warn("The font size in the configuration must be 0, 1 or 2. Check the checks configuration file");
                        break;
                }
            }
            return lstChequeLines;
        }

        /// <summary>
        /// Moves the parked sale request onto the closed order as "SRB" external data, which
        /// DeleteOrder later reads. Repeated close events for the same order are ignored while one
        /// is being handled.
        /// </summary>
        internal static void AddExternalDataToOrder(IOrder order) {
            bool repeat = false;
            lock(_lock) {
                if(_closedOrderId == order.Id)
                    return;
                _closedOrderId = order.Id;
            }
            // Waits 5 seconds before touching the order.
            Thread.Sleep(5000);
            do {
                repeat = false;
                try {
                    RequestToSrbDTO invoice;
                    bool sended;
                    lock(_lock)
                        sended = _sendedInvoices.TryGetValue(order.Id, out invoice);
                    if(sended) {
                        // Takes a fresh copy of the order before each change, and again after
                        // deleting, so every write works on the current order.
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        // Any earlier SRB data is removed first, so the order holds only the
                        // newest request.
                        if(!string.IsNullOrEmpty(PluginContext.Operations.TryGetOrderExternalDataByKey(order.Id, "SRB"))) {
                            PluginContext.Operations.DeleteOrderExternalData("SRB", order, _credentials);
                            order = PluginContext.Operations.GetOrderById(order.Id);
                        }
                        PluginContext.Operations.AddOrderExternalData("SRB", JsonConvert.SerializeObject(invoice), order, _credentials);
                        PluginContext.Log.Info($"Added external data to order #{order.Number}({order.Id})");
                        // The entry is dropped only after a successful write, so a failed attempt
                        // leaves it for a later close event.
                        lock(_lock)
                            _sendedInvoices.Remove(order.Id);
                    }
                }
                catch(EntityModifiedException) {
                    // A modified order is retried at once, and an order in use is retried after 1
                    // second. Other errors are logged and end the attempt.
                    repeat = true;
                }
                catch(EntityAlreadyInUseException) {
                    repeat = true;
                    Thread.Sleep(1000);
                }
                catch(Exception e) {
                    PluginContext.Log.Error($"{e}");
                }
            } while(repeat);
            // Clears the marker so a later close event for this order is handled again.
            lock(_lock)
                _closedOrderId = Guid.Empty;
        }

        /// <summary>
        /// Forgets all parked sale requests and refund marks when the cafe session closes, so the
        /// next session starts with empty lists.
        /// </summary>
        internal static void CafeSessionClosing(IReceiptPrinter printer, IViewManager manager) {
            lock(_lock) {
                _refundedOrders.Clear();
                _sendedInvoices.Clear();
            }
        }
    }
}
