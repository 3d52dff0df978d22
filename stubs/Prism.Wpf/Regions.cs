// Stand-in for Prism.Regions (package not served here): named regions hosted by ContentControls
// (prism:RegionManager.RegionName="X"), navigation by registered view name with parameters,
// INavigationAware / IRegionMemberLifetime on the view or its view model, and a journal with GoBack.
// A navigation asked for before its region exists waits until the region appears.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters);

        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback);

        void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        /// <summary>The region of that name; KeyNotFoundException when the manager has none.</summary>
        IRegion this[string regionName] { get; }
    }

    /// <summary>
    /// Only a name, a navigation service and views here; Prism's IRegion also adds, removes and
    /// activates views, exposes ActiveViews and a Context, and navigates by itself.
    /// </summary>
    public interface IRegion
    {
        string Name { get; }

        IRegionNavigationService NavigationService { get; }

        /// <summary>The views held by the region: the one shown and those kept alive.</summary>
        IViewsCollection Views { get; }
    }

    public interface IViewsCollection : IEnumerable<object>
    {
    }

    /// <summary>
    /// Only the journal here; Prism's IRegionNavigationService also has its Region, RequestNavigate
    /// and the Navigating, Navigated and NavigationFailed events.
    /// </summary>
    public interface IRegionNavigationService
    {
        IRegionNavigationJournal Journal { get; }
    }

    public interface IRegionNavigationJournal
    {
        bool CanGoBack { get; }

        /// <summary>The entry of the view shown now; null before the region's first navigation.</summary>
        IRegionNavigationJournalEntry? CurrentEntry { get; }

        void GoBack();
    }

    public interface IRegionNavigationJournalEntry
    {
        /// <summary>The view name navigated to, as a relative Uri.</summary>
        Uri Uri { get; }
    }

    public interface INavigationAware
    {
        /// <summary>True when this existing view should be shown for the navigation instead of a new one.</summary>
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IRegionMemberLifetime
    {
        /// <summary>False: the view leaves the region when another view is navigated to.</summary>
        bool KeepAlive { get; }
    }

    public class NavigationContext
    {
        internal NavigationContext(IRegionNavigationService navigationService, NavigationParameters parameters)
        {
            NavigationService = navigationService;
            Parameters = parameters;
        }

        public IRegionNavigationService NavigationService { get; }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        /// <summary>
        /// Only the context here; Prism's NavigationResult also tells whether the navigation
        /// succeeded and carries the error when it failed.
        /// </summary>
        internal NavigationResult(NavigationContext context)
        {
            Context = context;
        }

        public NavigationContext Context { get; }
    }

    /// <summary>
    /// Only Add, GetValue and enumeration here; Prism's NavigationParameters also reads a query
    /// string and offers ContainsKey, TryGetValue, GetValues and an indexer.
    /// </summary>
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        /// <summary>The value under <paramref name="key"/> as a T; default when missing or not convertible.</summary>
        public T GetValue<T>(string key)
        {
            return _entries.TryGetValue(key, out T value) ? value : default!;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// RegionName marks a ContentControl as a region; RegionManager (set on a window or on a view
    /// placed in a region) tells the regions inside it which manager they belong to. A region with no
    /// manager above it joins the application's manager once its control is loaded.
    /// </summary>
    public static class RegionManager
    {
        /// <summary>
        /// In Prism, RegionManager is itself the IRegionManager implementation and also carries
        /// these attached properties; in this stub, the attached properties live in this static
        /// class and RegionManagerService is the manager.
        /// </summary>
        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager),
                new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty =
            DependencyProperty.RegisterAttached("RegionManager", typeof(IRegionManager), typeof(RegionManager),
                new PropertyMetadata(null, OnRegionManagerChanged));

        private static readonly DependencyProperty HostedRegionProperty =
            DependencyProperty.RegisterAttached("HostedRegion", typeof(Region), typeof(RegionManager));

        // Region controls whose manager is not known yet.
        private static readonly List<WeakReference<ContentControl>> PendingHosts = new();

        public static string GetRegionName(DependencyObject regionTarget) => (string)regionTarget.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject regionTarget, string regionName) => regionTarget.SetValue(RegionNameProperty, regionName);

        public static IRegionManager? GetRegionManager(DependencyObject target) => (IRegionManager?)target.GetValue(RegionManagerProperty);

        public static void SetRegionManager(DependencyObject target, IRegionManager value) => target.SetValue(RegionManagerProperty, value);

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not string || d.GetValue(HostedRegionProperty) is not null)
                return;
            // Only ContentControl hosts are allowed here; Prism also makes regions of ItemsControl
            // and Selector hosts through its region adapters.
            if (d is not ContentControl host)
                throw new InvalidOperationException($"RegionName can only be set on a ContentControl, not on {d.GetType().Name}.");

            PendingHosts.Add(new WeakReference<ContentControl>(host));
            host.Loaded += OnHostLoaded;
            UpdateRegions();
        }

        private static void OnRegionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpdateRegions();
        }

        private static void OnHostLoaded(object sender, RoutedEventArgs e)
        {
            var host = (ContentControl)sender;
            host.Loaded -= OnHostLoaded;
            TryCreateRegion(host, allowDefaultManager: true);
        }

        /// <summary>Gives each waiting region control to the manager found above it, if any yet.</summary>
        internal static void UpdateRegions()
        {
            foreach (var reference in PendingHosts.ToArray())
            {
                if (reference.TryGetTarget(out var host))
                    TryCreateRegion(host, host.IsLoaded);
                else
                    PendingHosts.Remove(reference);
            }
        }

        private static void TryCreateRegion(ContentControl host, bool allowDefaultManager)
        {
            if (host.GetValue(HostedRegionProperty) is null)
            {
                IRegionManager? manager = FindRegionManager(host);
                if (manager is null && allowDefaultManager)
                    manager = ContainerLocator.Current?.Resolve(typeof(IRegionManager)) as IRegionManager;
                if (manager is not RegionManagerService service)
                    return;

                var region = new Region(GetRegionName(host), host, service);
                host.SetValue(HostedRegionProperty, region);
                PendingHosts.RemoveAll(r => !r.TryGetTarget(out var h) || h == host);
                service.AddRegion(region);
            }
            else
            {
                PendingHosts.RemoveAll(r => !r.TryGetTarget(out var h) || h == host);
            }
        }

        private static IRegionManager? FindRegionManager(DependencyObject element)
        {
            for (DependencyObject? d = element; d is not null; d = GetParent(d))
            {
                if (GetRegionManager(d) is { } manager)
                    return manager;
            }
            return null;
        }

        internal static bool IsInside(DependencyObject element, object ancestor)
        {
            for (DependencyObject? d = element; d is not null; d = GetParent(d))
            {
                if (ReferenceEquals(d, ancestor))
                    return true;
            }
            return false;
        }

        private static DependencyObject? GetParent(DependencyObject d)
        {
            return LogicalTreeHelper.GetParent(d) ?? (d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : null);
        }
    }

    /// <summary>The application's IRegionManager: its regions, and navigations waiting for a region.</summary>
    internal sealed class RegionManagerService : IRegionManager
    {
        private readonly RegionCollection _regions = new();
        private readonly Dictionary<string, List<Action<Region>>> _pending = new();

        public IRegionCollection Regions
        {
            get
            {
                RegionManager.UpdateRegions();
                return _regions;
            }
        }

        public void RequestNavigate(string regionName, string source)
        {
            Navigate(regionName, source, null, null);
        }

        public void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters)
        {
            Navigate(regionName, target, null, navigationParameters);
        }

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback)
        {
            Navigate(regionName, source, navigationCallback, null);
        }

        public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            Navigate(regionName, target, navigationCallback, navigationParameters);
        }

        /// <summary>
        /// The target is used as the view name exactly as given: a query such as "View?id=1" is not
        /// split into parameters here, as Prism does with a navigation Uri.
        /// </summary>
        private void Navigate(string regionName, string target, Action<NavigationResult>? callback, NavigationParameters? parameters)
        {
            ArgumentException.ThrowIfNullOrEmpty(regionName);
            ArgumentException.ThrowIfNullOrEmpty(target);
            parameters ??= new NavigationParameters();

            RegionManager.UpdateRegions();
            if (_regions.Find(regionName) is { } region)
            {
                region.RequestNavigate(target, parameters, callback, null);
                return;
            }

            // Keeping the navigation until the region appears differs from Prism, whose
            // RegionManager calls the callback at once with a failed result when the region does
            // not exist.
            if (!_pending.TryGetValue(regionName, out var waiting))
                _pending[regionName] = waiting = new List<Action<Region>>();
            waiting.Add(r => r.RequestNavigate(target, parameters, callback, null));
        }

        internal void AddRegion(Region region)
        {
            // A newer control with the same region name takes the name over.
            _regions.Set(region);
            if (_pending.Remove(region.Name, out var waiting))
            {
                foreach (var navigate in waiting)
                    navigate(region);
            }
        }

        /// <summary>Drops the regions hosted inside a view that left its region.</summary>
        internal void RemoveRegionsIn(object view)
        {
            _regions.RemoveWhere(r => RegionManager.IsInside(r.Host, view));
        }
    }

    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly List<Region> _regions = new();

        public IRegion this[string regionName] =>
            Find(regionName) ?? throw new KeyNotFoundException($"The region manager does not contain the region '{regionName}'.");

        internal Region? Find(string regionName) => _regions.Find(r => r.Name == regionName);

        /// <summary>
        /// A second region of the same name replaces the first here; Prism's region collection
        /// throws when a region name is already registered.
        /// </summary>
        internal void Set(Region region)
        {
            _regions.RemoveAll(r => r.Name == region.Name);
            _regions.Add(region);
        }

        internal void RemoveWhere(Predicate<Region> match) => _regions.RemoveAll(match);

        public IEnumerator<IRegion> GetEnumerator() => _regions.ToList<IRegion>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class Region : IRegion, IRegionNavigationService, IViewsCollection
    {
        private readonly List<object> _views = new();
        private readonly Queue<Action> _queued = new();
        private readonly RegionNavigationJournal _journal;
        private bool _navigating;

        public Region(string name, ContentControl host, RegionManagerService manager)
        {
            Name = name;
            Host = host;
            Manager = manager;
            _journal = new RegionNavigationJournal(this);
        }

        public string Name { get; }

        public ContentControl Host { get; }

        public RegionManagerService Manager { get; }

        public IRegionNavigationService NavigationService => this;

        public IViewsCollection Views => this;

        public IRegionNavigationJournal Journal => _journal;

        /// <summary>
        /// Navigates now, or after the navigation in progress when one is (a view's OnNavigatedTo may
        /// ask for another). <paramref name="journalEntry"/> is the entry a GoBack returns to.
        /// </summary>
        internal void RequestNavigate(string target, NavigationParameters parameters, Action<NavigationResult>? callback,
            RegionNavigationJournalEntry? journalEntry)
        {
            if (_navigating)
            {
                _queued.Enqueue(() => RequestNavigate(target, parameters, callback, journalEntry));
                return;
            }

            _navigating = true;
            try
            {
                Navigate(target, parameters, callback, journalEntry);
            }
            finally
            {
                _navigating = false;
            }

            if (_queued.Count > 0)
                _queued.Dequeue()();
        }

        /// <summary>
        /// There is no IConfirmNavigationRequest step here, so the previous view or its view model
        /// cannot veto or delay the navigation as it can in Prism.
        /// </summary>
        private void Navigate(string target, NavigationParameters parameters, Action<NavigationResult>? callback,
            RegionNavigationJournalEntry? journalEntry)
        {
            var context = new NavigationContext(this, parameters);
            object view = FindTargetView(target, context) ?? CreateView(target);
            object? previous = Host.Content;

            if (previous is not null)
                ForEachPart<INavigationAware>(previous, aware => aware.OnNavigatedFrom(context));

            if (!_views.Contains(view))
                _views.Add(view);
            // Regions inside the view find this region's manager through the view.
            if (view is DependencyObject element && element.ReadLocalValue(RegionManager.RegionManagerProperty) == DependencyProperty.UnsetValue)
                RegionManager.SetRegionManager(element, Manager);
            Host.Content = view;

            if (previous is not null && !ReferenceEquals(previous, view) && !KeepAlive(previous))
            {
                _views.Remove(previous);
                Manager.RemoveRegionsIn(previous);
            }
            RegionManager.UpdateRegions();

            if (journalEntry is null)
                _journal.Record(new RegionNavigationJournalEntry(target, parameters));
            else
                _journal.CurrentEntry = journalEntry;

            ForEachPart<INavigationAware>(view, aware => aware.OnNavigatedTo(context));
            callback?.Invoke(new NavigationResult(context));
        }

        /// <summary>A view of that name already in the region that agrees (IsNavigationTarget) to be reused.</summary>
        private object? FindTargetView(string target, NavigationContext context)
        {
            foreach (var view in _views.ToArray())
            {
                Type type = view.GetType();
                if (type.Name != target && type.FullName != target)
                    continue;

                bool reuse = true;
                ForEachPart<INavigationAware>(view, aware => reuse &= aware.IsNavigationTarget(context));
                if (reuse)
                    return view;
            }
            return null;
        }

        private static object CreateView(string target)
        {
            IContainerExtension container = ContainerLocator.Current
                ?? throw new InvalidOperationException("No container is set to resolve the view '" + target + "'.");
            return container.Resolve(typeof(object), target);
        }

        /// <summary>
        /// RegionMemberLifetimeAttribute is ignored here, and the view and its view model must both
        /// allow KeepAlive; Prism reads IRegionMemberLifetime from the view, else from its view
        /// model, and only then the attribute.
        /// </summary>
        private static bool KeepAlive(object view)
        {
            bool keepAlive = true;
            ForEachPart<IRegionMemberLifetime>(view, lifetime => keepAlive &= lifetime.KeepAlive);
            return keepAlive;
        }

        /// <summary>Runs <paramref name="action"/> on the view and on its view model (DataContext) that are a T.</summary>
        private static void ForEachPart<T>(object view, Action<T> action) where T : class
        {
            if (view is T viewPart)
                action(viewPart);
            if (view is FrameworkElement { DataContext: T modelPart } && !ReferenceEquals(modelPart, view))
                action(modelPart);
        }

        IEnumerator<object> IEnumerable<object>.GetEnumerator() => _views.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _views.ToList().GetEnumerator();
    }

    /// <summary>
    /// Only back navigation here; Prism's journal can also go forward (GoForward, CanGoForward),
    /// can be cleared, and names its NavigationTarget.
    /// </summary>
    internal sealed class RegionNavigationJournal : IRegionNavigationJournal
    {
        private readonly Region _region;
        private readonly Stack<RegionNavigationJournalEntry> _back = new();

        public RegionNavigationJournal(Region region)
        {
            _region = region;
        }

        public bool CanGoBack => _back.Count > 0;

        public IRegionNavigationJournalEntry? CurrentEntry { get; internal set; }

        internal void Record(RegionNavigationJournalEntry entry)
        {
            if (CurrentEntry is RegionNavigationJournalEntry current)
                _back.Push(current);
            CurrentEntry = entry;
        }

        /// <summary>Shows the previous entry's view again, with the parameters it was navigated with.</summary>
        public void GoBack()
        {
            if (_back.Count == 0)
                return;

            var entry = _back.Pop();
            try
            {
                _region.RequestNavigate(entry.Target, entry.Parameters, null, entry);
            }
            catch
            {
                _back.Push(entry);
                throw;
            }
        }
    }

    internal sealed class RegionNavigationJournalEntry : IRegionNavigationJournalEntry
    {
        public RegionNavigationJournalEntry(string target, NavigationParameters parameters)
        {
            Target = target;
            Parameters = parameters;
            Uri = new Uri(target, UriKind.RelativeOrAbsolute);
        }

        public string Target { get; }

        public NavigationParameters Parameters { get; }

        public Uri Uri { get; }
    }
}
