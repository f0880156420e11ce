using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElveBex.AI
{
    /// <summary>
    /// Выполняет работу ИИ с Excel и формами в потоке интерфейса.
    /// </summary>
    public interface IAIUiThreadDispatcher
    {
        T Invoke<T>(Func<T> func);
        Task<T> InvokeAsync<T>(Func<T> func, CancellationToken cancellationToken);
    }
}
