/*
 * The first SingleInstance is started on a fresh channel, then the program runs as a second
 * process with the same channel and a file. The test expects the file to reach the first instance
 * and the second process to exit with code 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void SecondLaunchHandsItsFilesToTheFirstAndExitsZero()
        {
            var dir = TestFolder.New();
            // The non-ASCII letters in the name check that the path survives the hand-over
            // unchanged.
            var file = Path.Combine(dir, "b ğüş.pdf");
            File.WriteAllText(file, "b");
            var channel = "el-degistirme-" + Guid.NewGuid().ToString("N");
            var received = new List<List<string>>();
            using (var first = new SingleInstance(channel))
            using (var arrived = new ManualResetEventSlim())
            {
                Assert.True(first.IsFirst);
                // The handler is attached before StartServer so that no file list can arrive with
                // nobody listening.
                first.FilesReceived += files => { received.Add(files); arrived.Set(); };
                first.StartServer();

                var exit = TestProgram.Run(TimeSpan.FromSeconds(60), new[] { "--kanal=" + channel, "--veri-kok=" + dir, file });

                Assert.Equal(0, exit);
                Assert.True(arrived.Wait(5000));
                Assert.Equal(new[] { file }, received[0]);
            }
        }
    }
}
