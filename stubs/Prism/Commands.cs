// Stand-in for Prism.Commands (package not served here): ICommand implementations that call a
// delegate, with an optional can-execute delegate and a CanExecuteChanged raised on request.
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        // CanExecuteChanged is raised on the context the command was made on (the UI thread for
        // view models), so bound controls may update from a handler raised elsewhere.
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;

        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler is null)
                return;

            if (_context is null || _context == SynchronizationContext.Current)
                handler(this, EventArgs.Empty);
            else
                _context.Post(_ => handler(this, EventArgs.Empty), null);
        }

        bool ICommand.CanExecute(object? parameter) => CanExecuteCore(parameter);

        void ICommand.Execute(object? parameter) => ExecuteCore(parameter);

        private protected abstract bool CanExecuteCore(object? parameter);

        private protected abstract void ExecuteCore(object? parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _executeMethod;
        private readonly Func<bool> _canExecuteMethod;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        /// <summary>
        /// Prism also offers a public CanExecute() here, while this stub reaches the can-execute
        /// delegate only through ICommand.
        /// </summary>
        public void Execute() => _executeMethod();

        private protected override bool CanExecuteCore(object? parameter) => _canExecuteMethod();

        private protected override void ExecuteCore(object? parameter) => Execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;
        private readonly Func<T, bool> _canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, _ => true)
        {
        }

        /// <summary>
        /// Prism throws InvalidCastException here when T is a non-nullable value type, while this
        /// stub accepts it, so a null parameter then throws at the cast in CanExecuteCore.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter) => _executeMethod(parameter);

        private protected override bool CanExecuteCore(object? parameter) => _canExecuteMethod((T)parameter!);

        private protected override void ExecuteCore(object? parameter) => Execute((T)parameter!);
    }
}
