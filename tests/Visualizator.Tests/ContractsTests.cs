/*
 * Checks two Contracts types with xUnit: FileProbe, which opens a file and exposes its name parts,
 * size, first lines, a GUI flag and a reader, and Range, an optional value kept within bounds that
 * can be grouped with another range.
 */
using System;
using System.IO;
using Contracts;
using Xunit;

namespace Visualizator.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void FileProbeDescribesTheFileAndRefusesAMissingOne()
        {
            var dir = Path.Combine(Path.GetTempPath(), "probe" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "data.txt");
            // Twelve bytes: two five-character lines, each ending in a bare \n.
            File.WriteAllText(path, "x y z\n1 2 3\n");
            var probe = new FileProbe(path);
            try
            {
                Assert.Equal("data", probe.Name);
                Assert.Equal("txt", probe.Ext);
                Assert.Equal("data.txt", probe.NameExt);
                Assert.StartsWith("x y z\n1 2 3\n", probe.FirstLines);
                Assert.Equal(12, probe.FileSize);
                Assert.True(probe.GuiAllowed);
                // The reader must still stand at the first line after FirstLines was read.
                Assert.Equal("x y z", probe.f.ReadLine());
            }
            finally
            {
                probe.CloseHandles();
            }
            // ThrowsAny also accepts subclasses such as FileNotFoundException.
            Assert.ThrowsAny<IOException>(() => new FileProbe(Path.Combine(dir, "missing.txt")));
        }

        [Fact]
        public void RangeKeepsItsValueInBoundsAndGroupsToTheIntersection()
        {
            // Arguments are value, min, max; 11 lies above max 10, and a null value is allowed
            // while min 10 above max 0 is not.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Range(11, 0, 10));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Range(null, 10, 0));
            // Both bounds are inclusive: 10 is accepted, -1 below 0 is not.
            var range = new Range(null, 0, 10) { Value = 10 };
            Assert.Throws<ArgumentOutOfRangeException>(() => range.Value = -1);

            // [0,10] with [5,20] gives the intersection [5,10] and keeps the shared value 7;
            // differing values give a null value, and disjoint ranges or a null partner give no
            // group.
            var same = (Range)new Range(7, 0, 10).GroupWith(new Range(7, 5, 20));
            Assert.Equal(5, same.Min);
            Assert.Equal(10, same.Max);
            Assert.Equal(7, same.Value);
            Assert.Null(((Range)new Range(6, 0, 10).GroupWith(new Range(7, 5, 20))).Value);
            Assert.Null(new Range(1, 0, 1).GroupWith(new Range(2, 2, 3)));
            Assert.Null(new Range(1, 0, 1).GroupWith(null));
        }
    }
}
