using GXK;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace KHelperFunctions
{
    public static class KValidation
    {
        public const string EmailStandard = @"^['a-zA-Z0-9._-]+@([a-zA-Z0-9.-]+\.)+[a-zA-Z0-9.-]{2,40}$";

        /// <summary>
        /// Validates Email Addresses
        /// </summary>
        /// <param name="strEmail"></param>
        /// <returns>true if validation succeeds, false if fails</returns>
        public static bool ValidateEmail(string strEmail)
        {
            bool isvalidEmail = true;
            if (strEmail != null)
            {
                isvalidEmail = Regex.IsMatch(strEmail, EmailStandard);
            }
            else
            {
                isvalidEmail = false;
            }
            return isvalidEmail;
        }

        /// <summary>
        /// Validates QuateFenAdmin key
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns>true if validation succeeds, false if fails</returns>
        public static bool ValidateRSAKeyXML(string strKey)
        {
            bool isValidRSAKeyXML = false;
            try
            {
                if (!String.IsNullOrEmpty(strKey))
                {
                    RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                    rsaCryptoServiceProvider.FromXmlString(strKey);
                    isValidRSAKeyXML = true;
                }
                else
                {
                    isValidRSAKeyXML = false;
                }
            }
            catch (Exception)
            {
                isValidRSAKeyXML = false;
            }
            return isValidRSAKeyXML;
        }

        /// <summary>
        /// Validate QuateFenAdmin GXK File
        /// </summary>
        /// <param name="strFilePath"></param>
        /// <returns></returns>
        public static bool ValidateGXKFile(string strFilePath)
        {
            bool bIsValid = false;
            try
            {
                GXKFile gxkFile = new GXKFile();
                int intReturnValue = gxkFile.fnLoadGXK(strFilePath);
                if (intReturnValue == 0)
                {
                    bIsValid = true;
                }
            }
            catch (Exception)
            {

            }
            return bIsValid;
        }

        /// <summary>
        /// Validate QuateFenAdmin GXK file
        /// </summary>
        /// <param name="strGXK"></param>
        /// <returns></returns>
        public static bool ValidateGXK(string strGXK)
        {
            bool bIsValid = false;
            try
            {
                GXKFile gxkFile = new GXKFile();
                gxkFile.InputData = Convert.FromBase64String(strGXK);
                int intReturnValue = gxkFile.fnLoadGXKFromBuffer();
                if (intReturnValue == 0)
                {
                    bIsValid = true;
                }
            }
            catch (Exception)
            {

            }
            return bIsValid;
        }

        /// <summary>
        /// Validate QuateFenAdmin GXK file
        /// </summary>
        /// <param name="arrGxkBytes"></param>
        /// <returns></returns>
        public static bool ValidateGXK(byte[] arrGxkBytes)
        {
            bool bIsValid = false;
            try
            {
                GXKFile gxkFile = new GXKFile();
                gxkFile.InputData = arrGxkBytes;
                int intReturnValue = gxkFile.fnLoadGXKFromBuffer();
                if (intReturnValue == 0)
                {
                    bIsValid = true;
                }
            }
            catch (Exception)
            {

            }
            return bIsValid;
        }

        /// <summary>
        /// Validate a string to see if it is a valid JSON Object. (Will not validate JSON arrays
        /// </summary>
        /// <param name="strJson"></param>
        /// <returns></returns>
        public static bool ValidateJson(string strJson)
        {
            JObject jObject;
            return ValidateJsonAndReturn(strJson, out jObject);
        }

        /// <summary>
        /// Validate a JSON string if it is a JSON  Array
        /// </summary>
        /// <param name="strJson"></param>
        /// <returns></returns>
        public static bool ValidateJsonArray(string strJson)
        {
            JArray jArray;
            return ValidateJsonArrayAndReturn(strJson, out jArray);
        }

        /// <summary>
        /// Validate a JSON string and return a JSON Object
        /// </summary>
        /// <param name="strJson"></param>
        /// <param name="jObject"></param>
        /// <returns></returns>
        public static bool ValidateJsonAndReturn(string strJson, out JObject jObject)
        {
            bool bIsValid = false;
            jObject = null;
            try
            {
                jObject = JObject.Parse(strJson);
                bIsValid = true;
            }
            catch (Exception)
            {

            }
            return bIsValid;
        }

        public static bool ValidateJsonArrayAndReturn(string strJson, out JArray jArray)
        {
            bool bIsValid = false;
            jArray = null;
            try
            {
                jArray = JArray.Parse(strJson);
                bIsValid = true;
            }
            catch (Exception)
            {

            }
            return bIsValid;
        }
    }
}
