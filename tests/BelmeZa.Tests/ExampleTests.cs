/*
 * Runs the example program's entry point twice: with no arguments it must return 1, and with a
 * solution path and an output path it must return 0 and leave a 1280 by 1024 image there. The
 * finally block switches console logging off and deletes the image even when an assertion fails.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace BelmeZa.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void Example_RunsThePipelineOnItsSolutionAndWritesTheImage()
        {
            string solution = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample.sol");
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            try
            {
                Assert.Equal(1, BelmeZa.Example.Program.Main(new string[0]));
                Assert.Equal(0, BelmeZa.Example.Program.Main(new[] { solution, output }));
                using (var image = new Bitmap(output))
                {
                    Assert.Equal(1280, image.Width);
                    Assert.Equal(1024, image.Height);
                }
            }
            finally
            {
                LogHelper.EnableConsoleOutput = false;
                File.Delete(output);
            }
        }
    }
}
