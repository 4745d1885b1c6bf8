using System;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineStorage.Store
{
    /// <summary>
    /// Блокировка, поддерживающая множество одновременных чтений, чтение не будет запрашиваться дольше чем предыдущая запись
    /// </summary>
    internal class AsyncReaderWriterLock
    {
        /// <summary>
        /// Held briefly by readers to register themselves and for the whole write by writers, so a
        /// pending writer blocks new readers from starting.
        /// </summary>
        private readonly SemaphoreSlim _writeSemaphore = new(1);
        private Task _readsTask = Task.CompletedTask;
        private TaskCompletionSource _readsCompletionSource;
        private int _readsCount = 0;

        /// <summary>
        /// Занимает блокировку на чтение. После этого можно будет только читать.
        /// Дождавшись освобождения записи данных
        /// </summary>
        /// <param name="cancellation">токен отмены ожидания</param>
        public async Task EnterReadLock(CancellationToken cancellation = default)
        {
            // Serialises registration with writers: a reader cannot start while a writer holds the
            // semaphore.
            await _writeSemaphore.WaitAsync(cancellation);

            //Увеличение и сравнение монопольными операциями
            if (Interlocked.Increment(ref _readsCount) == 1)
            {
                //Создание задачи чтения. Все запросы на запись будут ждать её завершения.
                //Новые запросы на чтение будут ожидать _writeSemaphore
                _readsCompletionSource = new();
                _readsTask = _readsCompletionSource.Task;
            }

            // Readers give the semaphore back at once, so many of them can hold the lock together.
            _writeSemaphore.Release();
        }

        /// <summary>
        /// Занимает блокировку на запись. Дождавшись всех активных на чтение задач
        /// </summary>
        /// <param name="cancellation">токен отмены ожидания</param>
        public async Task EnterWriteLock(CancellationToken cancellation = default)
        {
            // A writer keeps this semaphore until ReleaseWriteLock, so no new reader can register
            // while it waits for or holds the lock.
            await _writeSemaphore.WaitAsync(cancellation);

            // Readers that entered earlier still run; the writer waits until the last of them
            // completes the reads task.
            if (!_readsTask.IsCompleted)
                await Task.Run(async () => await _readsTask, cancellation);
        }

        /// <summary>
        /// Освобождает блокировку на чтение.
        /// </summary>
        public void ReleaseReadLock()
        {
            // Taken while this reader still counts, so it is the source of the reads in progress and
            // not one that a reader entering after the count reaches zero creates.
            var readsCompletionSource = _readsCompletionSource;
            //Уменьшение и сравнение монопольными операциями
            int value = Interlocked.Decrement(ref _readsCount);

            if (value < 0)
            {
                // Resets the count to zero so later reads start a fresh reads task.
                Interlocked.And(ref _readsCount, 0);
                _readsCompletionSource?.SetResult();
                _readsCompletionSource = null;

                throw new InvalidOperationException("Количество вызовов ReleaseReadLock() превысило количество EnterReadLock()");
            }

            if (value == 0)
            {
                //Завершение задачи используется для вывода задачи из состояния ожидания
                //При следующей попытке чтения создаётся новая задача и количество становится 1
                readsCompletionSource.SetResult();
                // Cleared unless a new first reader has already replaced it.
                Interlocked.CompareExchange(ref _readsCompletionSource, null, readsCompletionSource);
            }
        }

        /// <summary>
        /// Освобождает блокировку на запись.
        /// </summary>
        public void ReleaseWriteLock() => _writeSemaphore.Release();
    }
}
