// Stand-in for BepInEx: ThreadingHelper.SynchronizingObject runs calls on the next frame of the stand-in frame loop.
using System;
using System.ComponentModel;

namespace BepInEx
{
    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameInvoker();

        private sealed class FrameInvoker : ISynchronizeInvoke
        {
            public bool InvokeRequired => true;

            /// <summary>
            /// Here InvokeRequired is always true, BeginInvoke returns null, and EndInvoke and
            /// Invoke throw. BepInEx supports all three and reports false on the main thread.
            /// </summary>
            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                UnityEngine.FrameLoop.Post(() => method.DynamicInvoke(args));
                return null;
            }

            public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();

            public object Invoke(Delegate method, object[] args) => throw new NotSupportedException();
        }
    }
}
