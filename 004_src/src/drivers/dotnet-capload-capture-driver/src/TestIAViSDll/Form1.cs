/*
 * A console test driver that calls CSharpInterOp directly. scanImage initializes the engine and
 * prints its version, resource details and category names, then walks every file under a fixed
 * directory and its subdirectories. Each file goes through the same steps as the library wrapper:
 * copy into unmanaged memory, validate, decode into a BGR buffer, scan with a fixed 0.5 threshold,
 * then print the raw JSON and a parsed breakdown. Categories are sent to the engine by name here,
 * not by numeric code. Deinitialization happens only on the path where initialization returned
 * nonzero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using IAViSInterOp;
using Newtonsoft.Json;


namespace TestIAViSDll
{
    public class Form1
    {
        public Form1()
        {
            
        }

        /// <summary>
        /// Prints the top-level fields, then every key and value of each scan_result object with no
        /// filtering by category.
        /// </summary>
        public void parseScanResult(string jsonData)
        {
            IAScanResult result = JsonConvert.DeserializeObject<IAScanResult>(jsonData);

            Console.WriteLine("******Result Details*******");
            Console.WriteLine("error_code: {0}",result.error_code);
            Console.WriteLine("img_width: {0}",result.img_width);
            Console.WriteLine("img_height: {0}",result.img_height);
            Console.WriteLine("result: {0}",result.result);
            foreach (var scanCategory in result.scan_result)
            {

                var item = JsonConvert.DeserializeObject(scanCategory.ToString());
                
                // Each element is re-parsed from its string form so its properties can be listed
                // as key/value pairs.
                Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse(scanCategory.ToString());

                foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> property in o)
                {
                    Console.WriteLine(property.Key + ": " + property.Value);
                }
            }
            Console.WriteLine("******************");
        }

        /// <summary>
        /// Nested copy of the engine's JSON shape, with result kept as a string and scan_result
        /// elements left untyped.
        /// </summary>
        public class IAScanResult
        {
            public object[] scan_result { get; set; }
            public int img_width { get; set; }
            public int img_height { get; set; }
            public string error_code { get; set; }
            public string result { get; set; }

        }

        /// <summary>
        /// A zero from InitializeIAViSEngine is treated as failure: it is printed, and no other
        /// engine call is made.
        /// </summary>
        public void scanImage()
        {
            //Initializing IAViSEngine
            int nRet = CSharpInterOp.InitializeIAViSEngine();
            if (nRet != 0)
            {
                String msg = "Initialized IAViSEngine";
                Console.WriteLine(msg);

                //Version
                String nCodeVersion = CSharpInterOp.GetIAViSEngineVersion();
                msg = "Version = " + nCodeVersion;
                Console.WriteLine(msg);

                //Resources details
                String resourceDetails = CSharpInterOp.GetIAViSResourcesDetails();
                msg = "Resources Details = " + resourceDetails;
                Console.WriteLine(msg);

                //List of Categories
                string[] categories = CSharpInterOp.getIAViSCategories();
                // The printed numbering starts at 1, so the first name appears as "[1] name".
                for (int counter = 0; counter < categories.Length; counter++)
                {
                    msg = String.Format("[{0}] {1}", counter + 1, categories[counter]);
                    Console.WriteLine(msg);
                }

                //Loop through files in directory and read image bytes
                var dir = @"c:\images";
                // AllDirectories takes in nested folders, and "*.*" does not filter by type; files
                // that are not images are turned away later by CheckIfImageIsValid.
                string[] fileList = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);

                Console.WriteLine("----------------------------------");
                int fileCounter = 1;
                foreach (string f in fileList)
                {
                    if (File.Exists(f))
                    {
                        Console.WriteLine("----------------------------------");
                        // fileCounter goes up only for files that still exist at this point, so
                        // the numbers count processed files.
                        Console.WriteLine("{0}: {1}", fileCounter++, f);

                        using (BinaryReader oBinaryReader = new BinaryReader(File.Open(f, FileMode.Open)))
                        {
                            FileInfo oFileInfo = new FileInfo(f);
                            ulong fileSize = (ulong)oFileInfo.Length;
                            // The whole file is read at once, and its length is cast to int for
                            // both the read and the unmanaged allocation.
                            byte[] FileBuffer = oBinaryReader.ReadBytes((int)fileSize);

                            IntPtr pnFileBuffer = Marshal.AllocHGlobal((int)fileSize);
                            Marshal.Copy(FileBuffer, 0, pnFileBuffer, (int)fileSize);

                            Console.WriteLine("----------------------------------");
                            Console.WriteLine("{0}", f);
                            //Check for valid image file
                            int nImageWidth = 0;
                            int nImageHeight = 0;
                            uint ulMemoryToAllocate = 0;
                            // Reports the width, the height and the decoded size; an invalid file
                            // skips decoding, and only its file buffer is freed.
                            bool bIsValid = CSharpInterOp.CheckIfImageIsValid(pnFileBuffer, (uint)fileSize, ref nImageWidth, ref nImageHeight, ref ulMemoryToAllocate);
                            if (true == bIsValid)
                            {
                                // One byte is allocated beyond the reported size, while the decode
                                // and scan calls receive ulMemoryToAllocate.
                                IntPtr pnImageBuffer = Marshal.AllocHGlobal((int)ulMemoryToAllocate + 1);
                                int drets = CSharpInterOp.DecodeImageIntoBGRBuffer(pnFileBuffer, (uint)fileSize, pnImageBuffer, (long)ulMemoryToAllocate);
                                // Only a return of exactly 1 counts as a successful decode.
                                if (1 == drets)
                                {
                                    Console.WriteLine("----------------------------------");
                                    Console.WriteLine("{0}", f);
                                    //Scaning
                                    //Adding categories to scanagainst
                                    string allCategoriestoScanFor = "";
                                    // Builds a comma-separated list with no trailing comma, so
                                    // names a, b, c give "a,b,c" and an empty array gives an empty
                                    // string.
                                    for (int counter = 0; counter < categories.Length; counter++)
                                    {
                                        allCategoriestoScanFor += categories[counter];
                                        if (counter < categories.Length - 1) {
                                            allCategoriestoScanFor += ",";
                                        }
                                    }
                                    //Allocating one float per category for recieving scores
                                    int nSizeOfFLoats_To_Return = categories.Length;
                                    float[] fScores = new float[nSizeOfFLoats_To_Return];
                                    // Four bytes per float, one slot per category name.
                                    IntPtr pnScores = Marshal.AllocHGlobal(nSizeOfFLoats_To_Return * 4);
                                    // This fixed threshold equals the default Threshold of the
                                    // library wrapper.
                                    float fThresHold = 0.5f;
                                    //Do the scanning
                                    string detector_results = CSharpInterOp.ScanImage(pnImageBuffer, ulMemoryToAllocate, nImageWidth, nImageHeight, allCategoriestoScanFor, pnScores, fThresHold);
                                    // The raw JSON is printed before the parsed breakdown, so both
                                    // views appear for each scanned file.
                                    Console.WriteLine("{0}", detector_results);
                                    parseScanResult(detector_results);
                                    //Marsalling scores
                                    Marshal.Copy(pnScores, fScores, 0, nSizeOfFLoats_To_Return);
                                    //Deallocating memory for scores
                                    Marshal.FreeHGlobal(pnScores);
                                    Console.WriteLine("----------------------------------");
                                }
                                // Buffers are freed inside out: scores first, then the decoded
                                // image, then the file copy.
                                Marshal.FreeHGlobal(pnImageBuffer);
                            }
                            Marshal.FreeHGlobal(pnFileBuffer);
                        }
                    }
                }
                Console.WriteLine("----------------------------------");
                Console.WriteLine("Scanning Completed!");
                Console.WriteLine("----------------------------------");

                try
                {
                    // The same -1 argument as the library's DeInitialize; any exception from
                    // shutdown is ignored.
                    nRet = CSharpInterOp.DeInitializeIAViSEngine(-1);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                Console.WriteLine("InitializeIAViSEngine failed result = " + nRet);
            }
        }
    }
}
