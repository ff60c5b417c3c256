using System;
using System.Text;
using GalaSoft.MvvmLight.Threading;

namespace SYTAREX.MvvmLight.Threading
{
    /// <summary>
    ///     Is a <see cref="DispatcherHelper" /> extension class, helps to run on dispatcher in one line of code.
    /// </summary>
    public static class DispatcherHelperExtensions
    {
        /// <summary>
        ///     Does BeginInvoke on method given as parameter.  Checks the dispatcher first, that it's initialized.
        /// </summary>
        /// <param name="method">Method to BeginInvoke on</param>
        /// <param name="args">arguments method accepts</param>
        public static void CheckBeginInvokeOnUI(Delegate method, params object[] args)
        {
            // A null delegate is ignored silently, so callers never see an exception for it and
            // nothing is queued or run.
            if (method == null || method.Method == null)
                return;

            // Check before touching UIDispatcher so an uninitialized helper fails with a clear
            // message instead of a null reference.
            CheckDispatcher();
            //If UI thread, just execute the method
            if (DispatcherHelper.UIDispatcher.CheckAccess())
            {
                // On the UI thread the call runs synchronously and returns before this method
                // does, unlike the queued path below.
                method.Method.Invoke(method.Target, args);
                return;
            }
            // Off the UI thread the delegate is queued and this returns at once; any exception
            // surfaces on the UI thread, not here.
            DispatcherHelper.UIDispatcher.BeginInvoke(method, args);
        }

        private static void CheckDispatcher()
        {
            if (DispatcherHelper.UIDispatcher == null)
            {
                // The two sentences are split by a line break so the setup hint reads as its own
                // line.
                StringBuilder stringBuilder =
                    new StringBuilder("The DispatcherHelper is not initialized.");
                stringBuilder.AppendLine();
                stringBuilder.Append(
                    "Call DispatcherHelper.Initialize() in the static App constructor.");
                throw new InvalidOperationException(stringBuilder.ToString());
            }
        }
    }
}
