/*
 * Runs delegates on the thread of a given SynchronizationContext: Invoke waits for the result
 * through Send, and InvokeAsync queues the work through Post and returns a Task.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ElveBex.AI
{
    /// <summary>
    /// Диспетчер потока интерфейса поверх SynchronizationContext окна надстройки.
    /// В самом потоке интерфейса работа выполняется сразу.
    /// </summary>
    public sealed class AISynchronizationContextDispatcher : IAIUiThreadDispatcher
    {
        private readonly SynchronizationContext context;

        public AISynchronizationContextDispatcher(SynchronizationContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public T Invoke<T>(Func<T> func)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            // When the caller is already on this context, the delegate is called directly instead
            // of going through Send.
            if (ReferenceEquals(SynchronizationContext.Current, context)) return func();
            T result = default(T);
            ExceptionDispatchInfo error = null;
            // An exception is caught inside the callback and rethrown on the calling thread, with
            // its original stack trace kept by ExceptionDispatchInfo.
            context.Send(delegate
            {
                try { result = func(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            }, null);
            if (error != null) error.Throw();
            return result;
        }

        public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken cancellationToken)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            // With this option, awaiting code does not continue inline inside the posted callback.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (cancellationToken.IsCancellationRequested)
            {
                completion.SetCanceled();
                return completion.Task;
            }
            context.Post(delegate
            {
                // The token is checked again when the callback runs. Cancelling after func has
                // started does not stop it.
                if (cancellationToken.IsCancellationRequested) { completion.TrySetCanceled(); return; }
                try { completion.TrySetResult(func()); }
                catch (Exception ex) { completion.TrySetException(ex); }
            }, null);
            return completion.Task;
        }
    }
}
