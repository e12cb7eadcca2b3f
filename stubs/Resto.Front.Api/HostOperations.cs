// Stand-in for the host's plug-in API: a plain in-memory host. Its stop list, current user, restaurant,
// terminal group and plug-ins menu are whatever its caller sets; nothing is canned.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
    public sealed class HostOperations
    {
        private readonly object stateLock = new object();
        private readonly Dictionary<ProductAndSize, decimal> stopList = new Dictionary<ProductAndSize, decimal>();
        private readonly List<KeyValuePair<string, Action>> pluginsMenu = new List<KeyValuePair<string, Action>>();

        public IRestaurant Restaurant { get; set; }

        public ITerminalsGroup TerminalsGroup { get; set; }

        /// <summary>Null while nobody is logged in, i.e. the terminal is at its login screen.</summary>
        public User CurrentUser { get; set; }

        public IRestaurant GetHostRestaurant() => Restaurant;

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public User GetCurrentUser() => CurrentUser;

        public Dictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts()
        {
            lock (stateLock)
            {
                return new Dictionary<ProductAndSize, decimal>(stopList);
            }
        }

        public void SetRemainingAmount(ProductAndSize product, decimal amount)
        {
            lock (stateLock)
            {
                stopList[product] = amount;
            }
        }

        public void RemoveFromStopList(ProductAndSize product)
        {
            lock (stateLock)
            {
                stopList.Remove(product);
            }
        }

        /// <summary>Adds a button to the plug-ins menu; disposing the result removes it.</summary>
        public IDisposable AddPluginsMenuButton(string caption, Action callback)
        {
            var button = new KeyValuePair<string, Action>(caption, callback);
            lock (stateLock)
            {
                pluginsMenu.Add(button);
            }
            return new MenuButton(() => { lock (stateLock) pluginsMenu.Remove(button); });
        }

        public IReadOnlyList<string> PluginsMenuCaptions
        {
            get { lock (stateLock) return pluginsMenu.Select(b => b.Key).ToList(); }
        }

        /// <summary>Presses the button as a user would; false when no button has that caption.</summary>
        public bool PressPluginsMenuButton(string caption)
        {
            Action callback;
            lock (stateLock)
            {
                callback = pluginsMenu.FirstOrDefault(b => b.Key == caption).Value;
            }
            callback?.Invoke();
            return callback != null;
        }

        private sealed class MenuButton : IDisposable
        {
            private readonly Action remove;

            public MenuButton(Action remove) => this.remove = remove;

            public void Dispose() => remove();
        }
    }
}
