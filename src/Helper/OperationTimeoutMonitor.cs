using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// Async operation timeout monitor helper class
    /// </summary>
    public class OperationTimeoutMonitor : IDisposable
    {
        private readonly string _operationName;
        private readonly string? _category;
        private readonly TimeSpan _timeout;
        private readonly Stopwatch _stopwatch;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private Task? _monitorTask;
        private bool _isCompleted;
        private bool _isDisposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="operationName">Operation name</param>
        /// <param name="timeoutSeconds">Timeout in seconds</param>
        /// <param name="category">Log category</param>
        public OperationTimeoutMonitor(string operationName, double timeoutSeconds = 60.0, string? category = null)
        {
            _operationName = operationName;
            _category = category;
            _timeout = TimeSpan.FromSeconds(timeoutSeconds);
            _stopwatch = Stopwatch.StartNew();
            _cancellationTokenSource = new CancellationTokenSource();

            // Start monitoring task
            _monitorTask = Task.Run(() => MonitorOperation(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// Mark operation as completed
        /// </summary>
        public void Complete()
        {
            // A monitor that has already been disposed is never reported as complete, so an
            // operation that threw doesn't log a completion time.
            if (_isCompleted || _isDisposed)
                return;

            _isCompleted = true;
            _stopwatch.Stop();

            var elapsed = _stopwatch.Elapsed;
            // Operations that take more than 5 s are logged as warnings, for example 7.3 s is
            // logged as "7.30秒". Faster ones are logged at Debug level in milliseconds.
            if (elapsed.TotalSeconds > 5.0)
            {
                AppLogger.Warning($"操作 '{_operationName}' 完成，耗时: {elapsed.TotalSeconds:F2}秒", _category);
            }
            else
            {
                AppLogger.Debug($"操作 '{_operationName}' 完成，耗时: {elapsed.TotalMilliseconds:F0}ms", _category);
            }
        }

        /// <summary>
        /// Monitor operation, check if timeout
        /// </summary>
        private async Task MonitorOperation(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(_timeout, cancellationToken);

                // The flags are checked again after the delay, so a Complete or Dispose that raced
                // with the timer doesn't produce a false hang report.
                if (!_isCompleted && !cancellationToken.IsCancellationRequested)
                {
                    var elapsed = _stopwatch.Elapsed;
                    AppLogger.LogPotentialHang(_operationName, elapsed, _category);
                    AppLogger.Warning($"操作 '{_operationName}' 可能已卡死，已执行 {elapsed.TotalSeconds:F2} 秒", _category);

                    // Log current thread information
                    AppLogger.LogThreadInfo(_category);
                }
            }
            catch (OperationCanceledException)
            {
                // Operation completed normally, do not log
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, $"监控操作 '{_operationName}' 时发生异常", _category);
            }
        }

        /// <summary>
        /// Release resources
        /// </summary>
        public void Dispose()
        {
            // Cancelling the token ends the pending delay, which cancels the monitor task. Waiting
            // at most 1 s keeps Dispose from blocking the caller for long.
            if (_isDisposed)
                return;

            _isDisposed = true;
            _cancellationTokenSource.Cancel();
            _stopwatch.Stop();

            try
            {
                _monitorTask?.Wait(TimeSpan.FromSeconds(1));
            }
            catch
            {
                // Ignore exceptions
            }

            _cancellationTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Operation timeout monitor extension methods
    /// </summary>
    public static class OperationTimeoutMonitorExtensions
    {
        /// <summary>
        /// Execute operation and monitor timeout
        /// </summary>
        /// <typeparam name="T">Return type</typeparam>
        /// <param name="operation">Operation function</param>
        /// <param name="operationName">Operation name</param>
        /// <param name="timeoutSeconds">Timeout in seconds</param>
        /// <param name="category">Log category</param>
        /// <returns>Operation return value</returns>
        public static T ExecuteWithTimeout<T>(Func<T> operation, string operationName, double timeoutSeconds = 60.0, string? category = null)
        {
            // If the operation throws, Complete is skipped, and Dispose stops the monitor without
            // logging a completion time. The exception is logged and then rethrown unchanged.
            using var monitor = new OperationTimeoutMonitor(operationName, timeoutSeconds, category);
            try
            {
                var result = operation();
                monitor.Complete();
                return result;
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, $"执行操作 '{operationName}' 时发生异常", category);
                throw;
            }
        }

        /// <summary>
        /// Asynchronously execute operation and monitor timeout
        /// </summary>
        /// <typeparam name="T">Return type</typeparam>
        /// <param name="operation">Asynchronous operation function</param>
        /// <param name="operationName">Operation name</param>
        /// <param name="timeoutSeconds">Timeout in seconds</param>
        /// <param name="category">Log category</param>
        /// <returns>Operation return value</returns>
        public static async Task<T> ExecuteWithTimeoutAsync<T>(Func<Task<T>> operation, string operationName, double timeoutSeconds = 60.0, string? category = null)
        {
            using var monitor = new OperationTimeoutMonitor(operationName, timeoutSeconds, category);
            try
            {
                var result = await operation();
                monitor.Complete();
                return result;
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, $"执行异步操作 '{operationName}' 时发生异常", category);
                throw;
            }
        }

        /// <summary>
        /// Execute operation without return value and monitor timeout
        /// </summary>
        /// <param name="operation">Operation function</param>
        /// <param name="operationName">Operation name</param>
        /// <param name="timeoutSeconds">Timeout in seconds</param>
        /// <param name="category">Log category</param>
        public static void ExecuteWithTimeout(Action operation, string operationName, double timeoutSeconds = 60.0, string? category = null)
        {
            using var monitor = new OperationTimeoutMonitor(operationName, timeoutSeconds, category);
            try
            {
                operation();
                monitor.Complete();
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, $"执行操作 '{operationName}' 时发生异常", category);
                throw;
            }
        }

        /// <summary>
        /// Asynchronously execute operation without return value and monitor timeout
        /// </summary>
        /// <param name="operation">Asynchronous operation function</param>
        /// <param name="operationName">Operation name</param>
        /// <param name="timeoutSeconds">Timeout in seconds</param>
        /// <param name="category">Log category</param>
        public static async Task ExecuteWithTimeoutAsync(Func<Task> operation, string operationName, double timeoutSeconds = 60.0, string? category = null)
        {
            using var monitor = new OperationTimeoutMonitor(operationName, timeoutSeconds, category);
            try
            {
                await operation();
                monitor.Complete();
            }
            catch (Exception ex)
            {
                AppLogger.Exception(ex, $"执行异步操作 '{operationName}' 时发生异常", category);
                throw;
            }
        }
    }
}
