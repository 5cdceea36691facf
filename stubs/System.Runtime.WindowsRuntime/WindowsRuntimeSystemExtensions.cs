/*
 * Compile-time stand-in for the part of System.Runtime.WindowsRuntime that MediaControl.cs uses:
 * the IAsyncOperation<TResult> interface and its AsTask extension. It only lets the app compile;
 * on Windows the real assembly from the GAC is bound, and this one is never copied or run.
 */
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source)
        {
            throw new NotSupportedException();
        }
    }
}
