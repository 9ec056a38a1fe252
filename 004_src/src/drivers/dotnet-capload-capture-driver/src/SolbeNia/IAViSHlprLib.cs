/*
 * Wraps a native image-scanning engine reached through CSharpInterOp. A static Initialize sets a
 * shared IsInitialized flag that every instance call checks first, and DeInitialize shuts the
 * engine down. fnScanFile reads a file into unmanaged memory, asks the engine to validate it and
 * decode it into a BGR buffer, then scans that buffer against the caller's category codes using
 * the instance Threshold. parseScanResult turns the JSON string the engine returns into a
 * GXKIAScanResult holding a score for each returned category whose name matches one the caller
 * passed in. Exceptions from the engine are swallowed, so callers get an empty or default result
 * rather than an error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SolbeNia
{
    public class SolbeNia
    {
        /// <summary>
        /// Threshold starts at 0.5 and is passed to the engine on each fnScanFile call, so callers
        /// can change it between scans.
        /// </summary>
        public SolbeNia()
        {
            Threshold = 0.5f;
        }

        /// <summary>
        /// Static, so one successful Initialize enables every SolbeNia instance; nothing here sets
        /// it back to false, including DeInitialize.
        /// </summary>
        public static bool IsInitialized { get; set; }

        /// <summary>
        /// Returns the engine's own code, where nonzero counts as success and sets IsInitialized;
        /// zero leaves the flag unchanged, and an exception gives a return of 0.
        /// </summary>
        public static int Initialize()
        {
            int nRet=0;
            try
            {
                nRet = IAViSInterOp.CSharpInterOp.InitializeIAViSEngine();
                if (0 != nRet) IsInitialized = true;
            }
            catch (Exception)
            {
                //Any Kind of Exception Should not shut , but do not respond to any calls to any APIs
            }
            return nRet;
        }

        public static void DeInitialize()
        {
            try
            {
                // The value -1 is passed unchanged to the engine's shutdown call, and any
                // exception from it is ignored.
                IAViSInterOp.CSharpInterOp.DeInitializeIAViSEngine(-1);
            }
            catch (Exception)
            {
                //Any Kind of Exception Should not shut , but do not respond to any calls to any APIs
            }
        }

        /// <summary>
        /// Returns an empty string, without calling the engine, until Initialize has succeeded.
        /// </summary>
        public string fnGetVersion()
        {
            string strInfo = "";
            if (IsInitialized)
            {
                strInfo = IAViSInterOp.CSharpInterOp.GetIAViSEngineVersion();
            }
            return strInfo;
        }

        public float Threshold { get; set; }

        /// <summary>
        /// Never returns null: the list is empty before initialization, and the empty list from the
        /// next line is kept if the engine call throws.
        /// </summary>
        public List<GXKIACategory> GetCategories()
        {
            List<GXKIACategory> categories = new List<GXKIACategory>();

            if (!IsInitialized)
            {
                return categories;
            }
            try
            {
                categories = IAViSInterOp.CSharpInterOp.fnGetIAViSCategories();
            }
            catch (Exception)
            {

            }
            return categories;
        }

        /// <summary>
        /// Returns a default GXKIAScanResult (null scan_result, result false) when uninitialized,
        /// when the file is missing, when categories is null or empty, when validation or decoding
        /// fails, or when any exception is thrown.
        /// </summary>
        public GXKIAScanResult fnScanFile(string strFile, List<GXKIACategory> categories)
        {
            GXKIAScanResult result = new GXKIAScanResult();
            if (!IsInitialized)
                return result;
            try
            {

                if (!string.IsNullOrEmpty(strFile) && File.Exists(strFile) && null != categories && categories.Count > 0 )
                {
                    using (BinaryReader oBinaryReader = new BinaryReader(File.Open(strFile, FileMode.Open)))
                    {
                        FileInfo oFileInfo = new FileInfo(strFile);
                        ulong fileSize = (ulong)oFileInfo.Length;
                        // The file length is cast to int, so the whole file is read in one call
                        // and that same size is used for the unmanaged copy.
                        byte[] FileBuffer = oBinaryReader.ReadBytes((int)fileSize);

                        IntPtr pnFileBuffer = Marshal.AllocHGlobal((int)fileSize);
                        Marshal.Copy(FileBuffer, 0, pnFileBuffer, (int)fileSize);

                        //Check for valid image file
                        int nImageWidth = 0;
                        int nImageHeight = 0;
                        uint ulMemoryToAllocate = 0;
                        
                        // The engine fills in the width, the height and the byte count needed for
                        // the decoded image; these size the next buffer and are passed on to
                        // ScanImage.
                        bool bIsValid = IAViSInterOp.CSharpInterOp.CheckIfImageIsValid(pnFileBuffer, (uint)fileSize, ref nImageWidth, ref nImageHeight, ref ulMemoryToAllocate);
                        if (true == bIsValid)
                        {
                            // One byte more than the engine asked for is allocated, while only
                            // ulMemoryToAllocate is reported as the buffer length.
                            IntPtr pnImageBuffer = Marshal.AllocHGlobal((int)ulMemoryToAllocate+1);
                            int drets = IAViSInterOp.CSharpInterOp.DecodeImageIntoBGRBuffer(pnFileBuffer, (uint)fileSize, pnImageBuffer, (long)ulMemoryToAllocate);
                            // Only a return of exactly 1 counts as a successful decode.
                            if (1 == drets)
                            {
                                //Scaning
                                //Adding categories to scanagainst
                                string allCategoriestoScanFor = String.Join(",", categories.Select(c=>c.Code).ToList<int>());
                                int countList = categories.Count;

                                //Allocating one float per category for recieving scores
                                float[] fScores = new float[countList];
                                // Four bytes per float with one slot per requested category, so 5
                                // categories give 20 bytes.
                                IntPtr pnScores = Marshal.AllocHGlobal(countList * 4);
                                float fThresHold = Threshold;
                                //Do the scanning
                                string detector_results = IAViSInterOp.CSharpInterOp.ScanImage(pnImageBuffer, ulMemoryToAllocate, nImageWidth, nImageHeight, allCategoriestoScanFor, pnScores, fThresHold);
                                result = parseScanResult(detector_results, categories);
                                //Marsalling scores
                                Marshal.Copy(pnScores, fScores, 0, countList);
                                //Deallocating memory for scores
                                Marshal.FreeHGlobal(pnScores);
                            }
                            Marshal.FreeHGlobal(pnImageBuffer);
                        }
                        Marshal.FreeHGlobal(pnFileBuffer);
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Each scan_result element is a JSON object whose property names are category names. A
        /// property is kept only if a category with that exact Name is in the list, and the Code
        /// comes from that list, not the JSON. For example, the object {"x":"0.8"} with category
        /// x/12 gives Name x, Code 12, value 0.8.
        /// </summary>
        private GXKIAScanResult parseScanResult(string jsonData, List<GXKIACategory> categories)
        {
            GXKIAScanResult resReturn = new GXKIAScanResult();
            resReturn.scan_result = new List<GXKIACategoryResult>();
            IAScanResult result = JsonConvert.DeserializeObject<IAScanResult>(jsonData);

            resReturn.error_code = result.error_code;
            resReturn.img_height = result.img_height;
            resReturn.img_width = result.img_width;
            // The comparison ignores case; any other string leaves result at its default of false.
            if ("true" == result.result.ToLower())
                resReturn.result = true;

            foreach (var scanCategory in result.scan_result)
            {
                JObject o = JObject.Parse(scanCategory.ToString());
                foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> property in o)
                {
                    // Find returns the first match, so when names repeat in the list the earliest
                    // entry wins.
                    GXKIACategory item = categories.Find(s => s.Name == property.Key);
                    if(null!=item)
                    {
                        GXKIACategoryResult resItem = new GXKIACategoryResult();
                        resItem.Name = item.Name;
                        resItem.Code = item.Code;
                        float fCon=0;
                        // A value that does not parse leaves fCon at 0, so the category is still
                        // added, with a score of 0.
                        Single.TryParse(property.Value.ToString(), out fCon);
                        resItem.value = fCon;
                        resReturn.scan_result.Add(resItem);
                    }
                }
            }

            return resReturn;
        }
    }

    /// <summary>
    /// parseScanResult matches Name against JSON property keys, and fnScanFile sends Code to the
    /// engine as a category to scan for.
    /// </summary>
    public class GXKIACategory
    {
        public string Name { get; set; }
        public int Code { get; set; }
    }

    public class GXKIACategoryResult : GXKIACategory
    {
        public float value { get; set; }
    }

    public class GXKIAScanResult
    {
        public List<GXKIACategoryResult> scan_result { get; set; }
        public int img_width { get; set; }
        public int img_height { get; set; }
        public string error_code { get; set; }
        public bool result { get; set; }
    }

    /// <summary>
    /// Raw shape of the engine's JSON: result stays a string, and scan_result elements stay untyped
    /// so parseScanResult can re-read them as objects.
    /// </summary>
    class IAScanResult
    {
        public object[] scan_result { get; set; }
        public int img_width { get; set; }
        public int img_height { get; set; }
        public string error_code { get; set; }
        public string result { get; set; }
    }
}
