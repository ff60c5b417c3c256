using System;
using GalaSoft.MvvmLight.Messaging;

namespace SYTAREX.MvvmLight.Messaging
{
    /// <summary>
    ///     Generic message for callbacks.
    ///     Provides a delegate to be called after processing the message.
    /// </summary>
    /// <typeparam name="T">Holds the message and callback</typeparam>
    internal class GenericDialogMessage<T> : GenericMessage<T>
    {
        /// <summary>
        ///     Gets the callback which is run after message processing is complete.
        ///     Callback takes value which was passed to the constructor.
        /// </summary>
        public Action<bool?, T> Callback { get; private set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="GenericDialogMessage{T}" /> class.  Sender and Target will be set
        ///     to defaults in <see cref="Messenger" />
        /// </summary>
        /// <param name="content">Message content</param>
        /// <param name="callback">Callback after message processing is complete</param>
        public GenericDialogMessage(T content, Action<bool?, T> callback)
            : base(content)
        {
            // A null callback is accepted; ProcessCallback then does nothing.
            Callback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="GenericDialogMessage{T}" /> class.  Target not specified
        ///     and may be set in <see cref="Messenger" />
        /// </summary>
        /// <param name="sender">The sender of the message.</param>
        /// <param name="content">Message content for processing.</param>
        /// <param name="callback">Callback method invoked after message processing.</param>
        public GenericDialogMessage(object sender, T content, Action<bool?, T> callback)
            : base(sender, content)
        {
            // The sender is passed on to the base class while the target keeps its default.
            Callback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="GenericDialogMessage{T}" /> class.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="target">The target.</param>
        /// <param name="content">Content object for message processing.</param>
        /// <param name="callback">Callback invoked after message processing.</param>
        public GenericDialogMessage(object sender, object target, T content, Action<bool?, T> callback)
            : base(sender, target, content)
        {
            // A null callback is accepted and only disables ProcessCallback.
            Callback = callback;
        }


        /// <summary>
        ///     Helper for invoking the correct Callback with result.
        /// </summary>
        /// <param name="result">Takes a <see cref="bool?" /> result as a callback</param>
        public void ProcessCallback(bool? result)
        {
            // The callback receives the Content given at construction together with the dialog
            // result, so the receiver can match the answer to what it asked about. With no
            // callback set, nothing runs.
            Callback?.Invoke(result, Content);
        }
    }
}
