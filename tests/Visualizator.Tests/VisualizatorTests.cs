using System;
using System.IO;
using Xunit;

namespace Visualizator.Tests
{
    public class VisualizatorTests
    {
        [Fact]
        public void MotionParsesItsLineAndSnapsTimesNearItsEdges()
        {
            var defaults = Motion.Parse("camera,X,1,4");
            Assert.Equal("camera", defaults.targetObjectName);
            Assert.Equal("X", defaults.targetProperty);
            Assert.Equal(5, defaults.duration);
            Assert.Equal(0, defaults.delay);
            Assert.Throws<IndexOutOfRangeException>(() => Motion.Parse("camera,X,1"));

            var motion = Motion.Parse("camera,X,1,4,4,2");
            Assert.Equal(3, motion.GimmeValue(4));
            Assert.Equal(1, motion.GimmeValue(1.8));
            Assert.Equal(5, motion.GimmeValue(6.2));
            Assert.Equal(5.4, motion.GimmeValue(6.4), 6);
            motion.Save(7);
            motion.Save(8);
            Assert.Equal(7, motion.GimmeValue(-100001));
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
            Assert.Equal(relative, proxy.FindDataFile(plain, relative));
            Assert.Equal(plain, proxy.FindDataFile(plain, missing));
            Assert.Equal("", proxy.FindDataFile(missing, missing));
        }
    }
}
