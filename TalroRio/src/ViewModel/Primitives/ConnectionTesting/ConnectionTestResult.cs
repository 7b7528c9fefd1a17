using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TalroRio.ViewModel.Primitives.ConnectionTesting
{
    /// <summary>
    /// Результат проверки
    /// </summary>
    /// <typeparam name="TResult">Тип результата подключения</typeparam>
    public class ConnectionTestResult<TResult>
        where TResult : class
    {
        /// <summary>
        /// Признак, отменена ли была проверка
        /// </summary>
        public bool IsCancelled => CancellationReason != null;

        /// <summary>
        /// Причина отмены проверки. Если проверка не была отменена, то <c>null</c>
        /// </summary>
        public CancellationReason? CancellationReason { get; }

        /// <summary>
        /// Результат проверки
        /// </summary>
        public TResult Result { get; }

        /// <summary>
        /// Ошибки проверки подключения
        /// </summary>
        public IEnumerable<string> Errors { get; } = Enumerable.Empty<string>();

        /// <summary>
        /// Создание экземпляра результата проверки с указанием причины отмены проверки
        /// </summary>
        public ConnectionTestResult(CancellationReason cancellationReason)
        {
            // Casting any int gives an enum value, so a value outside the declared members is
            // rejected here.
            if (!Enum.IsDefined(typeof(CancellationReason), cancellationReason))
                throw new InvalidEnumArgumentException(nameof(cancellationReason), (int) cancellationReason, typeof(CancellationReason));

            CancellationReason = cancellationReason;
        }

        /// <summary>
        /// Создание экземпляра результата проверки.
        /// </summary>
        public ConnectionTestResult(TResult result)
        {
            // Exactly one of the three states is set by each constructor: cancelled, success with
            // a non-null Result, or failure with Errors.
            Result = result ?? throw new ArgumentNullException(nameof(result));
        }

        /// <summary>
        /// Создание экземпляра результата проверки.
        /// </summary>
        public ConnectionTestResult(IEnumerable<string> errors)
        {
            // An empty sequence is allowed, so a failure may carry no messages; Result stays null.
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
        }

        /// <summary>
        /// Вспомогательный метод. Выбрасывает исключение, если проверка была отменена по причине превышения
        /// допустимого времени выполнения
        /// </summary>
        /// <exception cref="OperationCanceledException"></exception>
        public void ThrowIfTimeoutExceeded()
        {
            // A user cancellation returns without throwing; only a timeout becomes
            // OperationCanceledException.
            if (IsCancelled && CancellationReason == TalroRio.ViewModel.Primitives.ConnectionTesting.CancellationReason.TimeoutExceeded)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Вспомогательный метод. Выбрасывает исключение, если <see cref="Result"/> равен null
        /// </summary>
        /// <exception cref="NullReferenceException"></exception>
        public void ThrowIfResultIsNull()
        {
            // Also throws for a cancelled or failed result, since neither sets Result.
            if (Result == null)
                throw new NullReferenceException("Internal result is null");
        }
    }
}
