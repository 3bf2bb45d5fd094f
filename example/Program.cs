// The host's part, for a user: starts the in-memory host from stubs/, creates SRBPlugin, rings up the
// order read from a JSON file and raises the host events named after it on the command line, in order.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.InMemory;

namespace LormeDor.Plugin.Front.SRB.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if(args.Length == 0) {
                Console.Error.WriteLine("usage: ORDER.json [print|close|delete|session-close]...");
                return 2;
            }
            var host = new FrontHost("Example Cafe", "data");
            using(new SRBPlugin()) {
                var order = host.AddOrder(JsonConvert.DeserializeObject<Order>(File.ReadAllText(args[0])));
                foreach(string hostEvent in args.Skip(1)) {
                    Console.WriteLine($"== {hostEvent}");
                    if(hostEvent == "print")
                        foreach(var cheque in host.PrintCashCheque(order.Id))
                            Console.WriteLine(cheque?.AfterCheque?.ToString() ?? "(no AfterCheque block)");
                    else if(hostEvent == "close")
                        host.CloseOrder(order.Id);
                    else if(hostEvent == "delete")
                        host.DeleteOrder(order.Id);
                    else if(hostEvent == "session-close")
                        host.CloseCafeSession();
                    else {
                        Console.Error.WriteLine($"unknown event {hostEvent}: print, close, delete or session-close");
                        return 2;
                    }
                }
                Console.WriteLine($"== external data of order #{order.Number}");
                foreach(var entry in host.GetOrderExternalData(order.Id))
                    Console.WriteLine($"{entry.Key}: {entry.Value}");
            }
            return 0;
        }
    }
}
