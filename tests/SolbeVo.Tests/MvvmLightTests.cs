/*
 * Exercises the SYTAREX.MvvmLight helpers without a UI. A FileDialogMessage is sent through a
 * Messenger and answered by a registered view, and CheckBeginInvokeOnUI is called before and after
 * DispatcherHelper.Initialize. EqualsIgnoreType, ToInvariantString and sorting an
 * ObservableCollection are also covered. Tests that change process-wide state, the dispatcher
 * helper and the thread culture, restore it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using SYTAREX.MvvmLight.Messaging;
using SYTAREX.MvvmLight.Threading;
using SYTAREX.MvvmLight.Utilities;
using Xunit;

namespace SolbeVo.Tests
{
    /// <summary>
    /// The SYTAREX.MvvmLight helpers used as a view model and a view use them.
    /// </summary>
    public class MvvmLightTests
    {
        [Fact]
        public void ViewAnswersFileDialogMessagesThroughTheMatchingCallback()
        {
            // A new Messenger rather than the shared default keeps this registration inside the
            // test.
            var messenger = new Messenger();
            var viewModel = new object();
            var view = new object();
            var received = new List<FileDialogMessage>();
            // The view shows the dialog the message asks for and answers with what was picked.
            messenger.Register<FileDialogMessage>(view, message =>
            {
                received.Add(message);
                if (message.Type == FileDialogMessage.FileDialogTypes.OpenMultipleFilesDialog)
                    message.ProcessMultiFileCallback(true, new[] { "a.cfg", "b.cfg" });
                else
                    message.ProcessCallback(true, "one.cfg");
            });

            var answers = new List<string>();
            messenger.Send(new FileDialogMessage(viewModel, FileDialogMessage.FileDialogTypes.OpenFileDialog,
                (bool? result, string fileName) => answers.Add(result + " " + fileName)));
            messenger.Send(new FileDialogMessage(viewModel, FileDialogMessage.FileDialogTypes.OpenMultipleFilesDialog,
                (bool? result, string[] fileNames) => answers.Add(result + " " + string.Join(",", fileNames))));

            // A bool? of true prints as "True", and the multi-file answer joins the names with
            // commas.
            Assert.Equal(new[] { "True one.cfg", "True a.cfg,b.cfg" }, answers);
            // Sender is the view model the message was built with, not the view that received it.
            Assert.All(received, message => Assert.Same(viewModel, message.Sender));
            // The callback a message was not built with does nothing.
            received[0].ProcessMultiFileCallback(false, new[] { "x" });
            received[1].ProcessCallback(false, "x");
            Assert.Equal(2, answers.Count);
        }

        [Fact]
        public void CheckBeginInvokeOnUIRunsAtOnceOnTheUIThreadAndNeedsInitialize()
        {
            var calls = new List<string>();
            Action<int, string> method = (number, text) => calls.Add(number + text + Thread.CurrentThread.ManagedThreadId);
            try
            {
                // Reset first, since another test may have initialized the static helper.
                DispatcherHelper.Reset();
                var error = Assert.Throws<InvalidOperationException>(() => DispatcherHelperExtensions.CheckBeginInvokeOnUI(method, 1, "a"));
                Assert.Contains("Call DispatcherHelper.Initialize() in the static App constructor.", error.Message);
                // A null method is accepted even before Initialize and does nothing.
                DispatcherHelperExtensions.CheckBeginInvokeOnUI(null, 1, "a");

                DispatcherHelper.Initialize();
                DispatcherHelperExtensions.CheckBeginInvokeOnUI(method, 7, "x");
                DispatcherHelperExtensions.CheckBeginInvokeOnUI(null);

                // Only the call made after Initialize ran, synchronously on this test thread as
                // its thread id shows; the call that threw never ran.
                Assert.Equal(new[] { "7x" + Thread.CurrentThread.ManagedThreadId }, calls);
            }
            finally
            {
                // Leaves the static helper uninitialized for later tests.
                DispatcherHelper.Reset();
            }
        }

        [Fact]
        public void EqualsIgnoreTypeConvertsBetweenTypes()
        {
            Assert.True("5".EqualsIgnoreType(5));
            Assert.True(5.EqualsIgnoreType("5"));
            Assert.False("6".EqualsIgnoreType(5));
            // Arrays compare element by element and must have equal lengths.
            Assert.True(new[] { 1, 2, 3 }.EqualsIgnoreType(new[] { 1, 2, 3 }));
            Assert.False(new[] { 1, 2, 3 }.EqualsIgnoreType(new[] { 1, 2, 4 }));
            Assert.False(new[] { 1, 2 }.EqualsIgnoreType(new[] { 1, 2, 3 }));
            // A failed conversion is not equal, and types with no conversion compare as text.
            Assert.False("five".EqualsIgnoreType(5));
            // Both sides render as "ab", so they compare equal as text.
            Assert.True(new StringBuilder("ab").EqualsIgnoreType(new Uri("ab", UriKind.Relative)));
            Assert.False(new StringBuilder("ab").EqualsIgnoreType(new Uri("ac", UriKind.Relative)));
            // A null receiver is never equal, not even to null.
            Assert.False(((object)null).EqualsIgnoreType(5));
            Assert.False(((object)null).EqualsIgnoreType(null));
        }

        [Fact]
        public void ToInvariantStringIgnoresACommaDecimalCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma, which ToInvariantString must ignore.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("1,5", 1.5.ToString());
                Assert.Equal("1.5", 1.5.ToInvariantString());
            }
            finally
            {
                // The culture belongs to the thread, which the test runner may reuse for other
                // tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SortOrdersAnObservableCollectionByMoves()
        {
            var collection = new ObservableCollection<string> { "ccc", "a", "bb", "a" };
            var actions = new List<NotifyCollectionChangedAction>();
            collection.CollectionChanged += (s, e) => actions.Add(e.Action);

            // Sorts by descending length; the two "a" entries tie.
            collection.Sort(Comparer<string>.Create((x, y) => y.Length.CompareTo(x.Length)));

            Assert.Equal(new[] { "ccc", "bb", "a", "a" }, collection);
            // Every change event is a Move, so items are reordered in place rather than the
            // collection being rebuilt.
            Assert.All(actions, action => Assert.Equal(NotifyCollectionChangedAction.Move, action));

            // Duplicate values under the default comparer.
            var repeated = new ObservableCollection<int> { 3, 1, 2, 1 };
            repeated.Sort(Comparer<int>.Default);
            Assert.Equal(new[] { 1, 1, 2, 3 }, repeated);
        }
    }
}
