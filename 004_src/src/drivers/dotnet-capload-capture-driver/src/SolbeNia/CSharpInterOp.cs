using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace IAViSInterOp
{
    class CSharpInterOp
    {
        private const string BASE_PATH = "";
        private const string DLL_PATH = "IAViSEngine.dll";
        private const string READER_DLL_PATH = "IAImageReader.dll";

        #region Inter Op with IAViSEngine.dll
        /// <summary>
        /// Its the responsibility of the Library User to call this function before any other function call to the library.
        /// Calling Module should ensure that no other call being made to the library when this function is called.
        /// This function initializes the library and allocates required resurces.
        /// This funciton internally load the ONNX models the categories it supports and creates an instance for each.
        /// 
        /// Dependency Note: This function doesn't work when calling from binary allocated EX:IIS etc.
        /// </summary>
        /// <returns>negative in case of error</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitializeIAViSEngine();

        /// <summary>
        /// Its the responsibility of the Library User to call this function after there is no other call into library. 
        /// Calling Module should ensure that no other call being made to the library when this function is called
        /// It does ONNX release and de allocates all the memory.
        /// After this function call it is not possible to call into library again. Make sure that you really do not need the 
        /// library functionality anymore
        /// </summary>
        /// <param name="nCategoryID">Accepts a float pointer where the stored values are the category ID's the respective 
        ///     <para>returns 1 on Success negative number on Failure </para>
        /// </param>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeInitializeIAViSEngine(int nCategoryID);

        /// <summary>
        /// This API returns the Version of the Library
        /// </summary>
        /// <returns>Returns the version as as Pointer to string character buffer. In the format for Array of chars.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetIAViSEngineVersion();

        /// <summary>
        /// This API returns details of the detection engine resources.
        /// </summary>
        /// <returns>Returns the resource details as Pointer to string character buffer. In the format for Array of chars.</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetIAViSResourcesDetails();

        /// <summary>
        /// This API returns the supported categories by the Library.
        /// </summary>
        /// <param name="arrCategoryStrings">
        ///     The pointer to array of Category Strings to return.
        ///     <para>This should be allocated with memory sufficient to hold Max Number of categories(10) curretnly</para>
        ///     <para>So the memory should be 10 times the memory of maximum category character size </para>
        ///     <para>The memory should be allocated by the application using the library</para>
        /// </param>
        /// <returns> The number of categories populated on success. Negative number on failure</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetIAViSCategories(ref IntPtr arrCategoryStrings);


        /// <summary>
        /// This API Sets the resource directory from where the resources for the eninge are loaded from
        /// </summary>
        /// <param name="strResourceDirectory">The Full Path Name to the resource directory</param>
        /// <returns>Returns 1 on Success 0 on Fail</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetIAViSResourceDirectory(string strResourceDirectory);


        /// <summary>
        /// This function does the image recognition. It takes the an image and returns the information about where the 
        /// categories are found and the corresponding scores for the same.
        /// Image Is of type BRG
        /// </summary>
        /// <param name="pucDecodedBGRImage">  The pointer to decoded BRG buffer </param>
        /// <param name="ulMemoryToAllocate"> The size of  the image buffer</param>
        /// <param name="nWidth">Image width</param>
        /// <param name="nHeight">Image height</param>
        /// <param name="strCategoryIDsToScanFor">String of categories seperated by commans. example: person,bike,vehicle</param>
        /// <param name="pfScores"> The pointer to float corresponding to the number of categories sent in CategoryIDsToScanFor</param>
        /// <param name="fTextCutOffValue">Score below this value will not be returned. Pass 0.5 to return everything. Keep it between 0 and 1 all the time </param>
        /// <returns> Returns the Json Text Output of the Detections. NULL on Failure</returns>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern string ScanImage(IntPtr pucDecodedBGRImage, uint ulMemoryToAllocate, int nWidth, int nHeight, string strCategoryIDsToScanFor, IntPtr pfScores, float fTextCutOffValue);
        #endregion



        #region Inter Op with IAImageReader.dll
        /// <summary>
        /// Chcks wether the buffer passed is a valid Image buffer or not
        /// </summary>
        /// <param name="pucImageFileBuffer">Ptr to Uint8 Buffer containing the entire image file</param>
        /// <param name="fileSize">Size of the buffer</param>
        /// <param name="ulMemoryToAllocate">Memory Size to be allocated in bytes for decoded Image</param>
        /// <returns>true on success false if the image is invalid</returns>
        [DllImport(READER_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CheckIfImageIsValid(IntPtr pucImageFileBuffer, uint fileSize, ref int nWidth, ref int nHeight, ref uint ulMemoryToAllocate);

        /// <summary>
        /// Decodes an image buffer into BGR Linear buffer
        /// </summary>
        /// <param name="pucImageFileBuffer">Ptr to Uint8 Buffer containing the entire image file</param>
        /// <param name="fileSize">Size of the buffer</param>
        /// <param name="pucDecodedBGRImage">Ptr to Uint8 out buffer The out buffer</param>
        /// <param name="ulMemoryToAllocate">Memory Size to be allocated in bytes for decoded Image</param>
        /// <returns>1 on Success</returns>
        [DllImport(READER_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DecodeImageIntoBGRBuffer(IntPtr pucImageFileBuffer, uint fileSize, IntPtr pucDecodedBGRImage, long ulMemoryToAllocate);
        #endregion


        /// <summary>
        /// This API returns the supported categories by the Library.
        /// </summary>
        /// <returns> Returns a list of supported categories </returns>
        public static string[] getIAViSCategories()
        {
            IntPtr arrCategoryStrings = new IntPtr();
            
            int noOfCatetories = GetIAViSCategories(ref arrCategoryStrings);
            IntPtr[] itempPointer = new IntPtr[noOfCatetories];
            string[] catStringArray = new string[noOfCatetories];

            Marshal.Copy(arrCategoryStrings, itempPointer, 0, noOfCatetories);

            for (int counter = 0; counter < noOfCatetories; counter++)
            {
                String strB = Marshal.PtrToStringAnsi(itempPointer[counter]);
                catStringArray[counter] = strB.Substring(0, strB.IndexOf("\t"));
                Marshal.FreeCoTaskMem(itempPointer[counter]);
            }
            Marshal.FreeCoTaskMem(arrCategoryStrings);
            return catStringArray;
        }


        /// <summary>
        /// This API returns the supported categories by the Library.
        /// </summary>
        public static List<SolbeNia.GXKIACategory> fnGetIAViSCategories()
        {
            List<SolbeNia.GXKIACategory> catList = new List<SolbeNia.GXKIACategory>();
            IntPtr arrCategoryStrings = new IntPtr();

            int noOfCatetories = GetIAViSCategories(ref arrCategoryStrings);
            IntPtr[] itempPointer = new IntPtr[noOfCatetories];

            Marshal.Copy(arrCategoryStrings, itempPointer, 0, noOfCatetories);

            for (int counter = 0; counter < noOfCatetories; counter++)
            {
                String strB = Marshal.PtrToStringAnsi(itempPointer[counter]);
                string[] catSplit = strB.Split('\t');
                SolbeNia.GXKIACategory cItem = new SolbeNia.GXKIACategory();
                cItem.Name = catSplit[1];
                int code;
                Int32.TryParse(catSplit[0],out code);
                cItem.Code = code;
                catList.Add(cItem);
                Marshal.FreeCoTaskMem(itempPointer[counter]);
            }
            Marshal.FreeCoTaskMem(arrCategoryStrings);
            return catList;
        }
    }
}
