/*
 * Plain data types with no behaviour of their own. ChequeDTO groups ChequeLine text rows into a
 * before list and an after list. RequestToSrbDTO is shaped for Newtonsoft.Json serialization, and
 * ResponseSRB for deserialization. Their JsonProperty attributes fix the JSON key names apart from
 * the C# member names, so renaming a member keeps the JSON the same, while editing an attribute
 * changes it. Item holds one line's quantity, tax and amount figures.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization;
using LormeDor.Plugin.Front.SRB.Properties;

namespace LormeDor.Plugin.Front.SRB.DTOs
{
    public class ChequeDTO
    {
        /// <summary>
        /// Both lists stay null until assigned, because neither has an initializer, so callers must
        /// create them before adding lines.
        /// </summary>
        public List<ChequeLine> ChequeLinesBefore { get; set; }
        public List<ChequeLine> ChequeLinesAfter { get; set; }
    }

    public class ChequeLine
    {
        /// <summary>
        /// This is the only constructor, so a line cannot be built without both a text and a font
        /// size.
        /// </summary>
        public ChequeLine(string text, int fontSize)
        {
            Text = text;
            FontSize = fontSize;
        }

        public string Text { get; set; }
        public int FontSize { get; set; }
    }

    public class ResponseSRB
    {
        /// <summary>
        /// On deserialization Newtonsoft matches these keys to the reply's fields, so this
        /// attribute must match the reply's key spelling, srbInvoceId.
        /// </summary>
        [JsonProperty("srbInvoceId")]
        public string SrbInvoceId { get; set; }
        [JsonProperty("resCode")]
        public string ResCode { get; set; }
    }

    public class Item
    {
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public decimal Quantity { get; set; }
        public string PCTCode { get; set; }
        public decimal TaxRate { get; set; }
        public decimal SaleValue { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TaxCharged { get; set; }
        public double Discount { get; set; }
        public double FurtherTax { get; set; }
        public int InvoiceType { get; set; }
        public object RefUSIN { get; set; }
    }

    public class RequestToSrbDTO
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("ntn")]
        public string Ntn { get; set; }
        [JsonProperty("invoiceDateTime")]
        public string InvoiceDateTime { get; set; }
        [JsonProperty("invoiceType")]
        public int InvoiceType { get; set; }
        [JsonProperty("invoiceId")]
        public string InvoiceId { get; set; }
        [JsonProperty("rateValue")]
        public decimal RateValue { get; set; }
        [JsonProperty("saleValue")]
        public decimal SaleValue { get; set; }
        [JsonProperty("taxAmount")]
        public decimal TaxAmount { get; set; }
        [JsonProperty("consumerName")]
        public string ConsumerName { get; set; }
        [JsonProperty("consumerNTN")]
        public string ConsumerNTN { get; set; }
        [JsonProperty("address")]
        public string Address { get; set; }
        [JsonProperty("tariffCode")]
        public string TariffCode { get; set; }
        [JsonProperty("extraInf")]
        public string ExtraInf { get; set; }
        /// <summary>
        /// This is a public field rather than a property. It is read from the synchronized user
        /// setting each time an instance is constructed, and is still serialized as posId. Changing
        /// the setting later does not alter instances that already exist.
        /// </summary>
        [JsonProperty("posId")]
        public int PosId = Properties.AppSettings.Default.PosId;
        [JsonProperty("TransType")]
        public string TransType { get; set; }
        [JsonProperty("pos_user")]
        public string PosUser { get; set; }
        [JsonProperty("pos_pass")]
        public string PosPass { get; set; }
    }
}
