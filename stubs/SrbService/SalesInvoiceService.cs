// Stand-in of the Sindh Revenue Board's sales-invoice service: a small HTTP program that takes the JSON
// that the plug-in's RequestToSrbDTO writes, registers sales (invoiceType 1) and refunds (invoiceType 2)
// of registered sales, and answers the JSON that ResponseSRB reads. It prints each request and its answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace SrbService
{
    /// <summary>
    /// Serves from a background HttpListener thread from construction until Dispose, and requests
    /// to other paths get 404. Answer gives InvalidRequest for an unparsable body, empty ntn or
    /// invoiceId, a date not in yyyy-MM-dd HH:mm:ss, a negative sum, or a type other than 1 or 2.
    /// It gives SaleNotFound for a refund of a posId/invoiceId pair never registered as a sale.
    /// </summary>
    public sealed class SalesInvoiceService : IDisposable
    {
        public const string Success = "00", InvalidRequest = "01", SaleNotFound = "02";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _path;
        private readonly HashSet<string> _sales = new HashSet<string>();
        private int _lastNumber;

        public SalesInvoiceService(string url)
        {
            var uri = new Uri(url);
            _path = uri.AbsolutePath;
            _listener.Prefixes.Add($"{uri.Scheme}://{uri.Authority}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Every request received, parsed, with the answer given.</summary>
        public List<(JsonNode Request, string Answer)> Requests { get; } = new List<(JsonNode, string)>();

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://localhost:8282/SalesInvoiceService";
            using(new SalesInvoiceService(url)) {
                Console.WriteLine($"SRB sales-invoice service stand-in listening at {url}; Ctrl+C stops it");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while(true) {
                HttpListenerContext context;
                try {
                    context = _listener.GetContext();
                }
                catch(Exception) {
                    return;
                }
                if(context.Request.Url.AbsolutePath != _path)
                    context.Response.StatusCode = 404;
                else {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string answer = Answer(body);
                    Console.WriteLine($"Request: {body}\nAnswer: {answer}");
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        private string Answer(string body)
        {
            JsonNode request = null;
            string code, number = null;
            try {
                request = JsonNode.Parse(body);
                string sale = $"{(int)request["posId"]}/{(string)request["invoiceId"]}";
                int invoiceType = (int)request["invoiceType"];
                if(string.IsNullOrEmpty((string)request["ntn"]) || string.IsNullOrEmpty((string)request["invoiceId"])
                    || !DateTime.TryParseExact((string)request["invoiceDateTime"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                    || (decimal)request["saleValue"] < 0 || (decimal)request["taxAmount"] < 0 || invoiceType < 1 || invoiceType > 2)
                    code = InvalidRequest;
                else if(invoiceType == 2 && !_sales.Contains(sale))
                    code = SaleNotFound;
                else {
                    code = Success;
                    number = $"{request["posId"]}{DateTime.Now:yyMMddHHmmss}{++_lastNumber:D4}";
                    if(invoiceType == 1)
                        _sales.Add(sale);
                }
            }
            catch(Exception) {
                code = InvalidRequest;
            }
            string answer = new JsonObject { ["srbInvoceId"] = number, ["resCode"] = code }.ToJsonString();
            lock(Requests)
                Requests.Add((request, answer));
            return answer;
        }
    }
}
