/*
 * Tests Motion parsing and its value over time, EngineProxyForCOM.FindDataFile, saving and loading
 * a HistoryManager session, undo failure, and RangeObservableCollection notifications. NewManager
 * builds each HistoryManager through its serialization constructor instead of the public one.
 * Foreign records in a static flag whether it was ever deserialized, and FailingItem throws on
 * Undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Visualizator.History;
using Xunit;

namespace Visualizator.Tests
{
    public class VisualizatorTests
    {
        [Fact]
        public void MotionParsesItsLineAndSnapsTimesNearItsEdges()
        {
            // Four fields is the shortest line: duration then defaults to 5 and delay to 0, while
            // three fields throw.
            var defaults = Motion.Parse("camera,X,1,4");
            Assert.Equal("camera", defaults.targetObjectName);
            Assert.Equal("X", defaults.targetProperty);
            Assert.Equal(5, defaults.duration);
            Assert.Equal(0, defaults.delay);
            Assert.Throws<IndexOutOfRangeException>(() => Motion.Parse("camera,X,1"));

            // Values 1 to 4 over duration 4 after delay 2 run from time 2 to 6 at 0.75 per unit.
            // Time 4 gives 2.5. Times 0.2 outside an edge snap to 1 or 4. Time 6.4, further out,
            // extrapolates to 1 + 0.75 × 4.4 = 4.3.
            var motion = Motion.Parse("camera,X,1,4,4,2");
            Assert.Equal(2.5, motion.GimmeValue(4));
            Assert.Equal(1, motion.GimmeValue(1.8));
            Assert.Equal(4, motion.GimmeValue(6.2));
            Assert.Equal(4.3, motion.GimmeValue(6.4), 6);
            motion.Save(7);
            motion.Save(8);
            Assert.Equal(7, motion.GimmeValue(-100001));

            // A motion file reads the same whatever the decimal mark of the machine.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                var fractional = Motion.Parse("camera,X,0.5,1.5,2.5,0.5");
                Assert.Equal(2.5, fractional.duration);
                // (1.75 - 0.5) / 2.5 = 0.5 of the way from 0.5 to 1.5 gives 1; under ru-RU the
                // dots in the line are not the culture's decimal mark.
                Assert.Equal(1, fractional.GimmeValue(1.75), 6);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FindDataFilePrefersTheRelativePath()
        {
            var dir = Path.Combine(Path.GetTempPath(), "find" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var plain = Path.Combine(dir, "plain.txt");
            var relative = Path.Combine(dir, "relative.txt");
            var missing = Path.Combine(dir, "missing.txt");
            File.WriteAllText(plain, "1");
            File.WriteAllText(relative, "2");
            var proxy = new EngineProxyForCOM();
            // The second path wins when it exists, the first is the fallback, and an empty string
            // means neither exists.
            Assert.Equal(relative, proxy.FindDataFile(plain, relative));
            Assert.Equal(plain, proxy.FindDataFile(plain, missing));
            Assert.Equal("", proxy.FindDataFile(missing, missing));
        }

        [Serializable]
        public class Foreign
        {
            /// <summary>
            /// Static, so the test can see afterwards whether deserialization ever ran Done.
            /// </summary>
            public static bool Built;
            [OnDeserialized] private void Done(StreamingContext context) { Built = true; }
        }

        private class FailingItem : HistoryItem
        {
            public override void Undo() { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// A manager as a session file builds it: the public constructor follows the language setting, whose type needs WPF.
        /// </summary>
        private static HistoryManager NewManager()
        {
            // The keys idx and items are the ones the serialization constructor reads; idx -1 with
            // no items is an empty history.
            var info = new SerializationInfo(typeof(HistoryManager), new FormatterConverter());
            info.AddValue("idx", -1);
            info.AddValue("items", new List<HistoryItem>());
            return (HistoryManager)Activator.CreateInstance(typeof(HistoryManager), BindingFlags.NonPublic | BindingFlags.Instance,
                null, new object[] { info, new StreamingContext() }, null);
        }

        [Fact]
        public void ASessionRoundTripsAndBuildsNoTypeFromElsewhere()
        {
            var stream = new MemoryStream();
            var saved = NewManager();
            saved.Add(new HistoryItem());
            saved.SaveSession(stream);
            stream.Position = 0;
            var loaded = NewManager();
            Assert.True(loaded.LoadSession(stream));
            Assert.Single(loaded.Items);
            Assert.Equal(0, loaded.ActiveIndex);

            stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, new Foreign());
            stream.Position = 0;
            // The failure is logged, and under Mono the log stops at the window's type.
            Record.Exception(() => loaded.LoadSession(stream));
            Assert.False(Foreign.Built);
        }

        [Fact]
        public void AFailedUndoLeavesTheHistoryWritable()
        {
            var manager = NewManager();
            manager.Add(new FailingItem());
            // The exception reaches the caller, yet the manager must not stay read-only: a later
            // Add still succeeds.
            Assert.Throws<InvalidOperationException>(() => manager.Undo());
            Assert.False(manager.ReadOnly);
            manager.Add(new HistoryItem());
            Assert.Equal(2, manager.Items.Count);
        }

        [Fact]
        public void AnEmptyUpdateOfTheHintListStillNotifiesLaterChanges()
        {
            var list = new RangeObservableCollection<string>();
            var changes = 0;
            list.CollectionChanged += (sender, e) => changes++;
            list.UpdateRange(null);
            list.Add("hint");
            // Two events must arrive in all, so an update with null items may not leave later
            // changes unannounced.
            Assert.Equal(2, changes);
        }
    }
}
