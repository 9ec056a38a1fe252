/*
 * Routes a command and its parameter string to a context object chosen by a case-insensitive
 * object name, and returns that context's result. fnExecute returns a JSON string, while
 * fnExecuteEx returns the ReturnObject itself and handles fewer object names. Both methods catch
 * any exception, log it through KHelper, and return a failed ReturnObject that carries the
 * exception text.
 */
using System;
using MongoDB.Driver;
using CollabService;
using Newtonsoft.Json;
using KHelperFunctions;
using System.Reflection;


namespace CollaborationDataManager.CollabService
{
    public class API
    {
        /// <summary>
        /// Every outcome is a serialized ReturnObject string. Because of ToLower, "Group" and
        /// "GROUP" both reach GroupContext. An unknown name returns a failure with "Invalid object
        /// name".
        /// </summary>
        public static string fnExecute(string strObjectName, string strCommand, string strParameters, MongoClientSettings settings = null)
        {
            try
            {

                // A null strObjectName throws here inside the try. The caller then gets the
                // exception-failure JSON instead of an exception.
                switch (strObjectName.ToLower())
                {
                    case "group":
                        return (new GroupContext().fnExecuteCommand(strCommand, strParameters, settings));
                    case "file":
                        return (new FileContext().fnExecuteCommand(strCommand, strParameters, settings));
                    case "audit":
                        // The audit, settings and profile contexts here are called without the
                        // MongoClientSettings argument.
                        return (new AuditContext().fnExecuteCommand(strCommand, strParameters));
                    case "settings":
                        return (new SettingContext().fnExecuteCommand(strCommand, strParameters));
                    case "profile":
                        return (new ProfileContext().fnExecuteCommand(strCommand, strParameters));
                    default:
                        return (JsonConvert.SerializeObject(new ReturnObject(false, "Invalid object name", null)));
                }
            }
            catch (Exception ex)
            {
                // The parameter string is logged with the exception so the failing request can be
                // seen.
                KHelper.fnCaptureExceptionToLogs("fnExecute", "Application", MethodInfo.GetCurrentMethod().ToString(), ex, strParameters, "");
                return (JsonConvert.SerializeObject(new ReturnObject(false, "Exception at server: " + ex.ToString(), null)));
            }
        }

        /// <summary>
        /// Returns the ReturnObject without serializing it. Only "file", "group" and "audit" are
        /// handled, so "settings" and "profile" fall through to the invalid-name failure.
        /// </summary>
        public static ReturnObject fnExecuteEx(string strObjectName, string strCommand, string strParameters, MongoClientSettings settings = null)
        {
            ReturnObject objectReturn = null;
            try
            {
                switch (strObjectName.ToLower())
                {
                    case "file":
                        objectReturn = new FileContext().fnExecuteCommandEx(strCommand, strParameters, settings);
                        break;
                    case "group":
                        objectReturn = new GroupContext().fnExecuteCommandEx(strCommand, strParameters, settings);
                        break;
                    case "audit":
                        objectReturn = new AuditContext().fnExecuteCommandEx(strCommand, strParameters, settings);
                        break;
                    default:
                        objectReturn = (new ReturnObject(false, "Invalid object name", null));
                        break;
                }
                return objectReturn;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("fnExecute", "Application", MethodInfo.GetCurrentMethod().ToString(), ex, strParameters, "");
                objectReturn = (new ReturnObject(false, "Exception at server: " + ex.ToString(), null));
                return objectReturn;
            }
        }
    }
}
