// Stand-in for the AsyncAwaitBestPractices package (not served here): fire-and-forget tasks and
// an ICommand that runs an asynchronous method.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AsyncAwaitBestPractices
{
    public static class SafeFireAndForgetExtensions
    {
        public static async void SafeFireAndForget(this Task task)
        {
            await task;
        }
    }
}

namespace AsyncAwaitBestPractices.MVVM
{
    public interface IAsyncCommand<T> : ICommand
    {
        Task ExecuteAsync(T parameter);
    }

    public class AsyncCommand<T> : IAsyncCommand<T>
    {
        readonly Func<T, Task> execute;

        public AsyncCommand(Func<T, Task> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers added here are dropped, unlike the package's AsyncCommand, which keeps them and
        /// raises them on RaiseCanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public Task ExecuteAsync(T parameter) => execute(parameter);

        public void Execute(object parameter) => ExecuteAsync((T)parameter).SafeFireAndForget();
    }
}
