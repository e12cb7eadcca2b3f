// Example host: does the POS front's part and no more. It fills the stand-in host, creates the
// plug-in class, then applies typed lines to the stand-in until "quit".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using StopList;

namespace FrontHost
{
    /// <summary>
    /// Turns console commands into changes on the in-memory host in PluginContext.Operations, the
    /// same object the plug-in reads while it is alive inside the using block. Each line splits
    /// into a command word and an argument. The amount command takes its number from the argument's
    /// last word, and products are looked up by name so that a repeated name reaches the same
    /// stop-list entry. End of input or "quit" leaves the using block and disposes the plug-in.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// HostOperations keys its stop list by ProductAndSize, which has no Equals override. A
        /// name must therefore always map to the same object, or remove would miss the entry.
        /// </summary>
        private static readonly Dictionary<string, ProductAndSize> products = new Dictionary<string, ProductAndSize>();

        private static void Main()
        {
            Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
            var host = PluginContext.Operations;
            // Set before the plug-in is constructed, so anything it reads from the host at start
            // already finds them.
            host.Restaurant = new Restaurant { IikoUid = "demo-restaurant-uid", CompanyName = "Демо", DepartmentId = Guid.NewGuid() };
            host.TerminalsGroup = new TerminalsGroup { Name = "Зал 1" };

            using (new StopListPlugin())
            {
                Console.WriteLine("Команды: amount <блюдо> <n> | remove <блюдо> | login <имя> | logout | menu <кнопка> | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // The limit of two keeps dish names that contain spaces whole.
                    var parts = line.Trim().Split(new[] { ' ' }, 2);
                    var argument = parts.Length > 1 ? parts[1].Trim() : "";
                    var lastSpace = argument.LastIndexOf(' ');
                    switch (parts[0])
                    {
                        // Example: "amount Борщ красный 2.5" gives the name "Борщ красный" and the
                        // amount 2.5. The invariant culture requires a dot as the decimal
                        // separator. With no space, or with a non-numeric last word, the line
                        // falls to the default branch.
                        case "amount" when lastSpace > 0 && decimal.TryParse(argument.Substring(lastSpace + 1), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount):
                            host.SetRemainingAmount(Product(argument.Substring(0, lastSpace).Trim()), amount);
                            break;
                        case "remove":
                            host.RemoveFromStopList(Product(argument));
                            break;
                        case "login":
                            host.CurrentUser = new User { Name = argument };
                            break;
                        case "logout":
                            host.CurrentUser = null;
                            break;
                        case "menu":
                            if (!host.PressPluginsMenuButton(argument)) Console.WriteLine("Нет такой кнопки: " + argument);
                            break;
                        // An empty line is silently skipped.
                        case "":
                            break;
                        default:
                            Console.WriteLine("Не понял: " + line);
                            break;
                    }
                }
            }
        }

        /// <summary>One product, with one Guid, per name.</summary>
        private static ProductAndSize Product(string name)
        {
            if (!products.TryGetValue(name, out var product))
            {
                product = new ProductAndSize { Product = new Product { Id = Guid.NewGuid(), Name = name } };
                products[name] = product;
            }
            return product;
        }
    }
}
