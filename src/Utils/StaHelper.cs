/*
 * Runs a delegate on a single-threaded apartment thread, which COM clipboard and Office drawing
 * calls need. A caller that already is on an STA thread runs the delegate directly; otherwise a
 * new STA thread runs it and the caller waits. An exception thrown by the delegate is rethrown to
 * the caller with its original stack trace.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace ExcelAiAddin.Utils
{
    public static class StaHelper
    {
        public static void Invoke(Action action)
        {
            Invoke<object>(() => { action(); return null; });
        }

        public static T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                return func();

            T result = default(T);
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try { result = func(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            error?.Throw();
            return result;
        }
    }
}
