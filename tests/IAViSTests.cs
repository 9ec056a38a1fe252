/*
 * Exercises the image scanning engine in two ways: through a console tool run under mono, and
 * through its in-process wrapper. The wrapper is initialised, asked for its version and
 * categories, used on one file and then de-initialised. Test images are drawn pixel by pixel and
 * saved in a chosen format, and each test works in its own temporary folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BackEnd.Tests
{
    // Part 004 on the stand-in stubs/iavis: scores are pixel statistics, so a pure colour scores 1 on its category.
    public class IAViSTests
    {
        /// <summary>
        /// A GUID in the name keeps each call's folder apart.
        /// </summary>
        static string NewFolder()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "iavis-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            return strFolder;
        }

        /// <summary>
        /// Fills the bitmap row by row from fnPixel, saves it and returns the path, so a call can
        /// be nested in another expression.
        /// </summary>
        static string WriteImage(string strPath, ImageFormat format, Func<int, int, Color> fnPixel, int nWidth = 16, int nHeight = 12)
        {
            using (Bitmap objBitmap = new Bitmap(nWidth, nHeight))
            {
                for (int y = 0; y < nHeight; y++)
                    for (int x = 0; x < nWidth; x++)
                        objBitmap.SetPixel(x, y, fnPixel(x, y));
                objBitmap.Save(strPath, format);
            }
            return strPath;
        }

        [Fact]
        public void TestIAViSDllScansEveryImageUnderCImages()
        {
            // On a non-Windows host Path.Combine treats c:\images as a relative name, so the
            // folder is made inside the work folder, which is also the tool's working directory.
            string strWork = NewFolder(), strImages = Path.Combine(strWork, @"c:\images");
            Directory.CreateDirectory(strImages);
            WriteImage(Path.Combine(strImages, "red.png"), ImageFormat.Png, (x, y) => Color.Red);
            WriteImage(Path.Combine(strImages, "blue.bmp"), ImageFormat.Bmp, (x, y) => Color.Blue);
            // A checkerboard of 4-pixel squares: at x=5, y=2 the sum is 1 + 0, which is odd, so
            // the pixel is white. The 16 by 12 image holds 4 by 3 squares.
            WriteImage(Path.Combine(strImages, "squares.jpg"), ImageFormat.Jpeg, (x, y) => (x / 4 + y / 4) % 2 == 0 ? Color.Black : Color.White);
            File.WriteAllText(Path.Combine(strImages, "notes.txt"), "not an image");

            ProcessStartInfo objStart = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestIAViSDll.exe") + "\"")
            { WorkingDirectory = strWork, UseShellExecute = false, RedirectStandardOutput = true };
            string strOut;
            using (Process objProcess = Process.Start(objStart))
            {
                // Reading all output before WaitForExit keeps a full pipe from stalling the child.
                strOut = objProcess.StandardOutput.ReadToEnd();
                objProcess.WaitForExit();
                Assert.Equal(0, objProcess.ExitCode);
            }
            // The folder is removed before the output checks, so a mismatch there leaves no files
            // behind.
            Directory.Delete(strWork, true);

            Assert.Contains("Version = IAViSEngine stand-in 1.0.0", strOut);
            Assert.Contains("[8] 8", strOut);
            Assert.Contains("notes.txt", strOut);
            Assert.Equal(3, Regex.Matches(strOut, "result: true").Count);   // the three images, not the text file
            Assert.Contains("\"red\":1.0000", strOut);
            Assert.Contains("\"blue\":1.0000", strOut);
            // Only the leading digits are checked, since the JPEG is lossy.
            Assert.Matches("contrast: 0\\.9", strOut);                      // the black and white squares
            Assert.Contains("Scanning Completed!", strOut);
        }

        [Fact]
        public void SolbeNiaInitializesListsCategoriesAndScansAFile()
        {
            Assert.Equal(1, SolbeNia.SolbeNia.Initialize());
            SolbeNia.SolbeNia objSolbeNia = new SolbeNia.SolbeNia();
            Assert.Equal("IAViSEngine stand-in 1.0.0", objSolbeNia.fnGetVersion());
            var categories = objSolbeNia.GetCategories();
            Assert.Equal("red green blue bright dark contrast colourful edges", string.Join(" ", categories.Select(c => c.Name)));
            Assert.Equal(Enumerable.Range(1, 8), categories.Select(c => c.Code));

            string strFolder = NewFolder();
            // Color.Lime is pure green (0, 255, 0), and the 20 by 10 size is checked on the
            // result.
            var result = objSolbeNia.fnScanFile(WriteImage(Path.Combine(strFolder, "green.png"), ImageFormat.Png, (x, y) => Color.Lime, 20, 10), categories);
            Assert.True(result.result);
            Assert.Equal("0", result.error_code);
            Assert.Equal(new[] { 20, 10 }, new[] { result.img_width, result.img_height });
            // default threshold 0.5: green 1, bright 0.587 (luma of pure green), colourful 1
            Assert.Equal("green:1 bright:0.587 colourful:1", string.Join(" ", result.scan_result.Select(r => r.Name + ":" + r.value)));

            SolbeNia.SolbeNia.DeInitialize();
            // DeInitialize is static, yet the instance made earlier now lists no categories, so
            // that state is shared.
            Assert.Empty(objSolbeNia.GetCategories());
            Directory.Delete(strFolder, true);
        }

        [Theory]
        [InlineData("text")]
        [InlineData("truncated png")]
        public void SolbeNiaGivesNoResultForAFileThatIsNotAnImage(string strKind)
        {
            string strFolder = NewFolder(), strFile = Path.Combine(strFolder, "file.png");
            if (strKind == "text")
                File.WriteAllText(strFile, "not an image");
            else
                File.WriteAllBytes(strFile, File.ReadAllBytes(WriteImage(strFile, ImageFormat.Png, (x, y) => Color.Red)).Take(60).ToArray());

            SolbeNia.SolbeNia.Initialize();
            SolbeNia.SolbeNia objSolbeNia = new SolbeNia.SolbeNia();
            var result = objSolbeNia.fnScanFile(strFile, objSolbeNia.GetCategories());
            SolbeNia.SolbeNia.DeInitialize();
            Directory.Delete(strFolder, true);

            // Both kinds fail the same way, with no result list at all rather than an empty one.
            Assert.False(result.result);
            Assert.Null(result.scan_result);
        }
    }
}
