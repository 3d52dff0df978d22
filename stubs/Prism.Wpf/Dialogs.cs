// Stand-in for Prism.Services.Dialogs (package not served here): ShowDialog(name, ...) shows the view
// registered under that name in a modal DialogWindow, with its registered IDialogAware view model as
// DataContext, calls OnDialogOpened before the window is shown, and hands the view model's
// IDialogResult to the callback when the window closes.
using System.Collections;
using System.Windows;
using System.Windows.Data;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7
    }

    public interface IDialogService
    {
        /// <summary>Shows the dialog modally; <paramref name="callback"/> gets its result after it closed.</summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult>? callback);
    }

    public static class IDialogServiceExtensions
    {
        public static void ShowDialog(this IDialogService dialogService, string name)
        {
            dialogService.ShowDialog(name, new DialogParameters(), null);
        }

        public static void ShowDialog(this IDialogService dialogService, string name, IDialogParameters parameters)
        {
            dialogService.ShowDialog(name, parameters, null);
        }

        public static void ShowDialog(this IDialogService dialogService, string name, Action<IDialogResult> callback)
        {
            dialogService.ShowDialog(name, new DialogParameters(), callback);
        }
    }

    public interface IDialogAware
    {
        string Title { get; }

        /// <summary>Raised by the view model to close its dialog with a result.</summary>
        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogParameters
    {
        bool ContainsKey(string key);

        /// <summary>The value under <paramref name="key"/> as a T; default when missing or not convertible.</summary>
        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }

    public class DialogParameters : IDialogParameters, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        public DialogParameters()
        {
        }

        /// <summary>Reads "key=value&amp;key2=value2" (an optional leading '?'; parts are URL-unescaped).</summary>
        public DialogParameters(string query)
        {
            foreach (string part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = part.IndexOf('=');
                string key = equals < 0 ? part : part[..equals];
                string value = equals < 0 ? string.Empty : part[(equals + 1)..];
                Add(Uri.UnescapeDataString(key), Uri.UnescapeDataString(value));
            }
        }

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key) => _entries.Exists(e => e.Key == key);

        public T GetValue<T>(string key)
        {
            return _entries.TryGetValue(key, out T value) ? value : default!;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            return ParametersExtensions.TryGetValue(_entries, key, out value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }

        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result)
            : this(result, new DialogParameters())
        {
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public ButtonResult Result { get; }

        public IDialogParameters Parameters { get; }
    }

    /// <summary>The window a dialog view is shown in.</summary>
    public class DialogWindow : Window
    {
    }

    internal sealed class DialogService : IDialogService
    {
        private readonly IContainerExtension _container;

        public DialogService(IContainerExtension container)
        {
            _container = container;
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult>? callback)
        {
            parameters ??= new DialogParameters();
            var content = _container.Resolve(typeof(object), name) as FrameworkElement
                ?? throw new InvalidOperationException($"The dialog '{name}' is not a FrameworkElement.");
            var viewModel = (IDialogAware)_container.Resolve(typeof(IDialogAware), name);
            content.DataContext = viewModel;

            var window = new DialogWindow
            {
                Content = content,
                DataContext = viewModel,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));

            Window? owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow;
            if (owner is not null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // The result asked for by RequestClose counts only if the view model lets the window
            // close; a window closed any other way gives ButtonResult.None. A close asked for before
            // the window has loaded is carried out once it has.
            IDialogResult? requested = null;
            IDialogResult? result = null;
            Action<IDialogResult> requestClose = r =>
            {
                requested = r;
                if (window.IsLoaded)
                {
                    window.Close();
                }
            };

            RoutedEventHandler? loaded = null;
            loaded = (_, _) =>
            {
                window.Loaded -= loaded;
                if (requested is not null)
                {
                    window.Close();
                }
            };
            window.Loaded += loaded;
            window.Closing += (_, e) =>
            {
                if (viewModel.CanCloseDialog())
                {
                    result = requested;
                }
                else
                {
                    e.Cancel = true;
                }
                requested = null;
            };
            window.Closed += (_, _) =>
            {
                viewModel.RequestClose -= requestClose;
                viewModel.OnDialogClosed();
                window.Content = null;
                window.DataContext = null;
                callback?.Invoke(result ?? new DialogResult(ButtonResult.None));
            };
            viewModel.RequestClose += requestClose;

            // As in Prism: the view model gets its parameters before the window is shown and laid out.
            viewModel.OnDialogOpened(parameters);
            window.ShowDialog();
        }
    }
}
