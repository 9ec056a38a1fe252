/*
 * Converts strings to and from gzip-compressed data, which is mostly carried as Base64 text. The
 * compress methods encode the text (UTF-8 by default) and write it through a GZipStream into a
 * MemoryStream. They close the gzip stream before reading the buffer, and they return either
 * Base64 text or raw bytes. The decompress methods reverse this from Base64 input and read the
 * inflated stream in 1024-byte chunks. The methods keep no state and never call each other, so the
 * caller must pair a compressor with a matching decompressor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace KHelperFunctions
{
    public class KZip
    {
        /// <summary>
        /// Create a QuateFen Accelerator String using Compression , Base64 encoding for passing to the activator.
        /// </summary>
        /// <param name="strSemicolonSeparatedEmails"></param>
        /// <returns></returns>
        public static string fnCreateGWAString(string strSemicolonSeparatedEmails, Encoding Encoding = null)
        {
            // A null input returns null here, while fnCompressStringData does the same encoding
            // but passes null on to GetBytes, which throws.
            if (strSemicolonSeparatedEmails == null)
            {
                return null;
            }
            string strData = strSemicolonSeparatedEmails;
            Encoding = Encoding ?? UTF8Encoding.UTF8;
            byte[] cBytes = Encoding.GetBytes(strData);
            MemoryStream ms = new MemoryStream();
            GZipStream gzStream = new GZipStream(ms, CompressionMode.Compress);
            gzStream.Write(cBytes, 0, cBytes.Length);
            // The close has to come before ToArray, because GZipStream writes its last compressed
            // block and its footer only when closed, and MemoryStream.ToArray still works after
            // the stream is closed.
            gzStream.Close();
            return System.Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Extracts a QuateFen Accelerator String using Compression , Base64 encoding for passing to the activator.
        /// </summary>
        /// <param name="strData"></param>
        /// <returns></returns>
        public static string fnExtractGWAString(string strData)
        {
            bool bExceptionThrown = false;
            byte[] returnBytes = null;
            try
            {
                returnBytes = Convert.FromBase64String(strData);
            }
            catch (Exception)
            {
                bExceptionThrown = true;
            }
            // This runs only when the first decode failed: each '+' becomes a space and decoding
            // is tried once more. If that attempt also throws, the exception is swallowed and
            // returnBytes stays null, so the copy below throws a NullReferenceException. A null
            // strData ends earlier, at the Replace call.
            if (bExceptionThrown)
            {
                strData = strData.Replace("+", " ");
                try
                {
                    returnBytes = Convert.FromBase64String(strData);
                }
                catch (Exception)
                {
                }
            }
            byte[] bytes = new byte[returnBytes.Length];
            int counter = 0;
            // Casting each byte to char and back keeps its value, since 0–255 fits both types, so
            // bytes ends up as an identical copy of returnBytes.
            foreach (byte b in returnBytes)
            {
                char c = (char)b;
                bytes[counter++] = (byte)c;
            }
            MemoryStream ms = new MemoryStream(bytes);
            GZipStream gzStream = new GZipStream(ms, CompressionMode.Decompress);
            bytes = new byte[1024];
            StringBuilder strBuilder = new StringBuilder();
            int intReadBytes;
            // Read returns 0 only at the end of the inflated data, and in each chunk only the
            // first intReadBytes entries hold valid data.
            while ((intReadBytes = gzStream.Read(bytes, 0, bytes.Length)) != 0)
            {
                for (int i = 0; i < intReadBytes; i++)
                {
                    // Each byte becomes the char with the same code (0–255). ASCII text comes back
                    // exactly, but multi-byte UTF-8 is split: "é", compressed as 0xC3 0xA9,
                    // returns as the two chars "Ã©".
                    strBuilder.Append((char)bytes[i]);
                }
            }
            // The gzip stream was created without leaveOpen, so closing it also closes ms.
            gzStream.Close();
            ms.Close();
            gzStream.Dispose();
            ms.Dispose();
            return strBuilder.ToString();
        }

        /// <summary>
        /// Convert a Base64 String to a normal String.
        /// </summary>
        /// <param name="strData"></param>
        /// <returns></returns>
        public static string fnConvertFromBase64(string strData)
        {
            // The bytes are decoded as ASCII, so any byte above 0x7F becomes '?', and no
            // decompression is done.
            byte[] returnBytes = Convert.FromBase64String(strData);
            return Encoding.ASCII.GetString(returnBytes);
        }

        /// <summary>
        /// Compress a String Data to a Base64 String.
        /// </summary>
        /// <param name="strData"></param>
        /// <returns></returns>
        public static string fnCompressStringData(string strData, System.Text.Encoding Encoding = null)
        {
            // For the same text and encoding this gives the same output as fnCreateGWAString.
            Encoding = Encoding ?? UTF8Encoding.UTF8;
            byte[] cBytes = Encoding.GetBytes(strData);
            MemoryStream ms = new MemoryStream();
            GZipStream gzStream = new GZipStream(ms, CompressionMode.Compress);
            gzStream.Write(cBytes, 0, cBytes.Length);
            gzStream.Close();
            return System.Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Compress a String Data to a byte array.
        /// </summary>
        /// <param name="strData"></param>
        /// <returns></returns>
        public static byte[] fnCompressStringDataToBytes(string strData, System.Text.Encoding Encoding = null)
        {
            Encoding = Encoding ?? UTF8Encoding.UTF8;
            byte[] cBytes = Encoding.GetBytes(strData);
            MemoryStream ms = new MemoryStream();
            GZipStream gzStream = new GZipStream(ms, CompressionMode.Compress);
            gzStream.Write(cBytes, 0, cBytes.Length);
            gzStream.Close();
            // This returns the raw gzip bytes without Base64, so the result cannot go to
            // fnDecompressStringData, which expects Base64 text.
            return ms.ToArray();
        }

        /// <summary>
        /// Decompress a String which was compressed using the similar Compression method above.
        /// </summary>
        /// <param name="strData"></param>
        /// <returns></returns>
        public static string fnDecompressStringData(string strData)
        {
            // It accepts output from fnCompressStringData or fnCreateGWAString, but unlike
            // fnExtractGWAString it has no retry, so malformed Base64 throws FormatException to
            // the caller.
            byte[] returnBytes = Convert.FromBase64String(strData);
            byte[] bytes = new byte[returnBytes.Length];
            int counter = 0;
            foreach (byte b in returnBytes)
            {
                char c = (char)b;
                bytes[counter++] = (byte)c;
            }
            MemoryStream ms = new MemoryStream(bytes);
            GZipStream gzStream = new GZipStream(ms, CompressionMode.Decompress);
            bytes = new byte[1024];
            StringBuilder strBuilder = new StringBuilder();
            int intReadBytes;
            while ((intReadBytes = gzStream.Read(bytes, 0, bytes.Length)) != 0)
            {
                for (int i = 0; i < intReadBytes; i++)
                {
                    strBuilder.Append((char)bytes[i]);
                }
            }
            gzStream.Close();
            ms.Close();
            gzStream.Dispose();
            ms.Dispose();
            return strBuilder.ToString();
        }

        /// <summary>
        /// Decompress a String which was compressed using the similar Compression method above. ()
        /// Assumes String  was compressed using UTF8 encoding. Return string in UTF8 encoding.
        /// </summary>
        /// <param name="strData"></param>
        /// <returns></returns>
        public static string fnDecompressStringDataUTF8(string strData)
        {
            byte[] returnBytes = Convert.FromBase64String(strData);
            byte[] bytes = new byte[returnBytes.Length];
            int counter = 0;
            foreach (byte b in returnBytes)
            {
                char c = (char)b;
                bytes[counter++] = (byte)c;
            }
            MemoryStream ms = new MemoryStream(bytes);
            GZipStream gzStream = new GZipStream(ms, CompressionMode.Decompress);
            bytes = new byte[1024];
            // The bytes are gathered first and decoded once at the end, so a UTF-8 character split
            // across two 1024-byte reads is still decoded whole, and "é" comes back as "é".
            var ListOfBytes = new List<byte>();
            int intReadBytes;
            while ((intReadBytes = gzStream.Read(bytes, 0, bytes.Length)) != 0)
            {
                for (int i = 0; i < intReadBytes; i++)
                {
                    ListOfBytes.Add(bytes[i]);
                }
            }
            gzStream.Close();
            ms.Close();
            gzStream.Dispose();
            ms.Dispose();
            var ArrayUtf8 = ListOfBytes.ToArray();
            // The decoding is always UTF-8, whatever encoding was passed when the text was
            // compressed.
            var str = System.Text.Encoding.UTF8.GetString(ArrayUtf8);
            return str;
        }
    }
}
