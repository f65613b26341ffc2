/*
 * Keeps a fixed, read-only set of modules and their routes, plus a service that tracks the current
 * route and a bounded back history. NavigationCatalog builds each NavigationModule once in its
 * constructor, and each module builds its NavigationRoute objects from its section names. Because
 * of this, every catalog lookup returns the same route instances. NavigationService resolves ids
 * through the catalog's Find and starts on "dashboard/home". On each successful move it pushes the
 * previous route id, and it raises Changed whenever Navigate or Back replaces Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Navigation
{
    /// <summary>
    /// One destination inside a module; Title and Description are read once in the constructor and
    /// never refreshed.
    /// </summary>
    public sealed class NavigationRoute : ViewModelBase
    {
        private bool proLocked;
        public bool IsProLocked
        {
            get => proLocked;
            internal set => SetProperty(ref proLocked, value);
        }
        public string Id { get; }
        public string Title { get; }
        public string ModuleId { get; }
        public string Description { get; }

        /// <summary>
        /// Builds the id as module/section, e.g. ("sales", "invoices") gives "sales/invoices" with
        /// title key "Route_sales_invoices"; the description key uses only the module id, so every
        /// route of a module shares "Description_sales".
        /// </summary>
        internal NavigationRoute(string moduleId, string section)
        {
            ModuleId = moduleId;
            Id = moduleId + "/" + section;
            Title = Text.Get("Route_" + moduleId + "_" + section);
            Description = Text.Get("Description_" + moduleId);
        }
    }

    public sealed class NavigationModule : ViewModelBase
    {
        private bool proLocked;
        public bool IsProLocked
        {
            get => proLocked;
            internal set => SetProperty(ref proLocked, value);
        }
        public string Id { get; }
        public string Title { get; }
        public string IconKey { get; }
        /// <summary>
        /// Modules are grouped in pairs or triples that share one colour string; any id not listed,
        /// such as "dashboard", falls through to the last value.
        /// </summary>
        public string Accent
        {
            get
            {
                if (Id == "sales" || Id == "pos" || Id == "customers") return "#319A78";
                if (Id == "purchases" || Id == "suppliers") return "#D07B37";
                if (Id == "stock" || Id == "products") return "#3B88B4";
                if (Id == "accounting" || Id == "reports") return "#8472C7";
                if (Id == "cash" || Id == "treasury") return "#379C91";
                if (Id == "hr" || Id == "agenda") return "#C46D94";
                return "#6986B0";
            }
        }
        public IReadOnlyList<NavigationRoute> Routes { get; }
        /// <summary>
        /// Assumes at least one section, since a module built with none would make this indexer
        /// throw; every module in the catalog passes one or more.
        /// </summary>
        public string DefaultRoute => Routes[0].Id;

        internal NavigationModule(string id, params string[] sections)
        {
            Id = id;
            Title = Text.Get("Module_" + id);
            // Maps a few ids onto another icon, e.g. "pos" gives "Icon_sales" and "hr" gives
            // "Icon_user"; any other id, such as "stock", gives "Icon_stock".
            IconKey = "Icon_" + (id == "pos" ? "sales" : id == "agenda" ? "clock" : id == "treasury" ? "cash" : id == "accounting" ? "reports" : id == "hr" ? "user" : id == "organization" ? "settings" : id);
            // ToList materialises the routes once, so repeated reads of Routes return the same
            // instances that Find and the ReferenceEquals check in Navigate rely on.
            Routes = sections.Select(section => new NavigationRoute(id, section)).ToList().AsReadOnly();
        }
    }

    public sealed class NavigationCatalog
    {
        public IReadOnlyList<NavigationModule> Modules { get; }
        public NavigationCatalog()
        {
            // Modules exposes the modules in this order; route ids stay distinct across modules
            // because each is prefixed with its module id, e.g. "sales/returns" and "pos/returns".
            Modules = new List<NavigationModule>
            {
                new NavigationModule("dashboard", "home"),
                new NavigationModule("sales", "invoices", "quotes", "orders", "deliveries", "credits", "returns", "new"),
                new NavigationModule("pos", "sale", "waiting", "returns"),
                new NavigationModule("purchases", "invoices", "orders", "receipts", "credits", "returns", "prices"),
                new NavigationModule("products", "list", "categories", "units", "brands", "attributes"),
                new NavigationModule("stock", "overview", "movements", "transfers", "warehouses", "tracking", "inventory"),
                new NavigationModule("customers", "list", "receivables", "payments", "balances"),
                new NavigationModule("suppliers", "list", "payables", "payments", "balances"),
                new NavigationModule("cash", "overview", "sessions", "movements", "registers", "methods"),
                new NavigationModule("treasury", "cash", "sessions", "customer-payments", "supplier-payments", "receivables", "payables", "expenses"),
                new NavigationModule("expenses", "list", "categories"),
                new NavigationModule("reports", "overview", "sales", "purchases", "margin", "profit", "products", "categories", "customers", "sellers", "best", "slow", "stock", "value", "movements", "out", "minimum", "receivables", "payables", "expenses", "cash", "tax", "payments"),
                new NavigationModule("agenda", "tasks", "calendar", "shared", "reminders"),
                new NavigationModule("accounting", "accounts", "entries", "balance", "ledger", "statements", "closing", "assets", "notes", "bank", "fiscal"),
                new NavigationModule("hr", "employees", "contracts", "leaves", "attendance", "payroll", "rules", "declarations"),
                new NavigationModule("organization", "branches", "companies", "consolidation"),
                new NavigationModule("administration", "users", "permissions", "audit", "diagnostics"),
                new NavigationModule("settings", "company", "documents", "sales", "purchases", "stock", "cash", "taxes", "numbering", "printing", "users", "backup", "interface", "language", "license", "updates", "about")
            }.AsReadOnly();
        }

        /// <summary>
        /// Walks every route of every module in order and returns the first ordinal match, or null
        /// when none matches; NavigationService uses the null result to reject unknown ids.
        /// </summary>
        public NavigationRoute Find(string id) => Modules.SelectMany(module => module.Routes).FirstOrDefault(route => string.Equals(route.Id, id, StringComparison.Ordinal));
        public NavigationModule Module(string id) => Modules.FirstOrDefault(module => module.Id == id);
    }

    public sealed class NavigationService
    {
        private readonly NavigationCatalog catalog;
        public NavigationRoute Current { get; private set; }
        public event EventHandler Changed;
        /// <summary>
        /// Holds the ids of earlier routes, most recent on top; only ids that Find resolved are
        /// ever pushed, so Back can resolve them again.
        /// </summary>
        private readonly Stack<string> history = new Stack<string>();
        public bool CanGoBack => history.Count > 0;

        public NavigationService(NavigationCatalog catalog)
        {
            this.catalog = catalog ?? throw new ArgumentNullException("catalog");
            // Starts on the dashboard's home route, which this catalog defines; Navigate later
            // reads Current.Id, so this start must resolve.
            this.Current = catalog.Find("dashboard/home");
        }

        public bool Navigate(string routeId)
        {
            var route = catalog.Find(routeId);
            if (route == null) return false;
            // Choosing the current route again reports success but leaves the history unchanged
            // and raises no Changed event.
            if (ReferenceEquals(route, Current)) return true;
            // Bounds the history: once it holds 100 ids it is emptied completely before the push,
            // so after that move there is only one id to go back to.
            if (history.Count >= 100) history.Clear();
            history.Push(Current.Id);
            Current = route;
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Back()
        {
            if (!CanGoBack) return;
            // Pops the most recent id and resolves it again through the catalog; Navigate is not
            // called, so going back pushes nothing and Changed is raised here directly.
            Current = catalog.Find(history.Pop());
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
