// Stand-in for BepInEx: ThreadingHelper.SynchronizingObject runs calls on the next frame of the stand-in frame loop.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using BepInEx.Logging;

namespace BepInEx
{
    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameInvoker();

        private sealed class FrameInvoker : ISynchronizeInvoke
        {
            private static readonly ManualLogSource Log = new ManualLogSource("ThreadingHelper");
            private int _frameThreadId = -1;

            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                FrameCall call = new FrameCall();
                UnityEngine.FrameLoop.Post(() =>
                {
                    _frameThreadId = Environment.CurrentManagedThreadId;
                    try
                    {
                        call.Result = method.DynamicInvoke(args);
                    }
                    catch (Exception ex)
                    {
                        call.Error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        Log.LogError(call.Error);
                    }

                    call.Done.Set();
                });
                return call;
            }

            public object EndInvoke(IAsyncResult result)
            {
                FrameCall call = (FrameCall)result;
                call.Done.WaitOne();
                if (call.Error != null)
                {
                    ExceptionDispatchInfo.Capture(call.Error).Throw();
                }

                return call.Result;
            }

            public object Invoke(Delegate method, object[] args)
            {
                // On the frame thread itself, waiting for the next frame would never end: run at once.
                if (Environment.CurrentManagedThreadId == _frameThreadId)
                {
                    try
                    {
                        return method.DynamicInvoke(args);
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        throw;
                    }
                }

                return EndInvoke(BeginInvoke(method, args));
            }
        }

        private sealed class FrameCall : IAsyncResult
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public object Result { get; set; }

            public Exception Error { get; set; }

            public object AsyncState => null;

            public WaitHandle AsyncWaitHandle => Done;

            public bool CompletedSynchronously => false;

            public bool IsCompleted => Done.WaitOne(0);
        }
    }
}
