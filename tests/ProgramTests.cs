/*
 * Runs the built program with command-line switches and checks its exit code and output.
 * --self-test must report all 13 built-in checks passing. --preview must write nine non-blank PNGs
 * and list each path, and it must fail with a message when it cannot write.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace MagPang.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesEveryBuiltInCheck()
        {
            string output;
            int exit = Desktop.Run("--self-test", out output);
            Assert.True(exit == 0, output);
            Assert.Contains("13 passed, 0 failed", output);
        }

        [Fact]
        public void PreviewWritesEachImageAsANonBlankPicture()
        {
            string directory = Path.Combine(Path.GetTempPath(), "magpang-preview");
            // Clearing the folder first means the count of nine comes only from this run.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
            string output;
            Assert.True(Desktop.Run("--preview \"" + directory + "\"", out output) == 0, output);
            string[] files = Directory.GetFiles(directory, "*.png");
            Assert.Equal(9, files.Length);
            foreach (string file in files)
            {
                Assert.Contains(file, output);
                using (Bitmap image = new Bitmap(file))
                {
                    Color first = image.GetPixel(0, 0);
                    bool drawn = false;
                    // Every seventh pixel in each direction is compared with the top-left one, and
                    // the scan stops at the first difference, so a single-colour image counts as
                    // blank.
                    for (int y = 0; y < image.Height && !drawn; y += 7)
                        for (int x = 0; x < image.Width && !drawn; x += 7)
                            drawn = image.GetPixel(x, y) != first;
                    Assert.True(drawn, file + " is blank");
                }
            }
        }

        [Fact]
        public void PreviewIntoAnUnwritableFolderFails()
        {
            string output;
            // New folders cannot be created under /proc, so the preview must exit non-zero.
            Assert.NotEqual(0, Desktop.Run("--preview /proc/magpang-preview", out output));
            Assert.Contains("Preview failed", output);
        }
    }
}
