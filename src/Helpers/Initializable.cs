/*
 * Gives callers a task they can await until some code supplies the initialized value; every
 * awaiter receives that same value.
 */
namespace Welrodex.Lib.Helpers
{
    public class Initializable<T>
    {
        public void MarkAsInitialized(T value)
        {
            // TrySetResult keeps the first value; later calls are ignored and do not throw.
            _initializationTcs.TrySetResult(value);
        }

        private TaskCompletionSource<T> _initializationTcs = new TaskCompletionSource<T>();

        public Task<T> EnsureInitializedAsync()
        {
            return _initializationTcs.Task;
        }
    }
}
