/*
 * Runs one connection test at a time through a caller-supplied handler and sorts its outcome into
 * a result, an error list, a user cancellation or a timeout. The handler gets a token linked to
 * two sources: one that cancels itself after the timeout, and one that Cancel triggers. Both
 * sources are kept in fields only while a test runs, which lets Cancel reach the current test and
 * lets the next call detect a test still in progress. Each call creates fresh sources and disposes
 * them in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalroRio.ViewModel.Primitives.ConnectionTesting
{
    /// <summary>
    /// Тестирование подключения
    /// </summary>
    public class ConnectionTester<TResult> 
        where TResult : class
    {
        private CancellationTokenSource _testConnectionCts;
        private CancellationTokenSource _userCts;

        private static readonly TimeSpan DefaultTestConnectionTimeout = TimeSpan.FromSeconds(55);

        private readonly TimeSpan _testConnectionTimeout;
        private readonly Func<CancellationToken, Task<(TResult result, IEnumerable<string> errors)>> _testConnectionHandler;

        /// <summary>
        /// Создание экземпляра тестера подключения. Используется конструктор с детализированным результатом тестирования
        /// </summary>
        /// <param name="testConnectionHandler">Метод, который будет вызван для проверки подключения</param>
        /// <param name="testConnectionTimeout">Таймаут тестирования подключения. Если не указано, то берется значение по умолчанию (55 секунд)</param>
        public ConnectionTester(
            Func<CancellationToken, Task<(TResult result, IEnumerable<string> errors)>> testConnectionHandler,
            TimeSpan testConnectionTimeout = default)
        {
            _testConnectionHandler = testConnectionHandler ?? throw new ArgumentNullException(nameof(testConnectionHandler));
            // A zero timeout, which is the parameter's default, selects the 55-second default.
            _testConnectionTimeout = testConnectionTimeout != default
                ? testConnectionTimeout
                : DefaultTestConnectionTimeout;
        }

        /// <summary>
        /// Создание экземпляра тестера подключения. Используется конструктор с простым результатом тестирования — 
        /// то есть без указания ошибок
        /// </summary>
        /// <param name="testConnectionHandler">Метод, который будет вызван для проверки подключения</param>
        /// <param name="testConnectionTimeout">Таймаут тестирования подключения. Если не указано, то берется значение по умолчанию (55 секунд)</param>
        public ConnectionTester(
            Func<CancellationToken, Task<TResult>> testConnectionHandler,
            TimeSpan testConnectionTimeout = default)
            : this(async ct => (await testConnectionHandler(ct), Enumerable.Empty<string>()), testConnectionTimeout)
        {

        }

        /// <summary>
        /// Тестирование подключения
        /// </summary>
        public async Task<ConnectionTestResult<TResult>> TestConnectionAsync()
        {
            // A test counts as running while its timeout source is stored and has not fired yet.
            // The finally block clears the field, so a finished test does not block the next call.
            if (_testConnectionCts != null && !_testConnectionCts.IsCancellationRequested)
                throw new InvalidOperationException("Connection testing is already in progress");

            if (_userCts != null && _userCts.IsCancellationRequested)
            {
                _userCts.Dispose();
            }

            CancellationTokenSource userCts = null;
            CancellationTokenSource testConnectionCts = null;

            try
            {
                // The field lets Cancel reach this source. The local copy is what the catch filter
                // and the finally block rely on.
                _userCts = userCts = new CancellationTokenSource();
                _testConnectionCts?.Dispose();
                _testConnectionCts = testConnectionCts = new CancellationTokenSource(_testConnectionTimeout);

                // The linked token cancels when either the timeout elapses or Cancel is called,
                // whichever comes first.
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(testConnectionCts.Token, userCts.Token))
                {
                    (TResult result, IEnumerable<string> errors) = await _testConnectionHandler(linkedCts.Token);

                    // A non-null result wins. Otherwise the errors are reported, and they may be
                    // empty.
                    return result != null
                        ? new ConnectionTestResult<TResult>(result)
                        : new ConnectionTestResult<TResult>(errors);
                }
            }
            catch (OperationCanceledException) when (userCts.IsCancellationRequested)
            {
                // The filter checks this call's own user source, so a user cancel is told apart
                // from a timeout.
                return new ConnectionTestResult<TResult>(CancellationReason.CancelledByUser);
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation is reported as a timeout, including one raised by the
                // handler itself.
                return new ConnectionTestResult<TResult>(CancellationReason.TimeoutExceeded);
            }
            finally
            {
                // The fields are cleared only if they still hold this call's sources.
                testConnectionCts?.Dispose();
                if (_testConnectionCts == testConnectionCts)
                    _testConnectionCts = null;
                userCts?.Dispose();
                if (_userCts == userCts)
                    _userCts = null;
            }
        }

        /// <summary>
        /// Отмена тестирования
        /// </summary>
        public void Cancel()
        {
            // When no test is running, this does nothing.
            _userCts?.Cancel();
        }
    }
}
