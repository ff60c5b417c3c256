using System;
using GalaSoft.MvvmLight.Messaging;

namespace SYTAREX.MvvmLight.Messaging
{
    /// <summary>
    ///     Class is to be used via MVVM Light Messenger to display a file dialog. <see cref="Messenger" />
    ///     Upon processing of a message you can either use the single callback or the multi-file callback.
    ///     <para>
    ///         Providing null will result in no work done.
    ///     </para>
    /// </summary>
    public class FileDialogMessage : MessageBase
    {
        /// <summary>
        ///     Provide single or multi-file support.
        /// </summary>
        public enum FileDialogTypes
        {
            // ReSharper disable once EnumUnderlyingTypeIsInt
            OpenFileDialog,     // = 0
            /// <summary>
            /// The view chooses which callback to run from this value; a multi-file request paired
            /// with the single-file constructors has no MultiFileCallback to receive the names.
            /// </summary>
            OpenMultipleFilesDialog,
            /// <summary>
            /// Keep existing members in order, since their numeric values follow declaration order.
            /// </summary>
            SaveFileDialog,
        }

        /// <summary>
        ///     The used type to display
        /// </summary>
        public FileDialogTypes Type { get; private set; }

        /// <summary>
        ///     Filter property
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        ///     Filename property
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        ///     Initial directory property
        /// </summary>
        public string InitialDirectory { get; set; }

        /// <summary>
        ///     Gets the selected file names.
        /// </summary>
        /// <value>The file names.</value>
        public string[] FileNames { get; private set; }

        /// <summary>
        ///     Provides a delegate to be called post processing of the message.
        /// </summary>
        public Action<bool?, string /*fileName*/> Callback { get; private set; }

        /// <summary>
        /// Gets the multi file callback.
        /// </summary>
        /// <value>The multi file callback.</value>
        public Action<bool?, string[] /*fileNames*/ > MultiFileCallback { get; private set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileDialogMessage" /> class.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="target">The target of the message.</param>
        /// <param name="type">The type of dialog to process</param>
        /// <param name="callback">Callback provides the <see cref="bool?"/> value of the dialog box and <see cref="string"/> of the file name.  You can specify the required multi-file callback.</param>
        public FileDialogMessage(object sender, object target, FileDialogTypes type, Action<bool?, string> callback)
            : base(sender, target)
        {
            // Only Callback is set here, so MultiFileCallback stays null and
            // ProcessMultiFileCallback does nothing for this message.
            Type = type;
            // A null callback is accepted; ProcessCallback then does nothing.
            Callback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileDialogMessage" /> class.  Target will be set to default in <see cref="Messenger" />
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="type">The type of dialog to process</param>
        /// <param name="callback">Callback provides the <see cref="bool?"/> value of the dialog box and <see cref="string"/> of the file name.  You can specify the required multi-file callback.</param>
        public FileDialogMessage(object sender, FileDialogTypes type, Action<bool?, string> callback)
            : base(sender)
        {
            // Same as the sender and target overload, with the target left to the base class
            // default.
            Type = type;
            Callback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileDialogMessage" /> class. Sender and Target will be set to default in <see cref="Messenger" />
        /// </summary>
        /// <param name="type">The type of dialog to process</param>
        /// <param name="callback">Callback provides the <see cref="bool?"/> value of the dialog box and <see cref="string"/> of the file name   You can specify the required multi-file callback.</param>
        public FileDialogMessage(FileDialogTypes type, Action<bool?, string> callback)
        {
            // Neither sender nor target is passed, so both are left to MessageBase defaults.
            Type = type;
            Callback = callback;
        }


        /// <summary>
        ///     Initializes a new instance of the <see cref="FileDialogMessage" /> class.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="target">The target of the message.</param>
        /// <param name="type">The type of dialog to process</param>
        /// <param name="callback">Callback provides the <see cref="bool?"/> value of the dialog box and <see cref="string[]"/> of the file names selected.</param>
        public FileDialogMessage(object sender, object target, FileDialogTypes type, Action<bool?, string[]> callback)
            : base(sender, target)
        {
            // Only MultiFileCallback is set here, so Callback stays null and ProcessCallback does
            // nothing for this message.
            Type = type;
            // A null callback is accepted; ProcessMultiFileCallback then does nothing.
            MultiFileCallback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileDialogMessage" /> class.  Target will be set to default in <see cref="Messenger" />
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="type">The type of dialog to process</param>
        /// <param name="callback">Callback provides the <see cref="bool?"/> value of the dialog box and <see cref="string[]"/> of the file names selected. </param>
        public FileDialogMessage(object sender, FileDialogTypes type, Action<bool?, string[]> callback)
            : base(sender)
        {
            // Same as the sender and target overload, with the target left to the base class
            // default.
            Type = type;
            MultiFileCallback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileDialogMessage" /> class. Sender and Target will be set to default in <see cref="Messenger" />
        /// </summary>
        /// <param name="type">The type of dialog to process</param>
        /// <param name="callback">Callback provides the <see cref="bool?"/> value of the dialog box and <see cref="string[]"/> of the file names selected.</param>
        public FileDialogMessage(FileDialogTypes type, Action<bool?, string[]> callback)
        {
            // Neither sender nor target is passed, so both are left to MessageBase defaults.
            Type = type;
            MultiFileCallback = callback;
        }


        /// <summary>
        ///     Runs the delegate set by <see cref="Callback" /> or the ViewModel.
        /// </summary>
        /// <param name="result">If the dialog was successful the result of the dialog</param>
        /// <param name="fileName">The <see cref="string"/> filename selected.</param>
        public void ProcessCallback(bool? result, string fileName)
        {
            // Does nothing when the message was built with a multi-file callback or a null one.
            // FileNames is not filled by this call.
            Callback?.Invoke(result, fileName);
        }

        /// <summary>
        /// Runs the specified callback
        /// </summary>
        /// <param name="result">If the dialog was successful the result of the dialog</param>
        /// <param name="fileNames">The <see cref="string[]"/> file names selected.</param>
        public void ProcessMultiFileCallback(bool? result, string[] fileNames)
        {
            // Does nothing when the message was built with a single-file callback or a null one.
            // The array is handed over as given, so null or empty arrays reach the callback
            // unchanged.
            MultiFileCallback?.Invoke(result, fileNames);
        }

    }
}
