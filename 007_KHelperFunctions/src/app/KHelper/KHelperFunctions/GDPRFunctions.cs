/*
 * Keeps GDPR records as XML and edits them in place. Some records are files: a user list and a
 * custom-field list in the given folder, and a file list, notes and requests under a subfolder
 * named by email. Company lists are kept per email in the metadata column of the MySQL table
 * gdpr_user_company_info, and a few read-only queries list group memberships. Each file method
 * reads the text, passes it through KSecure.SymmIOS.Decrypt and edits an XmlDocument. It then
 * saves plain XML with XmlDocument.Save and hands the path to KHelper.EncryptFileData. The company
 * methods run the same decrypt, edit and encrypt cycle on UTF-8 bytes held in a blob column. Paths
 * built from an email go through CombineWithinFolder, which throws when the result would leave the
 * given folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Web;
using MySql.Data.MySqlClient;
using System.Data;
using Newtonsoft.Json;

namespace KHelperFunctions
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share no in-memory state. The XML files
    /// and table rows are the only state carried between calls, and every method reads them fresh
    /// from disk or the database on each call.
    /// </summary>
    public class GDPRFunctions
    {

        #region GDPR Users Functions
        /// <summary>
        /// Method to get the list of All GDPR users
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllIdentities(string GdprFolderPath, out string strerror)
        {
            // Returns the decrypted text of GdprUsers.xml without parsing it. The result stays
            // empty when the file is missing, when Decrypt returns false, or when an exception is
            // thrown. Only the first two cases set strerror, so a caller has to look at both the
            // returned text and strerror to tell an empty list from a failure.
            string strData = string.Empty;
            strerror = string.Empty;
            try
            {
                // The user list always lives directly in GdprFolderPath under the fixed name
                // GdprUsers.xml. SaveuserInfoToGdprUserXml, UpdateUser and DeleteUser build the
                // same path, so all four methods work on one file.
                string sfilename = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    // Decrypt signals success through its boolean result and hands back the plain
                    // text through the out parameter. On false, sdecData is not used and only
                    // strerror carries the reason.
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        strerror = "Unable to decrypt the file: " + sfilename;
                    }
                    else
                    {
                        strData = sdecData;
                    }
                }
                else { strerror = "Can not list the documents , file: " + sfilename + " does not exists"; }
            }
            catch(Exception ex)
            { 
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            // The catch only logs, so after an exception this returns an empty string with
            // strerror also empty.
            return strData;
        }


        /// <summary>
        /// Method to create user info in GDPR user list
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="name"></param>
        /// <param name="groupname"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool SaveuserInfoToGdprUserXml(string emailid, string name,string groupname, string GdprFolderPath, out string strerror)
        {
            // Adds one user element to GdprUsers.xml, or creates the file holding just that user.
            // It returns true only after a save has been made. Every path builds the same child
            // order: email, name, createdon, updatedon (a copy of createdon) and group. A
            // case-insensitive email match returns false with "User already Exists" and writes
            // nothing. A thrown exception returns false with its message in strerror.
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                string sfilename = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                // The existence test picks between editing the current document and building a new
                // one in the final else branch.
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    // When decryption fails, only a log entry is written. The method returns false
                    // with strerror left empty and the file untouched.
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        // The test is on the encrypted text. When the file exists but is empty,
                        // doc is left with no root element. The user query below then finds
                        // nothing, which routes control to the branch that builds a new userlist
                        // root.
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        // Three cases follow from this query. If user elements exist, the method
                        // checks for a duplicate and then appends. If the file was empty, it
                        // builds the whole document. If the userlist root has no users, it appends
                        // under that root.
                        XmlNodeList nodeList = doc.SelectNodes("/userlist/user");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            //Node itself
                            foreach (XmlNode list in nodeList)
                            {
                                XmlNode node = list.SelectSingleNode("email");
                                if (node != null)
                                {
                                    // Emails are compared ordinally while ignoring case, so "ABC"
                                    // and "abc" count as the same user. Any casing difference
                                    // therefore still triggers the duplicate error.
                                    if (node.InnerText.Equals(emailid, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "User already Exists";
                                        // Returning here happens before any write, so the file
                                        // keeps its current content and bflag is still false.
                                        return bflag;
                                    }
                                }
                            }
                            XmlNode nodeUser = doc.CreateNode(XmlNodeType.Element, "user", null);

                            XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "email", null);
                            nodeUserEmail.InnerText = emailid;
                            XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "name", null);
                            nodeUserName.InnerText = name;
                            XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            // The format yyyy/MM/dd HH:mm:ss gives a fixed 19-character,
                            // zero-padded, 24-hour stamp. Because of this, comparing two stamps as
                            // text orders them in time.
                            nodeUserCreatedOn.InnerText = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode nodeUserGroup = doc.CreateNode(XmlNodeType.Element, "group", null);
                            nodeUserGroup.InnerText = groupname;

                            nodeUser.AppendChild(nodeUserEmail);
                            nodeUser.AppendChild(nodeUserName);
                            nodeUser.AppendChild(nodeUserCreatedOn);

                            XmlNode nodeUserUpdatedOn = doc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            // updatedon starts as an exact copy of createdon, so a fresh entry
                            // reads as never changed until UpdateUser rewrites it.
                            nodeUserUpdatedOn.InnerText = nodeUserCreatedOn.InnerText;
                            nodeUser.AppendChild(nodeUserUpdatedOn);

                            nodeUser.AppendChild(nodeUserGroup);
                            XmlNode root = doc.SelectSingleNode("/userlist");
                            XmlNode newRoot = doc.SelectSingleNode("/userlist");
                            // The new user goes after all existing ones, so the list keeps
                            // insertion order.
                            newRoot.AppendChild(nodeUser);
                            doc.ReplaceChild(newRoot, root);
                            // Save writes the updated plain XML first. EncryptFileData receives
                            // the path only afterwards, so it works on the content that now
                            // includes the new user.
                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);

                            bflag = true;
                        }
                        else if (string.IsNullOrEmpty(sEncData)) // no file exists
                        {
                            // This branch is reached when the file exists but holds no text. The
                            // document has no root yet, so a userlist element is created and
                            // attached to doc as its root.
                            XmlNode userList = doc.CreateNode(XmlNodeType.Element, "userlist", null);
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "user", null);

                            XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "email", null);
                            nodeUserEmail.InnerText = emailid;
                            XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "name", null);
                            nodeUserName.InnerText = name;
                            XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            XmlNode nodeUserGroup = doc.CreateNode(XmlNodeType.Element, "group", null);

                            nodeUserCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            nodeUserGroup.InnerText = groupname;

                            Newnode.AppendChild(nodeUserEmail);
                            Newnode.AppendChild(nodeUserName);
                            Newnode.AppendChild(nodeUserCreatedOn);
                            XmlNode nodeUserUpdatedOn = doc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            nodeUserUpdatedOn.InnerText = nodeUserCreatedOn.InnerText;
                            Newnode.AppendChild(nodeUserUpdatedOn);
                            Newnode.AppendChild(nodeUserGroup);

                            userList.AppendChild(Newnode);
                            // AppendChild on the document itself makes userlist the single root
                            // element that the /userlist XPath expressions in the other methods
                            // expect.
                            doc.AppendChild(userList);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                        else
                        {
                            // This branch is reached when the decrypted XML has text but no
                            // /userlist/user elements. One example is a bare userlist root left
                            // after DeleteUser removed the last user. No duplicate check is needed
                            // because there are no emails to compare against.
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "user", null);
                            XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "email", null);
                            nodeUserEmail.InnerText = emailid;
                            XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "name", null);
                            nodeUserName.InnerText = name;
                            XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            XmlNode nodeUserGroup = doc.CreateNode(XmlNodeType.Element, "group", null);

                            nodeUserCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            nodeUserGroup.InnerText = groupname;

                            Newnode.AppendChild(nodeUserEmail);
                            Newnode.AppendChild(nodeUserName);
                            Newnode.AppendChild(nodeUserCreatedOn);
                            XmlNode nodeUserUpdatedOn = doc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            nodeUserUpdatedOn.InnerText = nodeUserCreatedOn.InnerText;
                            Newnode.AppendChild(nodeUserUpdatedOn);
                            Newnode.AppendChild(nodeUserGroup);
                            // If the decrypted root is not named userlist, this lookup returns
                            // null. The AppendChild call below then throws, and the catch puts the
                            // exception message in strerror.
                            XmlNode root = doc.SelectSingleNode("/userlist");
                            XmlNode newRoot = doc.SelectSingleNode("/userlist");
                            newRoot.AppendChild(Newnode);
                            doc.ReplaceChild(newRoot, root);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                    }
                }
                else
                {
                    // No file exists yet, so a fresh document with a userlist root is built. Save
                    // does not create directories, so GdprFolderPath must already exist or the
                    // call throws into the catch.
                    XmlDocument doc = new XmlDocument();
                    XmlNode userList = doc.CreateNode(XmlNodeType.Element, "userlist", null);
                    XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "user", null);

                    XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "email", null);
                    nodeUserEmail.InnerText = emailid;
                    XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "name", null);
                    nodeUserName.InnerText = name;
                    XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                    XmlNode nodeUserGroup = doc.CreateNode(XmlNodeType.Element, "group", null);
                    nodeUserCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    nodeUserGroup.InnerText = groupname;

                    Newnode.AppendChild(nodeUserEmail);
                    Newnode.AppendChild(nodeUserName);
                    Newnode.AppendChild(nodeUserCreatedOn);
                    XmlNode nodeUserUpdatedOn = doc.CreateNode(XmlNodeType.Element, "updatedon", null);
                    nodeUserUpdatedOn.InnerText = nodeUserCreatedOn.InnerText;
                    Newnode.AppendChild(nodeUserUpdatedOn);
                    Newnode.AppendChild(nodeUserGroup);

                    userList.AppendChild(Newnode);
                    doc.AppendChild(userList);
                    doc.Save(sfilename);
                    KHelperFunctions.KHelper.EncryptFileData(sfilename);
                    bflag = true;
                }
            }
            catch (Exception se)
            {
                // Any exception, including a directory that does not exist or XML that cannot be
                // parsed, ends up here as a false result with the exception text in strerror.
                strerror = se.Message;
            }
            return bflag;
        }


        /// <summary>
        /// Method to update the GDPR Users
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="email"></param>
        /// <param name="name"></param>
        /// <param name="group"></param>
        /// <param name="strerror"></param>
        /// <param name="isrequestpending"></param>
        /// <returns></returns>
        public static bool UpdateUser(string GdprFolderPath, string email, string name, string group, out string strerror, bool isrequestpending)
        {
            // Finds the user whose email matches ignoring case and edits that entry in place. If
            // name and group are both non-empty and the entry has a name element, it rewrites
            // name, group and updatedon, then saves. Otherwise it sets or adds the
            // isrequestpending element and saves. It returns true once a save has happened. A
            // missing file, failed decryption, empty list or no match all return false with a
            // message.
            bool bflag = false;
            strerror = string.Empty;
            string sfilename = Path.Combine(GdprFolderPath, "GdprUsers.xml");
            try
            {
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string decryptedData = string.Empty;
                    // Decryption failure is both logged and reported. strerror names the email so
                    // the caller can show which user could not be changed.
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out decryptedData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                        strerror = "Unable to change the name of " + email;
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(decryptedData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/userlist/user");
                        // Here the empty case is told apart only by Count: a decrypted document
                        // without user elements goes to the "no such user present in the file"
                        // message.
                        if (nodeList.Count > 0)
                        {
                            bool bexist = false;
                            // The loop stops at the first match through break. Any later entries
                            // with the same email are left unchanged.
                            for(int i=0; i<nodeList.Count; i++)
                            {
                                XmlNode node = nodeList.Item(i);
                                XmlNode Newnode = nodeList.Item(i);
                                //Node itself
                                if (node.SelectSingleNode("email") != null)
                                {
                                    XmlNode root = doc.SelectSingleNode("/userlist");
                                    XmlNode newRoot = doc.SelectSingleNode("/userlist");
                                    // The match ignores case, the same way
                                    // SaveuserInfoToGdprUserXml checks for duplicates, so any
                                    // spelling accepted there can be found here.
                                    if (string.Compare(node.SelectSingleNode("email").InnerText, email, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        bexist = true;
                                        // Both name and group must be non-empty for the profile
                                        // fields to change. Passing an empty string for either
                                        // skips straight to the isrequestpending step, so a caller
                                        // can change only the flag that way.
                                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(group))
                                        {
                                            XmlNode oldnodeUserName = node.SelectSingleNode("name");
                                            XmlNode unodeUserName = node.SelectSingleNode("name");
                                            XmlNode oldnodeUserGroup = node.SelectSingleNode("group");
                                            XmlNode unodeUserGroup = node.SelectSingleNode("group");
                                            XmlNode oldnodeUserUpdatedOn = node.SelectSingleNode("updatedon");
                                            // An existing updatedon element is reused, or a new
                                            // one is created. Its text comes from
                                            // DateTime.UtcNow.ToString() without a format string,
                                            // so it follows the current culture. That differs from
                                            // the fixed yyyy/MM/dd HH:mm:ss form written when the
                                            // user was added.
                                            XmlNode newnodeUserUpdatedOn = node.SelectSingleNode("updatedon") == null ? doc.CreateNode(XmlNodeType.Element, "updatedon", null) : node.SelectSingleNode("updatedon");
                                            newnodeUserUpdatedOn.InnerText = DateTime.UtcNow.ToString();
                                            // The group element is looked up the same way as name.
                                            // If an entry has a name but no group, the group
                                            // assignment below throws and the catch reports the
                                            // exception message.
                                            if (oldnodeUserName != null) // not the first time addition
                                            {
                                                oldnodeUserName.InnerText = name;
                                                node.ReplaceChild(oldnodeUserName, unodeUserName);

                                                oldnodeUserGroup.InnerText = group;
                                                node.ReplaceChild(oldnodeUserGroup, unodeUserGroup);

                                                // updatedon is appended at the end of the user
                                                // element when it was absent, and replaced in place
                                                // when it already existed.
                                                if (oldnodeUserUpdatedOn == null)
                                                {
                                                    node.AppendChild(newnodeUserUpdatedOn);
                                                }
                                                else
                                                {
                                                    node.ReplaceChild(newnodeUserUpdatedOn, oldnodeUserUpdatedOn);
                                                }


                                                newRoot.ReplaceChild(node, Newnode);
                                                doc.ReplaceChild(newRoot, root);
                                                bflag = true;
                                                
                                                doc.Save(sfilename);
                                                KHelperFunctions.KHelper.EncryptFileData(sfilename);
                                                // Breaking here skips the isrequestpending step. On
                                                // this path a name-and-group update leaves that flag
                                                // as it was.
                                                break;
                                            }
                                            else
                                            {
                                                bflag = false;
                                                // This message is set when name and group were given
                                                // but the entry has no name element. Control still
                                                // falls through to the isrequestpending step below,
                                                // which can save and set bflag to true, leaving this
                                                // text in strerror.
                                                strerror = "Unable to change the name of the " + email;
                                            }
                                        }
                                        // will execute only when there is a request rising by the user
                                        XmlNode oldrequestpending = node.SelectSingleNode("isrequestpending");
                                        XmlNode unoderequestpending = node.SelectSingleNode("isrequestpending");
                                        if (oldrequestpending != null)
                                        {
                                            // bool.ToString() writes "True" or "False" with a
                                            // capital first letter. Code reading the flag back has
                                            // to compare against that exact text.
                                            oldrequestpending.InnerText = isrequestpending.ToString();
                                            node.ReplaceChild(oldrequestpending, unoderequestpending);

                                            newRoot.ReplaceChild(node, Newnode);
                                            doc.ReplaceChild(newRoot, root);
                                            bflag = true;
                                           
                                            doc.Save(sfilename);
                                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                                            break;
                                        }
                                        else
                                        {
                                            // The element is added when absent. This covers users
                                            // created by SaveuserInfoToGdprUserXml, which never
                                            // writes isrequestpending.
                                            XmlNode Newnode2 = doc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                            Newnode2.InnerText = isrequestpending.ToString();
                                            node.AppendChild(Newnode2);

                                            newRoot.ReplaceChild(node, Newnode);
                                            doc.ReplaceChild(newRoot, root);
                                            bflag = true;
                                           
                                            doc.Save(sfilename);
                                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                                            break;
                                        }
                                    }
                                }
                            }
                            // bexist stays false only when no user element had a matching email,
                            // so the caller gets the not-present message.
                            if(bexist==false)
                            {
                                bflag = false;
                                strerror = "Unable to change the name of  "+ email+ " as no such user present";
                            }
                        }
                        else
                        {
                            bflag = false;
                            strerror = "Unable to change the name of the "+email+" as no such user present in the file";
                        }
                    }
                }
                else
                {
                    bflag = false;
                    strerror = "Unable to change the name of the "+ email + " as file is not present";
                }
                
            }
            catch(Exception e)
            {
                strerror = e.Message;
                // Exceptions are logged with the file context, and the method returns false with
                // the exception text.
                KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                        MethodBase.GetCurrentMethod().ToString(), e, "Exception occured on updating GdprUsers.xml", "");
                bflag = false;
            }
            return bflag;
        }

        /// <summary>
        /// Method to delete the GDPR User
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="email"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool DeleteUser(string GdprFolderPath, string email, out string strerror)
        {
            // Removes the first user element whose email matches ignoring case, saves, and passes
            // the file to EncryptFileData. It returns false with a message when decryption fails
            // or no user matches. When GdprUsers.xml does not exist, it returns false with
            // strerror empty. Removing the last user leaves an empty userlist root, which
            // SaveuserInfoToGdprUserXml handles in its third branch.
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                string sfilename = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    // On decryption failure strerror uses the same "Unable to change the name"
                    // wording as UpdateUser.
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        //decryption error
                        strerror = "Unable to change the name of " + email;
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/userlist/user");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            bool bexist = false;
                            //Node itself
                            foreach (XmlNode node in nodeList)
                            {
                                if (node.SelectSingleNode("email") != null)
                                {
                                    XmlNode root = doc.SelectSingleNode("/userlist");
                                    XmlNode newRoot = doc.SelectSingleNode("/userlist");
                                    
                                    if (string.Compare(node.SelectSingleNode("email").InnerText, email, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        bexist = true;
                                        // The node is removed while the foreach is enumerating the
                                        // SelectNodes result. The break right after the save stops
                                        // the enumeration, so the changed list is not walked any
                                        // further.
                                        newRoot.RemoveChild(node);
                                        doc.ReplaceChild(newRoot, root);
                                       
                                        doc.Save(sfilename);
                                        KHelperFunctions.KHelper.EncryptFileData(sfilename);
                                        bflag = true;
                                        break;
                                    }
                                    
                                }
                            }
                            // Reached when the list had users but none matched, so only the
                            // message changes and the file is not rewritten.
                            if(bexist==false)
                            {
                                bflag = false;
                                strerror = "Unable to delete " + email + " as no such user present in the file";
                            }
                        }
                        else
                        {
                            bflag = false;
                            strerror = "Unable to delete "+ email +" as no such user present in the file";
                        }
                    }
                }
            }
            catch (Exception se)
            {
                // Exception messages are prefixed with the email, so the caller sees which
                // deletion failed.
                strerror = "Unable to delete " +email +" "+ se.Message;
            }
            
            return bflag;
        }

        #endregion

        #region GDPR Company Functions
        /// <summary>
        /// Function to delete the company or manager from GDPR List
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="managerUrl"></param>
        /// <param name="strerror"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static bool DeleteUserFromCompanyXml(string emailid, string managerUrl, out string strerror, MySqlConnection connection)
        {
            // Removes a company from a corporate's company list and writes the list back. The list
            // is stored encrypted in the metadata blob of the gdpr_user_company_info row for
            // emailid, and the row is found ignoring case. The first company whose companyurl
            // equals managerUrl, also ignoring case, is removed. The re-encrypted list is written
            // back with a new modified time. The connection must be open on entry, and the finally
            // block closes it, so the caller cannot reuse it afterwards.
            bool bflag = false;
            strerror = string.Empty;
            MySqlDataReader mySqlDataReader = null;
            string Sqlquery = "";
            try
            {
                // Lower() on both sides makes the row lookup ignore case whatever collation the
                // email column uses.
                Sqlquery = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";
                MySqlCommand mySqlCommand = new MySqlCommand(Sqlquery, connection);
                mySqlCommand.Parameters.Add("@email", MySqlDbType.VarChar).Value = emailid;
                mySqlDataReader = mySqlCommand.ExecuteReader();
                // Only the first row is read. When no row exists, the method returns false with
                // strerror empty.
                if (mySqlDataReader.Read())
                {
                    // The blob holds the encrypted text as UTF-8 bytes, the same form the UPDATE
                    // below and SaveCompanyinfotoXml write.
                    object keepmybinarydata = mySqlDataReader["metadata"];
                    string sEncData = string.Empty;
                    if (keepmybinarydata != null)
                    {
                        byte[] getbinarydata = (byte[])keepmybinarydata;
                        if (getbinarydata != null && getbinarydata.Length > 0)
                        {
                            sEncData = Encoding.UTF8.GetString(getbinarydata);
                        }
                    }
                    // The reader is closed before any further command runs. A MySqlConnection
                    // allows only one open data reader at a time, and the UPDATE below would fail
                    // while this one is still open.
                    if (mySqlDataReader != null)
                    {
                        mySqlDataReader.Close();
                        mySqlDataReader = null;
                    }
                    string sdecData = string.Empty;
                    // A failed decryption is only logged. The method returns false with an empty
                    // strerror, and the stored row is not changed.
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                        MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        // When the blob was empty, doc stays without a root and the company query
                        // finds nothing, which leads to the "no such company" message.
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/companylist/company");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            bool bfound = false;
                            //Node itself
                            foreach (XmlNode list in nodeList)
                            {
                                XmlNode node = list.SelectSingleNode("companyurl");
                                XmlNode root = doc.SelectSingleNode("/companylist");
                                XmlNode newRoot = doc.SelectSingleNode("/companylist");
                               
                                if (node != null)
                                {
                                    string companyurl = node.InnerText;
                                    // Each companyurl read is written to the info log before the
                                    // comparison, which lets a failed match be traced.
                                    KHelper.fnCaptureInfoToLogs("companyurlndInXml: " + companyurl, false, "");
                                    // Companies are matched by URL here, while
                                    // SaveCompanyinfotoXml rejects duplicates by companyname. If
                                    // two companies share a URL, only the first one listed is
                                    // removed.
                                    if (companyurl.Equals(managerUrl, StringComparison.OrdinalIgnoreCase))
                                    {
                                        bfound = true;
                                        //remove the company
                                        newRoot.RemoveChild(list);
                                        doc.ReplaceChild(newRoot, root);
                                        //save to object
                                        string Encryptedfileanddata = KSecure.SymmIOS.Encrypt(doc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                        Sqlquery = "UPDATE gdpr_user_company_info SET metadata=@metadata,modified=@modified" +
                        "  WHERE Lower(email)=Lower(@email)";

                                        // The encrypted string is stored as its UTF-8 bytes,
                                        // matching the Encoding.UTF8.GetString used when the row
                                        // is read back.
                                        byte[] encryptedbytes = Encoding.UTF8.GetBytes(Encryptedfileanddata);
                                        MySqlCommand mysqlCommand = new MySqlCommand();
                                        mysqlCommand.Connection = connection;
                                        mysqlCommand.CommandText = Sqlquery;

                                        MySqlParameter param = new MySqlParameter("@email", MySqlDbType.VarChar);
                                        MySqlParameter param1 = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                        // The blob parameter is sized to the exact byte count of
                                        // the encrypted text.
                                        MySqlParameter param2 = new MySqlParameter("@metadata", MySqlDbType.LongBlob, encryptedbytes.Length);

                                        param.Value = emailid;
                                        // modified takes the local time, formatted as yyyy/MM/dd
                                        // HH:mm:ss for the DateTime parameter.
                                        param1.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                        param2.Value = encryptedbytes;

                                        mysqlCommand.Parameters.Add(param);
                                        mysqlCommand.Parameters.Add(param1);
                                        mysqlCommand.Parameters.Add(param2);
                                        if (mysqlCommand.ExecuteNonQuery() >= 1)
                                        {
                                            bflag = true;
                                        }
                                        else
                                        {
                                            bflag = false;
                                        }

                                        bflag = true;
                                        break;
                                    }

                                }
                            }
                            // bfound stays false when no company URL matched. The stored list is
                            // then not rewritten.
                            if (bfound == false)
                            {
                                strerror = "Unable to delete as no such company present in the file";
                            }
                        }
                        else
                        {
                            strerror = "Unable to delete as no such company present in the file";
                        }
                    }
                }
            }
            catch (Exception se)
            {
                // Exceptions leave bflag false, put "Unable to delete" plus the exception message
                // in strerror, and are logged.
                strerror = "Unable to delete" + se.Message;
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), se,"","");
            }
            finally
            {
                // The finally block closes the reader in case an exception left it open, then
                // closes the caller's connection on every path. Setting the parameter to null only
                // clears this method's copy of the reference; the caller's variable is unaffected.
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return bflag;
        }
        #endregion

        #region GDPR Custom functions
        /// <summary>
        /// Method to get all custom fields for GDPR settings
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllCustomFields(string GdprFolderPath, out string strerror)
        {
            // Returns the decrypted text of GdprCustomFields.xml without parsing it. The outputs
            // work like GetAllIdentities: the result is empty on a missing file, a decryption
            // failure or an exception, and strerror is set only for the first two.
            string strData = string.Empty;
            strerror = string.Empty;
            try
            {
                string sfilename = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        strerror = "Unable to decrypt the file: " + sfilename;
                    }
                    else
                    {
                        strData = sdecData;
                    }
                }
                else { strerror = "Can not list the customfields , file: " + sfilename + " does not exists"; }
            }
            catch(Exception ex)
            { 
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return strData;
        }


        /// <summary>
        /// Method to add custom field to GDPR settings 
        /// </summary>
        /// <param name="field_label"></param>
        /// <param name="field_type"></param>
        /// <param name="defaultValue"></param>
        /// <param name="isrequired"></param>
        /// <param name="items"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="isconcent"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool AddCustomField(string field_label, string field_type, string defaultValue, bool isrequired, List<string> items, string GdprFolderPath, bool isconcent, out string strerror)
        {
            // Adds a customfield element to GdprCustomFields.xml, or creates the file holding just
            // that field. Each element holds label, type, isconcent, consents_count starting at
            // "0", isrequired and createdon, then an optional defaultvalue and an optional items
            // list. Labels must be unique ignoring case, which is checked only when fields already
            // exist. It returns true after a save, false with empty strerror on a decryption
            // failure, and false with the exception message on an exception.
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                string sfilename = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        // As with the user list, an empty file leaves doc without a root and sends
                        // control to the branch that builds a fieldlist root.
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/fieldlist/customfield");
                        // Three cases follow from this query: fields already exist, the file was
                        // empty, or a bare fieldlist root has no fields.
                        if (nodeList.Count > 0)
                        {
                            //Node itself
                            foreach (XmlNode list in nodeList)
                            {
                                XmlNode node = list.SelectSingleNode("label");
                                if (node != null)
                                {
                                    // Labels are compared ordinally while ignoring case, so "Age"
                                    // and "AGE" are treated as the same field. UpdateCustomField
                                    // and DeleteCustomField find fields by label in the same way.
                                    if (node.InnerText.Equals(field_label, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "Custom field already exists.";
                                        return bflag;
                                    }
                                }
                            }
                            XmlNode customfield = doc.CreateNode(XmlNodeType.Element, "customfield", null);

                            XmlNode nodeLabel = doc.CreateNode(XmlNodeType.Element, "label", null);
                            nodeLabel.InnerText = field_label;
                            XmlNode nodeType = doc.CreateNode(XmlNodeType.Element, "type", null);
                            nodeType.InnerText = field_type;
                            XmlNode nodeIsrequired = doc.CreateNode(XmlNodeType.Element, "isrequired", null);
                            // bool.ToString() stores "True" or "False", the text readers of
                            // isrequired will see.
                            nodeIsrequired.InnerText = isrequired.ToString();
                            XmlNode nodeisconcent = doc.CreateNode(XmlNodeType.Element, "isconcent", null);
                            nodeisconcent.InnerText = isconcent.ToString();
                            XmlNode nodeCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            nodeCreatedOn.InnerText = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

                            customfield.AppendChild(nodeLabel);
                            customfield.AppendChild(nodeType);
                            customfield.AppendChild(nodeisconcent);

                            XmlNode nodeConcentCount = doc.CreateNode(XmlNodeType.Element, "consents_count", null);
                            // consents_count starts as the text "0" for every new field.
                            nodeConcentCount.InnerText = "0";
                            customfield.AppendChild(nodeConcentCount);

                            customfield.AppendChild(nodeIsrequired);
                            customfield.AppendChild(nodeCreatedOn);

                            XmlNode nodeUpdatedOn = doc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            // This branch also writes updatedon with the same value as createdon,
                            // placed after createdon and before any defaultvalue.
                            nodeUpdatedOn.InnerText = nodeCreatedOn.InnerText;
                            customfield.AppendChild(nodeUpdatedOn);

                            // defaultvalue is written only for a non-empty value, so readers must
                            // treat a missing element as having no default.
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                XmlNode nodedefaultvalue = doc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                nodedefaultvalue.InnerText = defaultValue;
                                customfield.AppendChild(nodedefaultvalue);
                            }

                            //contains dropdown values
                            if (items != null && items.Count > 0)
                            {
                                // No items element is written when items is null or empty. For
                                // items {"Yes","No"}, the result is
                                // <items><item>Yes</item><item>No</item></items> inside the
                                // customfield.
                                XmlNode itemslist = doc.CreateNode(XmlNodeType.Element, "items", null);
                                foreach (string item in items)
                                {
                                    XmlNode nodeitems = doc.CreateNode(XmlNodeType.Element, "item", null);
                                    nodeitems.InnerText = item;
                                    itemslist.AppendChild(nodeitems);
                                }
                                customfield.AppendChild(itemslist);
                            }

                            XmlNode newRoot = doc.SelectSingleNode("/fieldlist");
                            // PrependChild puts the new field first, so in a file that already has
                            // fields the newest one comes first in what GetAllCustomFields
                            // returns. The empty-file and bare-root branches append instead.
                            newRoot.PrependChild(customfield);
                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);

                            bflag = true;
                        }
                        else if (string.IsNullOrEmpty(sEncData)) // no file exists
                        {
                            // This branch is reached when the file exists but is empty. It creates
                            // the fieldlist root and attaches it to the document after the field
                            // is built.
                            XmlNode Basenode = doc.CreateNode(XmlNodeType.Element, "fieldlist", null);
                            XmlNode customfield = doc.CreateNode(XmlNodeType.Element, "customfield", null);
                            XmlNode nodeLabel = doc.CreateNode(XmlNodeType.Element, "label", null);
                            nodeLabel.InnerText = field_label;
                            XmlNode nodeType = doc.CreateNode(XmlNodeType.Element, "type", null);
                            nodeType.InnerText = field_type;
                            XmlNode nodeIsrequired = doc.CreateNode(XmlNodeType.Element, "isrequired", null);
                            nodeIsrequired.InnerText = isrequired.ToString();
                            XmlNode nodeisconcent = doc.CreateNode(XmlNodeType.Element, "isconcent", null);
                            nodeisconcent.InnerText = isconcent.ToString();
                            XmlNode nodeCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            nodeCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            customfield.AppendChild(nodeLabel);
                            customfield.AppendChild(nodeType);
                            customfield.AppendChild(nodeisconcent);

                            XmlNode nodeConcentCount = doc.CreateNode(XmlNodeType.Element, "consents_count", null);
                            nodeConcentCount.InnerText = "0";
                            customfield.AppendChild(nodeConcentCount);

                            customfield.AppendChild(nodeIsrequired);
                            customfield.AppendChild(nodeCreatedOn);
                            // As in the first branch, defaultvalue is written only when it is
                            // non-empty.
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                XmlNode nodedefaultvalue = doc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                nodedefaultvalue.InnerText = defaultValue;
                                customfield.AppendChild(nodedefaultvalue);
                            }



                            //Check if the items contain values.
                            if (items != null && items.Count > 0)
                            {
                                XmlNode itemslist = doc.CreateNode(XmlNodeType.Element, "items", null);
                                foreach (string item in items)
                                {
                                    XmlNode nodeitems = doc.CreateNode(XmlNodeType.Element, "item", null);
                                    nodeitems.InnerText = item;
                                    itemslist.AppendChild(nodeitems);
                                }
                                customfield.AppendChild(itemslist);
                            }
                           
                            Basenode.AppendChild(customfield);
                            doc.AppendChild(Basenode);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                        else
                        {
                            //This section is reached, when we add new items to the existing file.

                            XmlNode customfield = doc.CreateNode(XmlNodeType.Element, "customfield", null);
                            // This branch is reached when the decrypted root has no customfield
                            // children. The new field is built and appended under the existing
                            // fieldlist root.
                            XmlNode nodeLabel = doc.CreateNode(XmlNodeType.Element, "label", null);
                            nodeLabel.InnerText = field_label;
                            XmlNode nodeType = doc.CreateNode(XmlNodeType.Element, "type", null);
                            nodeType.InnerText = field_type;
                            XmlNode nodeIsrequired = doc.CreateNode(XmlNodeType.Element, "isrequired", null);
                            nodeIsrequired.InnerText = isrequired.ToString();
                            XmlNode nodeisconcent = doc.CreateNode(XmlNodeType.Element, "isconcent", null);
                            nodeisconcent.InnerText = isconcent.ToString();
                            XmlNode nodeCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            nodeCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            customfield.AppendChild(nodeLabel);
                            customfield.AppendChild(nodeType);
                            customfield.AppendChild(nodeisconcent);

                            XmlNode nodeConcentCount = doc.CreateNode(XmlNodeType.Element, "consents_count", null);
                            nodeConcentCount.InnerText = "0";
                            customfield.AppendChild(nodeConcentCount);

                            customfield.AppendChild(nodeIsrequired);
                            customfield.AppendChild(nodeCreatedOn);
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                XmlNode nodedefaultvalue = doc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                nodedefaultvalue.InnerText = defaultValue;
                                customfield.AppendChild(nodedefaultvalue);
                            }


                            if (items != null && items.Count > 0)
                            {
                                XmlNode itemslist = doc.CreateNode(XmlNodeType.Element, "items", null);
                                foreach (string item in items)
                                {
                                    XmlNode nodeitems = doc.CreateNode(XmlNodeType.Element, "item", null);
                                    nodeitems.InnerText = item;
                                    itemslist.AppendChild(nodeitems);
                                }
                                customfield.AppendChild(itemslist);
                            }
                            
                            // If the decrypted root is not named fieldlist, this lookup returns
                            // null. The append below then throws, and the catch puts the exception
                            // message in strerror.
                            XmlNode root = doc.SelectSingleNode("/fieldlist");
                            XmlNode newRoot = doc.SelectSingleNode("/fieldlist");
                            newRoot.AppendChild(customfield);
                            doc.ReplaceChild(newRoot, root);
                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                    }
                }
                else
                {
                    // No file exists yet, so a new fieldlist document is built. GdprFolderPath
                    // must already exist, because Save does not create directories.
                    XmlDocument doc = new XmlDocument();
                    XmlNode Basenode = doc.CreateNode(XmlNodeType.Element, "fieldlist", null);
                    XmlNode customfield = doc.CreateNode(XmlNodeType.Element, "customfield", null);
                    XmlNode nodeLabel = doc.CreateNode(XmlNodeType.Element, "label", null);
                    nodeLabel.InnerText = field_label;
                    XmlNode nodeType = doc.CreateNode(XmlNodeType.Element, "type", null);
                    nodeType.InnerText = field_type;
                    XmlNode nodeIsrequired = doc.CreateNode(XmlNodeType.Element, "isrequired", null);
                    nodeIsrequired.InnerText = isrequired.ToString();
                    XmlNode nodeisconcent = doc.CreateNode(XmlNodeType.Element, "isconcent", null);
                    nodeisconcent.InnerText = isconcent.ToString();
                    XmlNode nodeCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                    nodeCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    customfield.AppendChild(nodeLabel);
                    customfield.AppendChild(nodeType);
                    customfield.AppendChild(nodeisconcent);

                    XmlNode nodeConcentCount = doc.CreateNode(XmlNodeType.Element, "consents_count", null);
                    nodeConcentCount.InnerText = "0";
                    customfield.AppendChild(nodeConcentCount);

                    customfield.AppendChild(nodeIsrequired);
                    customfield.AppendChild(nodeCreatedOn);
                    if (!string.IsNullOrEmpty(defaultValue))
                    {
                        XmlNode nodedefaultvalue = doc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                        nodedefaultvalue.InnerText = defaultValue;
                        customfield.AppendChild(nodedefaultvalue);
                    }


                    if (items != null && items.Count > 0)
                    {
                        XmlNode itemslist = doc.CreateNode(XmlNodeType.Element, "items", null);
                        foreach (string item in items)
                        {
                            XmlNode nodeitems = doc.CreateNode(XmlNodeType.Element, "item", null);
                            nodeitems.InnerText = item;
                            itemslist.AppendChild(nodeitems);
                        }
                        customfield.AppendChild(itemslist);
                    }
                    
                    Basenode.AppendChild(customfield);
                    doc.AppendChild(Basenode);

                    doc.Save(sfilename);
                    KHelperFunctions.KHelper.EncryptFileData(sfilename);
                    bflag = true;
                }

            }
            catch (Exception se)
            {
                // Exceptions return false with their message. Unlike several other methods here,
                // they are not logged.
                strerror = se.Message;
            }
            return bflag;
        }

        /// <summary>
        /// Method to update custom field
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strxml"></param>
        /// <param name="strlabel"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool UpdateCustomField(string GdprFolderPath, string strxml, string strlabel, out string strerror)
        {
            // Replaces the entire content of the first customfield whose label matches strlabel,
            // ignoring case, with the XML fragment strxml. The customfield element itself is kept.
            // Assigning InnerXml drops every old child, so strxml must include everything to keep,
            // label included. A malformed fragment throws, and its message lands in strerror. When
            // fields exist but none matches, it returns false with strerror empty.
            bool bflag = false;
            strerror = string.Empty;
            string sfilename = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
            try
            {
                // The folder path and the whole incoming fragment are written to the info log
                // before any file access.
                KHelper.fnCaptureInfoToLogs(GdprFolderPath, false, "");
                KHelper.fnCaptureInfoToLogs(strxml, false, "");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;

                    KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData);
                    XmlDocument doc = new XmlDocument();
                    // LoadXml throws when sdecData is empty or not XML, for example on an empty
                    // file. The catch then puts the parser's message in strerror.
                    doc.LoadXml(sdecData);

                    XmlNodeList nodeList = doc.SelectNodes("/fieldlist/customfield");
                    if (nodeList.Count > 0)
                    {
                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            // node["label"] returns the first child element named label, or null.
                            // The null test keeps a field without a label from throwing.
                            if (node["label"] != null && node["label"].InnerText.Equals(strlabel, StringComparison.OrdinalIgnoreCase))
                            {
                                XmlNode root = doc.SelectSingleNode("/fieldlist");
                                XmlNode newRoot = doc.SelectSingleNode("/fieldlist");

                                XmlNode oldNodeChange = node;
                                XmlNode newNodeChange = node;
                                if (oldNodeChange != null)
                                {
                                    // InnerXml parses strxml as a fragment under this node. For
                                    // example, "<label>Age</label><type>text</type>" leaves
                                    // <customfield><label>Age</label><type>text</type></customfield>.
                                    // If the new label differs, later lookups must use the new
                                    // text.
                                    newNodeChange.InnerXml = strxml;
                                    newRoot.ReplaceChild(newNodeChange, oldNodeChange);
                                    doc.ReplaceChild(newRoot, root);
                                    doc.Save(sfilename);
                                    // The node was changed in place, so saving the document is
                                    // enough to persist the new content before EncryptFileData is
                                    // called.
                                    KHelperFunctions.KHelper.EncryptFileData(sfilename);
                                    bflag = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        strerror = "Unable to update custom field, no such label present: " + strlabel;
                    }
                }
                else
                {
                    strerror = "Unable to edit custom field, file:" + sfilename + " not found";
                }
            }
            catch (Exception se)
            {
                strerror = se.Message;
                bflag = false;
            }
            return bflag;
        }


        /// <summary>
        /// Method to delete the custom fields
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strlabel"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool DeleteCustomField(string GdprFolderPath, string strlabel, out string strerror)
        {
            // Removes the first customfield whose label matches strlabel ignoring case, then
            // saves. It returns false with a message when the file is missing or the list has no
            // fields. It returns false with strerror empty when fields exist but none matches.
            bool bflag = false;
            strerror = string.Empty;
            // GdprFolderPath is overwritten with the full file path, so from here on it names the
            // file, not the folder. The log line and the error messages show that file path.
            GdprFolderPath = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
            try
            {
                KHelper.fnCaptureInfoToLogs(GdprFolderPath, false, "");
                KHelper.fnCaptureInfoToLogs(strlabel, false, "");
                if (File.Exists(GdprFolderPath))
                {
                    string sEncData = File.ReadAllText(GdprFolderPath);
                    string sdecData = string.Empty;
                    KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData);
                    XmlDocument doc = new XmlDocument();
                    // As in UpdateCustomField, an empty or non-XML decryption result makes LoadXml
                    // throw into the catch.
                    doc.LoadXml(sdecData);

                    XmlNodeList nodeList = doc.SelectNodes("/fieldlist/customfield");
                    if (nodeList.Count > 0)
                    {
                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            if (node["label"] != null && node["label"].InnerText.Equals(strlabel, StringComparison.OrdinalIgnoreCase))
                            {
                                XmlNode root = doc.SelectSingleNode("/fieldlist");
                                XmlNode newRoot = doc.SelectSingleNode("/fieldlist");

                                // Removing a node from the live list is followed by break, so the
                                // loop index never moves past a shifted list.
                                newRoot.RemoveChild(node);
                                doc.ReplaceChild(newRoot, root);
                                doc.Save(GdprFolderPath);
                                KHelperFunctions.KHelper.EncryptFileData(GdprFolderPath);
                                bflag = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        strerror = "Unable to delete custom field, no such label present: " + strlabel;
                    }
                }
                else
                {
                    strerror = "Unable to edit delete field, file:" + GdprFolderPath + " not found";
                }
            }
            catch (Exception se)
            {
                strerror = se.Message;
                bflag = false;
            }
            return bflag;
        }

        #endregion

        #region Gdpr Groups
        /// <summary>
        /// Builds an XML string of the groups owned by a corporate login, each with its members,
        /// using two queries on one connection. The first query resolves loginid, ignoring case, to
        /// user_master_id. The second joins gdpr_groups with gdpr_group_user, which yields one row
        /// per group member. It returns true with "&lt;grouplist&gt;&lt;/grouplist&gt;" when there
        /// are no rows. Exceptions are rethrown. The reader is closed in finally, but the
        /// connection is left open for the caller.
        /// </summary>
        public static bool GetAllGdprGroups(string strloginid, MySqlConnection connection, out string strError, out string strResult)
        {
            bool bflag = false;
            strError = "";
            strResult = "";
            MySqlDataReader mySqlDataReader = null;
            List<string> distinctgrpName = new List<string>();
            try
            {
                MySqlCommand cmd = new MySqlCommand("SELECT * FROM user_master WHERE Lower(loginid)=Lower(@corporateloginid)", connection);
                cmd.Parameters.Add("@corporateloginid", MySqlDbType.VarChar).Value = strloginid;
                mySqlDataReader = cmd.ExecuteReader();
                // user_master_id stays 0 when no login matches. When several rows match, the loop
                // keeps the id from the last row read.
                long user_master_id = 0;
                while (mySqlDataReader.Read())
                {
                    user_master_id = Convert.ToInt64(mySqlDataReader["user_master_id"]);
                }
                // The first reader must be closed before the second command runs, because the
                // connection allows only one open data reader.
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
                // Columns are read by position below: 0 is the group id, 1 the name, 2 the group
                // email and 3 the member email. The select list must keep this order.
                MySqlCommand mysqlc = new MySqlCommand( "SELECT a.gdpr_group_id as gId,a.gdpr_group_name as name,a.gdpr_group_email_id as GroupEmail, b.gdpr_user_email  as userEmail FROM gdpr_groups a inner join gdpr_group_user b on a.gdpr_group_id = b.gdpr_group_id where a.gdpr_corporate_user_id=Lower(@strloginid)", connection);
                mysqlc.Parameters.Add("@strloginid", MySqlDbType.Int64).Value = user_master_id;
                mySqlDataReader = mysqlc.ExecuteReader();
                string ID = string.Empty;
                strResult = "<grouplist>";
                if (mySqlDataReader.HasRows)
                {
                    while (mySqlDataReader.Read())
                    {
                        ID = mySqlDataReader[0].ToString();
                        // distinctgrpName records the ids of groups already opened in the output.
                        // For example, rows (1,A,x,m1), (1,A,x,m2), (2,B,y,m3) open group 1, add
                        // m1 and m2, then close it and open group 2 for m3.
                        if (!distinctgrpName.Contains(ID))
                        {
                            // The first group opens only a groupinfo element. Each later group
                            // first closes the previous members and groupinfo elements, so tags
                            // stay balanced.
                            if (distinctgrpName.Count == 0)
                            {
                                strResult = strResult + "<groupinfo>";
                            }
                            else
                            {
                                strResult = strResult + "</members></groupinfo>" + "<groupinfo>";
                            }

                            // Name and group email are written once per group, taken from the row
                            // that first introduces that group id.
                            strResult = strResult + "<name>" + mySqlDataReader[1].ToString() + "</name>";
                            strResult = strResult + "<corporateadminemail>" + mySqlDataReader[2].ToString() + "</corporateadminemail>";
                            strResult = strResult + "<members>";
                            distinctgrpName.Add(ID);
                        }
                        // Every row adds one member under the group opened most recently. Rows for
                        // one group therefore need to arrive together to land in the right group.
                        strResult = strResult + "<member>" + mySqlDataReader[3].ToString() + "</member>";
                    }
                    // The final closing tags finish the last open group. With the three rows
                    // above, the result ends with
                    // <members><member>m3</member></members></groupinfo></grouplist>.
                    strResult = strResult + "</members></groupinfo>" + "</grouplist>";
                    bflag = true;

                }
                else
                {
                    strResult = strResult + "</grouplist>";
                    // Returning from inside try still runs the finally block, so the reader is
                    // closed on this path too.
                    return true;
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
                if (distinctgrpName != null && distinctgrpName.Count > 0)
                {
                    distinctgrpName.Clear();
                }
            }
            return bflag;
        }

        /// <summary>
        /// Method to get the members of the given GDPR groups
        /// </summary>
        /// <param name="groupname"></param>
        /// <param name="connection"></param>
        /// <param name="strerror"></param>
        /// <param name="strReturnvalue"></param>
        /// <returns></returns>
        public static bool GetAllGdprGroupMembers(string groupname, MySqlConnection connection, out string strerror, out string strReturnvalue)
        {
            // Returns in strReturnvalue a members XML with the email of every member of the named
            // groups, where groupname may be a comma-separated list. The list is lowercased and
            // matched with MySQL FIND_IN_SET against each lowercased group name. It returns false
            // with a message when nothing matches. Exceptions are rethrown, and the connection
            // passed in is closed in finally either way.
            bool bflag = false;
            strerror = "";
            MySqlDataReader mySqlDataReader = null;
            strReturnvalue = string.Empty;
            try
            {
                // groupname is lowercased so that it matches lower(b.gdpr_group_name) in the
                // query. For example, "Sales,HR" becomes "sales,hr" and matches groups named Sales
                // or hr.
                groupname = groupname.ToLower();
                // FIND_IN_SET splits only on commas and does not trim spaces. "sales, hr"
                // therefore looks for " hr" with a leading space and will not match a group named
                // hr.
                MySqlCommand mycmd = new MySqlCommand("select a.gdpr_user_email from gdpr_group_user a inner join gdpr_groups b on a.gdpr_group_id = b.gdpr_group_id WHERE find_in_set(lower(b.gdpr_group_name),@groupnames)", connection);
                mycmd.Parameters.Add("@groupnames", MySqlDbType.VarChar).Value = groupname;
                mySqlDataReader = mycmd.ExecuteReader();

                strReturnvalue = "<members>";
                if (mySqlDataReader.HasRows)
                {
                    while (mySqlDataReader.Read())
                    {
                        // There is no DISTINCT, so a member of two named groups appears twice. A
                        // NULL email becomes an empty member element through the null-conditional
                        // ToString.
                        strReturnvalue = strReturnvalue + "<member>" + mySqlDataReader["gdpr_user_email"]?.ToString() + "</member>";
                    }
                    bflag = true;
                    strReturnvalue = strReturnvalue + "</members>";
                    KHelper.fnCaptureInfoToLogs(strReturnvalue, false, "");
                }
                else
                {
                    // No rows at all gives false, whether the groups do not exist or simply have
                    // no members.
                    bflag = false;
                    strerror = "No suct group(s) present with name(s): " + groupname;
                    KHelper.fnCaptureInfoToLogs(strerror, false, "");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The finally block closes the reader and then the caller's connection on both the
                // success and the exception path.
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return bflag;
        }
        #endregion

        #region GDPR GDegistration
        /// <summary>
        /// Get all GDPR Files
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllGDPRFiles(string GdprFolderPath, string sEmail, out string strerror)
        {
            // Returns the decrypted text of the per-email Data.xml under GdprFolderPath/sEmail.
            // The outputs work like GetAllIdentities.
            string strData = string.Empty;
            strerror = string.Empty;
            try
            {
                // CombineWithinFolder throws when sEmail would lead outside GdprFolderPath. That
                // exception is only logged here, so the caller sees an empty result with an empty
                // strerror.
                string sfilename = CombineWithinFolder(GdprFolderPath, sEmail, "Data.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        strerror = "Unable to decrypt the file: " + sfilename;
                    }
                    else
                    {
                        strData = sdecData;
                    }
                }
                else { strerror = "Can not list the documents , file: " + sfilename + " does not exists"; }
            }
            catch (Exception ex)
            {
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return strData;
        }

        /// <summary>
        /// Method to create user info in GDPR user list
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="name"></param>
        /// <param name="gxkpath"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="extension"></param>
        /// <param name="refno"></param>
        /// <param name="filestatus"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool SaveFileInfoToXml(string emailid, string name, string gxkpath, string GdprFolderPath, string extension, string refno, string filestatus, out string strerror, long filesize, bool isrequestpending, string request_ref = "")
        {
            // Adds a fileinfo element to the per-email Data.xml, or creates the document. The
            // children come in this order: name, createdon, modifeidon, currentfilepath,
            // extension, refno, filesize, then status and isrequestpending. The populated-file
            // branch also writes request_ref before status. A file name that is already listed,
            // ignoring case, returns false with "File already Exists". The tag modifeidon must
            // keep this exact spelling, because UpdateFileInfoFromXml selects it by that name.
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                // The path is GdprFolderPath/emailid/Data.xml. The emailid subfolder must exist
                // before the first save, because Save does not create directories.
                string sfilename = CombineWithinFolder(GdprFolderPath, emailid, "Data.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        // Decryption failure is only logged, so the method returns false with
                        // strerror empty.
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/filelist/fileinfo");
                        // Three cases follow from this query: entries already exist, the file was
                        // empty, or a bare filelist root has no entries.
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            //Node itself
                            foreach (XmlNode list in nodeList)
                            {
                                XmlNode node = list.SelectSingleNode("name");
                                if (node != null)
                                {
                                    // Duplicates are detected by the name element, not by refno,
                                    // so two uploads with the same name are rejected even if their
                                    // refno differs.
                                    if (node.InnerText.Equals(name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "File already Exists";
                                        return bflag;
                                    }
                                }
                            }
                            XmlNode nodeUser = doc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                            XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "name", null);
                            nodeUserEmail.InnerText = name;
                            XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            nodeUserCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode nodeUserModifiedOn = doc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                            nodeUserModifiedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                            nodeUserName.InnerText = gxkpath;
                            XmlNode nodeUserExt = doc.CreateNode(XmlNodeType.Element, "extension", null);
                            nodeUserExt.InnerText = extension;
                            XmlNode nodeUserRefNo = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            nodeUserRefNo.InnerText = refno;
                            XmlNode nodeSize = doc.CreateNode(XmlNodeType.Element, "filesize", null);
                            // filesize is a long written in decimal, so 2048 becomes "2048".
                            nodeSize.InnerText = filesize.ToString();

                            nodeUser.AppendChild(nodeUserEmail);
                            nodeUser.AppendChild(nodeUserCreatedOn);
                            nodeUser.AppendChild(nodeUserModifiedOn);
                            nodeUser.AppendChild(nodeUserName);
                            nodeUser.AppendChild(nodeUserExt);
                            nodeUser.AppendChild(nodeUserRefNo);
                            nodeUser.AppendChild(nodeSize);

                            // request_ref defaults to an empty string, and this branch still
                            // writes the element even when it is empty.
                            XmlNode node5 = doc.CreateNode(XmlNodeType.Element, "request_ref", null);
                            node5.InnerText = request_ref;
                            nodeUser.AppendChild(node5);

                            XmlNode node6 = doc.CreateNode(XmlNodeType.Element, "status", null);
                            node6.InnerText = filestatus;
                            nodeUser.AppendChild(node6);

                            XmlNode node7 = doc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                            node7.InnerText = isrequestpending.ToString();
                            nodeUser.AppendChild(node7);

                            // The new entry is appended, so entries stay in upload order.
                            XmlNode root = doc.SelectSingleNode("/filelist");
                            XmlNode newRoot = doc.SelectSingleNode("/filelist");
                            newRoot.AppendChild(nodeUser);
                            doc.ReplaceChild(newRoot, root);
                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);

                            bflag = true;
                        }
                        else if (string.IsNullOrEmpty(sEncData)) // no file exists
                        {
                            // This branch is reached when the file exists but is empty. It builds
                            // the filelist root and attaches it once the entry is complete.
                            XmlNode userList = doc.CreateNode(XmlNodeType.Element, "filelist", null);
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                            XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "name", null);
                            nodeUserEmail.InnerText = name;
                            XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            nodeUserCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode nodeUserModifiedOn = doc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                            nodeUserModifiedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                            nodeUserName.InnerText = gxkpath;
                            XmlNode nodeUserExt = doc.CreateNode(XmlNodeType.Element, "extension", null);
                            nodeUserExt.InnerText = extension;
                            XmlNode nodeUserRefNo = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            nodeUserRefNo.InnerText = refno;
                            XmlNode nodeSize = doc.CreateNode(XmlNodeType.Element, "filesize", null);
                            nodeSize.InnerText = filesize.ToString();

                            Newnode.AppendChild(nodeUserEmail);
                            Newnode.AppendChild(nodeUserCreatedOn);
                            Newnode.AppendChild(nodeUserModifiedOn);
                            Newnode.AppendChild(nodeUserName);
                            Newnode.AppendChild(nodeUserExt);
                            Newnode.AppendChild(nodeUserRefNo);
                            Newnode.AppendChild(nodeSize);

                            XmlNode node5 = doc.CreateNode(XmlNodeType.Element, "status", null);
                            node5.InnerText = filestatus;
                            Newnode.AppendChild(node5);

                            XmlNode node6 = doc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                            node6.InnerText = isrequestpending.ToString();
                            Newnode.AppendChild(node6);

                            userList.AppendChild(Newnode);
                            doc.AppendChild(userList);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                        else
                        {
                            // This branch is reached when the decrypted root has no fileinfo
                            // children. The entry is appended under the existing filelist root,
                            // which must be named filelist or the append throws.
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "fileinfo", null);
                            XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "name", null);
                            nodeUserEmail.InnerText = name;
                            XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            nodeUserCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode nodeUserModifiedOn = doc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                            nodeUserModifiedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                            nodeUserName.InnerText = gxkpath;
                            XmlNode nodeUserExt = doc.CreateNode(XmlNodeType.Element, "extension", null);
                            nodeUserExt.InnerText = extension;
                            XmlNode nodeUserRefNo = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            nodeUserRefNo.InnerText = refno;
                            XmlNode nodeSize = doc.CreateNode(XmlNodeType.Element, "filesize", null);
                            nodeSize.InnerText = filesize.ToString();

                            Newnode.AppendChild(nodeUserEmail);
                            Newnode.AppendChild(nodeUserCreatedOn);
                            Newnode.AppendChild(nodeUserModifiedOn);
                            Newnode.AppendChild(nodeUserName);
                            Newnode.AppendChild(nodeUserExt);
                            Newnode.AppendChild(nodeUserRefNo);
                            Newnode.AppendChild(nodeSize);

                            XmlNode node5 = doc.CreateNode(XmlNodeType.Element, "status", null);
                            node5.InnerText = filestatus;
                            Newnode.AppendChild(node5);

                            XmlNode node6 = doc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                            node6.InnerText = isrequestpending.ToString();
                            Newnode.AppendChild(node6);

                            XmlNode root = doc.SelectSingleNode("/filelist");
                            XmlNode newRoot = doc.SelectSingleNode("/filelist");
                            newRoot.AppendChild(Newnode);
                            doc.ReplaceChild(newRoot, root);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                    }
                }
                else
                {
                    // No Data.xml exists yet, so a new filelist document is built and saved into
                    // the emailid subfolder.
                    XmlDocument doc = new XmlDocument();
                    XmlNode userList = doc.CreateNode(XmlNodeType.Element, "filelist", null);
                    XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "fileinfo", null);
                    XmlNode nodeUserEmail = doc.CreateNode(XmlNodeType.Element, "name", null);
                    nodeUserEmail.InnerText = name;
                    XmlNode nodeUserCreatedOn = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                    nodeUserCreatedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    XmlNode nodeUserModifiedOn = doc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                    nodeUserModifiedOn.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    XmlNode nodeUserName = doc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                    nodeUserName.InnerText = gxkpath;
                    XmlNode nodeUserExt = doc.CreateNode(XmlNodeType.Element, "extension", null);
                    nodeUserExt.InnerText = extension;
                    XmlNode nodeUserRefNo = doc.CreateNode(XmlNodeType.Element, "refno", null);
                    nodeUserRefNo.InnerText = refno;
                    XmlNode nodeSize = doc.CreateNode(XmlNodeType.Element, "filesize", null);
                    nodeSize.InnerText = filesize.ToString();

                    Newnode.AppendChild(nodeUserEmail);
                    Newnode.AppendChild(nodeUserCreatedOn);
                    Newnode.AppendChild(nodeUserModifiedOn);
                    Newnode.AppendChild(nodeUserName);
                    Newnode.AppendChild(nodeUserExt);
                    Newnode.AppendChild(nodeUserRefNo);
                    Newnode.AppendChild(nodeSize);

                    XmlNode node5 = doc.CreateNode(XmlNodeType.Element, "status", null);
                    node5.InnerText = filestatus;
                    Newnode.AppendChild(node5);

                    XmlNode node6 = doc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                    node6.InnerText = isrequestpending.ToString();
                    Newnode.AppendChild(node6);

                    userList.AppendChild(Newnode);
                    doc.AppendChild(userList);
                    doc.Save(sfilename);
                    KHelperFunctions.KHelper.EncryptFileData(sfilename);
                    bflag = true;
                }
            }
            catch (Exception se)
            {
                // Exceptions, including the ArgumentException from CombineWithinFolder, return
                // false with the exception message.
                strerror = se.Message;
            }
            return bflag;

        }


        /// <summary>
        /// Method to delete the file info from the xml
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="refno"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>

        public static bool DeleteFileInfoFromXml(string emailid, string GdprFolderPath, string refno, out string strerror)
        {
            // Removes the first fileinfo whose refno matches ignoring case, then saves. It returns
            // false with "no such file present" when the file, the entries or a matching refno is
            // missing. A decryption failure returns false with strerror empty.
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                string sfilename = CombineWithinFolder(GdprFolderPath, emailid, "Data.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/filelist/fileinfo");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            bool bexist = false;
                            //Node itself
                            foreach (XmlNode node in nodeList)
                            {
                                XmlNode refnoNode = node.SelectSingleNode("refno");
                                XmlNode root = doc.SelectSingleNode("/filelist");
                                XmlNode newRoot = doc.SelectSingleNode("/filelist");
                                if (refnoNode != null)
                                {
                                    // Entries are removed by refno, while SaveFileInfoToXml
                                    // rejects duplicates by name. The refno is the key the caller
                                    // must keep in order to delete.
                                    if (refnoNode.InnerText.Equals(refno, StringComparison.OrdinalIgnoreCase))
                                    {
                                        bexist = true;
                                        // The break after the save stops the foreach, so the
                                        // enumeration does not go on over the changed list.
                                        newRoot.RemoveChild(node);
                                        doc.ReplaceChild(newRoot, root);

                                        doc.Save(sfilename);
                                        KHelperFunctions.KHelper.EncryptFileData(sfilename);
                                        bflag = true;
                                        break;
                                    }
                                }
                            }
                            if(bexist==false)
                            {
                                strerror = "Unable to delete as no such file present";
                            }
                        }
                        else
                        {
                            strerror = "Unable to delete as no such file present";
                        }
                    }
                }
                else
                {
                    strerror = "Unable to delete as no such file present";
                }
            }
            catch(Exception se)
            {
                strerror = se.Message;
            }
            return bflag;
        }

        /// <summary>
        /// Method to update the file info from the xml
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="refno"></param>
        /// <param name="strerror"></param>
        /// <param name="name"></param>
        /// <param name="extension"></param>
        /// <param name="filesize"></param>
        /// <returns></returns>
        public static bool UpdateFileInfoFromXml(string emailid, string GdprFolderPath, string refno, out string strerror, string filestatus, bool isrequestpending, string name = "", string extension = "", double filesize = 0, string request_ref = "")
        {
            // Updates the fileinfo whose refno matches ignoring case. status, name, extension and
            // request_ref change only for non-empty arguments, and filesize only when it is
            // non-zero. status, name, extension and filesize are changed only if their element
            // already exists, while request_ref and isrequestpending are added when missing.
            // isrequestpending is written on every match, so every match also gets a new
            // modifeidon time and a save.
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                string sfilename = CombineWithinFolder(GdprFolderPath, emailid, "Data.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/filelist/fileinfo");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            bool bexist = false;
                            //Node itself
                            foreach (XmlNode node_ in nodeList)
                            {
                                XmlNode node = node_;
                                XmlNode refnoNode = node_.SelectSingleNode("refno");
                                XmlNode root = doc.SelectSingleNode("/filelist");
                                XmlNode newRoot = doc.SelectSingleNode("/filelist");
                                if (refnoNode != null)
                                {
                                    if (refnoNode.InnerText.Equals(refno, StringComparison.OrdinalIgnoreCase))
                                    {
                                        bool bmodify = false;
                                        bexist = true;
                                        XmlNode oldrequestpending = node_.SelectSingleNode("status");
                                        XmlNode unoderequestpending = node_.SelectSingleNode("status");
                                        // status changes only when the element exists and
                                        // filestatus is non-empty. Passing an empty filestatus
                                        // leaves the current status as it is.
                                        if (oldrequestpending != null && !string.IsNullOrEmpty(filestatus))
                                        {
                                            oldrequestpending.InnerText = filestatus;
                                            node_.ReplaceChild(oldrequestpending, unoderequestpending);
                                            bmodify = true;
                                        }
                                        //for Name
                                        if (!string.IsNullOrEmpty(name))
                                        {
                                            XmlNode oldrequestname = node_.SelectSingleNode("name");
                                            XmlNode unoderequestname = node_.SelectSingleNode("name");
                                            if (oldrequestname != null)
                                            {
                                                oldrequestname.InnerText = name;
                                                node_.ReplaceChild(oldrequestname, unoderequestname);
                                                bmodify = true;
                                            }
                                        }
                                        // for extension
                                        if (!string.IsNullOrEmpty(extension))
                                        {
                                            XmlNode oldextension = node_.SelectSingleNode("extension");
                                            XmlNode unodeextension = node_.SelectSingleNode("extension");
                                            if (oldextension != null)
                                            {
                                                oldextension.InnerText = extension;
                                                node_.ReplaceChild(oldextension, unodeextension);
                                                bmodify = true;
                                            }
                                        }
                                       
                                        // for filesize
                                        if(filesize!=0)
                                        {
                                            XmlNode oldfilesize = node_.SelectSingleNode("filesize");
                                            XmlNode unodefilesize = node_.SelectSingleNode("filesize");
                                            if (oldfilesize != null)
                                            {
                                                oldfilesize.InnerText = filesize.ToString();
                                                node_.ReplaceChild(oldfilesize, unodefilesize);
                                                bmodify = true;
                                            }
                                        }

                                        // for request_ref
                                        if (!string.IsNullOrEmpty(request_ref))
                                        {
                                            XmlNode oldrequestref = node_.SelectSingleNode("request_ref");
                                            XmlNode unoderequestref = node_.SelectSingleNode("request_ref");
                                            if (oldrequestref != null)
                                            {
                                                oldrequestref.InnerText = request_ref;
                                                node_.ReplaceChild(oldrequestref, unoderequestref);
                                                bmodify = true;
                                            }
                                            else
                                            {
                                                // request_ref is appended when missing, which
                                                // happens for entries written by the
                                                // SaveFileInfoToXml branches that leave it out.
                                                // bmodify is not set here, but the step below sets
                                                // it on every match.
                                                XmlNode node3 = doc.CreateNode(XmlNodeType.Element, "request_ref", null);
                                                node3.InnerText = request_ref;
                                                node_.AppendChild(node3);
                                            }
                                        }

                                        // will execute only when there is a request rising by the user
                                        XmlNode oldrequestpending2 = node_.SelectSingleNode("isrequestpending");
                                        XmlNode unoderequestpending2 = node_.SelectSingleNode("isrequestpending");
                                        if (oldrequestpending2 != null)
                                        {
                                            // The flag is written as "True" or "False" whether or
                                            // not it changed, so this step always sets bmodify.
                                            oldrequestpending2.InnerText = isrequestpending.ToString();
                                            node_.ReplaceChild(oldrequestpending2, unoderequestpending2);
                                            bmodify = true;
                                        }
                                        else
                                        {
                                            XmlNode Newnode2 = doc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                            Newnode2.InnerText = isrequestpending.ToString();
                                            node_.AppendChild(Newnode2);
                                            bmodify = true;
                                        }
                                        // modified time change
                                        if (bmodify == true)
                                        {
                                            // modifeidon is looked up under that exact spelling,
                                            // the one SaveFileInfoToXml writes. It takes the local
                                            // time in yyyy/MM/dd HH:mm:ss form.
                                            XmlNode oldmodified = node_.SelectSingleNode("modifeidon");
                                            XmlNode umodified = node_.SelectSingleNode("modifeidon");
                                            if (oldmodified != null)
                                            {
                                                oldmodified.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                                node_.ReplaceChild(oldmodified, umodified);
                                            }
                                            newRoot.ReplaceChild(node_, node);
                                            doc.ReplaceChild(newRoot, root);
                                            bflag = true;


                                            // The save happens only inside the bmodify block.
                                            // Because of the step above, that means every matching
                                            // entry is saved.
                                            doc.Save(sfilename);
                                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                                            break;
                                        }
                                    }
                                }
                            }
                            // bexist stays false only when no refno matched, so the file is not
                            // rewritten.
                            if(bexist==false)
                            {
                                strerror = "Unable to update as no such file present";
                            }
                        }
                        else
                        {
                            strerror = "Unable to update as no such file present";
                        }
                    }
                }
                else
                {
                    strerror = "Unable to update as no such file present";
                }
            }
            catch(Exception se)
            {
                strerror = se.Message;
            }
            return bflag;
        }
        #endregion


        #region Info For Data Upload

        #region Functions for Company Info

        /// <summary>
        /// Method to check if corporate is present in the manager list.
        /// </summary>
        /// <param name="strLoginID"></param>
        /// <returns></returns>
        public static bool fnIsAnyCompanyPresentForGDPR(string strLoginID)
        {
            // Opens its own connection from a connection string read through ConfigReader. It
            // returns true when gdpr_user_company_info has a row for the login, with email
            // compared ignoring case, whatever that row's metadata holds. Exceptions are logged
            // and rethrown. The reader and connection are closed in finally.
            MySqlDataReader mySqlDataReader = null;
            string query = "";
            MySqlConnection connection = null;
            bool blValid = false;
            try
            {
                if (connection == null)
                {
                    connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb"));
                    connection.Open();
                }
                query = "SELECT metadata FROM gdpr_user_company_info  WHERE Lower(email)=Lower(@email)";
                // The state check makes the query run only on an open connection. Otherwise the
                // method returns false without querying.
                if (connection != null && connection.State == System.Data.ConnectionState.Open)
                {

                    MySqlCommand mysqlcmd = new MySqlCommand(query, connection);
                    mysqlcmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strLoginID;
                    mySqlDataReader = mysqlcmd.ExecuteReader();

                    // Only the existence of a row counts. A row whose list had every company
                    // removed by DeleteUserFromCompanyXml still returns true.
                    if (mySqlDataReader.Read())
                    {
                        // this is why there should be a single row for each corporate that contains all the companies info in the metadata
                        // corporate can upload multiple Companies info
                       
                        blValid = true;


                    }
                   
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                    MethodBase.GetCurrentMethod().ToString(),ex,"","");
                // The bare throw rethrows the original exception after logging, so callers must
                // handle failures themselves.
                throw;
            }
            finally
            {
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return blValid;
        }

        /// <summary>
        /// Method to add or update the Companies Info for the corporate in the file on clicking add company
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="name"></param>
        /// <param name="companyurl"></param>
        /// <param name="companylogo"></param>
        /// <param name="strerror"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static bool SaveCompanyinfotoXml(string emailid, string name, string companyurl, string companylogo, out string strerror, MySqlConnection connection)
        {
            // Adds a company to the corporate's company list in gdpr_user_company_info. When a row
            // exists, it decrypts the metadata, rejects a duplicate companyname ignoring case,
            // appends the new company, re-encrypts the list and runs an UPDATE. When no row
            // exists, it builds a one-company list and runs an INSERT. The connection must be open
            // on entry and is closed in finally on every path. It returns true only when the
            // database reports at least one affected row.
            bool bflag = false;
            MySqlDataReader mySqlDataReader = null;
            string sql = "";
            // caller will decide if the company info should be saved or not.
            strerror = string.Empty;
            try
            {
                sql = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";

                MySqlCommand mysqlcmd = new MySqlCommand(sql, connection);
                mysqlcmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = emailid;
                mySqlDataReader = mysqlcmd.ExecuteReader();

                // A row found means UPDATE, and no row means INSERT. The row is looked up with the
                // same case-insensitive email match that both statements use.
                if (mySqlDataReader.Read())
                {
                    object keepmybinarydata = mySqlDataReader["metadata"];
                    string sEncData = string.Empty;
                    if (keepmybinarydata != null)
                    {
                        byte[] getbinarydata = (byte[])keepmybinarydata;
                        if (getbinarydata != null && getbinarydata.Length > 0)
                        {
                            sEncData = Encoding.UTF8.GetString(getbinarydata);
                        }
                    }
                    string sdecData = string.Empty;
                    // On a decryption failure this returns false with strerror empty. The reader
                    // is still open here and is closed by the finally block.
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                        MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                    }
                    else
                    {
                        // The reader is closed before the next command on this connection. No
                        // further columns are read from it after this point.
                        if (mySqlDataReader != null)
                        {
                            mySqlDataReader.Close();
                            mySqlDataReader = null;
                        }
                        XmlDocument doc = new XmlDocument();
                        // An empty blob leaves doc without a root, so the empty-content branch
                        // below builds a companylist root.
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        bool bupload = false;
                        string metdata_for_update = "";
                        XmlNodeList nodeList = doc.SelectNodes("/companylist/company");
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            //Node itself
                            foreach (XmlNode list in nodeList)
                            {
                                XmlNode node = list.SelectSingleNode("companyname");
                                if (node != null)
                                {
                                    // Duplicates are detected by companyname ignoring case.
                                    // Returning here skips the UPDATE, but finally still closes
                                    // the connection.
                                    if (node.InnerText.Equals(name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "company already exists";
                                        return bflag;
                                    }
                                }
                            }
                            // CreateCompanyNode gives the company element its companyname,
                            // companyurl and companylogo children. DeleteUserFromCompanyXml later
                            // looks companies up by that companyurl.
                            XmlNode nodeCompany = CreateCompanyNode(doc, name, companyurl, companylogo);

                            XmlNode root = doc.SelectSingleNode("/companylist");
                            XmlNode newRoot = doc.SelectSingleNode("/companylist");
                            newRoot.AppendChild(nodeCompany);
                            doc.ReplaceChild(newRoot, root);
                            metdata_for_update = doc.InnerXml;

                            bupload = true;

                        }
                        else if (string.IsNullOrEmpty(sEncData)) // no file exists
                        {
                            // This branch is reached when the row exists but its blob was empty or
                            // decrypted to nothing. The row is already there, so it is updated
                            // rather than inserted.
                            XmlNode basenode = doc.CreateNode(XmlNodeType.Element, "companylist", null);

                            XmlNode Valuenode = CreateCompanyNode(doc, name, companyurl, companylogo);
                            basenode.AppendChild(Valuenode);
                            doc.AppendChild(basenode);
                            metdata_for_update = doc.InnerXml;
                            bupload = true;
                        }
                        else
                        {
                            // This branch is reached when the decrypted root has no company
                            // elements, for example after DeleteUserFromCompanyXml removed the
                            // last one. The root must be named companylist or the append throws.
                            XmlNode nodeCompany = CreateCompanyNode(doc, name, companyurl, companylogo);

                            XmlNode root = doc.SelectSingleNode("/companylist");
                            XmlNode newRoot = doc.SelectSingleNode("/companylist");
                            newRoot.AppendChild(nodeCompany);
                            doc.ReplaceChild(newRoot, root);
                            metdata_for_update = doc.InnerXml;
                           
                            bupload = true;
                        }
                        if (bupload)
                        {
                            if (mySqlDataReader != null)
                            {
                                mySqlDataReader.Close();
                                mySqlDataReader = null;
                            }

                            // The whole list is encrypted and stored as UTF-8 bytes.
                            // GetGDPRCompanies and DeleteUserFromCompanyXml turn those bytes back
                            // into text with Encoding.UTF8.GetString.
                            string Encryptedfileanddata = KSecure.SymmIOS.Encrypt(metdata_for_update, KSecure.Constants.IOSEXCHANGE);
                            sql = "UPDATE gdpr_user_company_info SET metadata=@metadata,modified=@modified" +
            " WHERE Lower(email)=Lower(@email)";

                            byte[] encryptedbytes = Encoding.UTF8.GetBytes(Encryptedfileanddata);
                            MySqlCommand mysqlCommand = new MySqlCommand();
                            mysqlCommand.Connection = connection;
                            mysqlCommand.CommandText = sql;

                            MySqlParameter param = new MySqlParameter("@email", MySqlDbType.VarChar);
                            MySqlParameter param1 = new MySqlParameter("@modified", MySqlDbType.DateTime);
                            MySqlParameter param2 = new MySqlParameter("@metadata", MySqlDbType.LongBlob, encryptedbytes.Length);

                            param.Value = emailid;
                            param1.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            param2.Value = encryptedbytes;

                            mysqlCommand.Parameters.Add(param);
                            mysqlCommand.Parameters.Add(param1);
                            mysqlCommand.Parameters.Add(param2);

                            // ExecuteNonQuery returns the number of affected rows. Zero leaves
                            // bflag false, even though the list was built.
                            if (mysqlCommand.ExecuteNonQuery() >= 1)
                            {
                                bflag = true;
                            }
                            else
                            {
                                bflag = false;
                            }
                        }
                        
                    }
                }
                else
                {
                    if (mySqlDataReader != null)
                    {
                        mySqlDataReader.Close();
                        mySqlDataReader = null;
                    }
                    XmlDocument doc = new XmlDocument();
                    XmlNode basenode = doc.CreateNode(XmlNodeType.Element, "companylist", null);
                    XmlNode Valuenode = CreateCompanyNode(doc, name, companyurl, companylogo);
                    basenode.AppendChild(Valuenode);
                    doc.AppendChild(basenode);
                    // The INSERT uses ?-prefixed parameter names, which MySQL Connector/NET
                    // accepts alongside @. The names given to the MySqlParameter objects below
                    // match the SQL text exactly.
                    sql = "INSERT INTO gdpr_user_company_info (email,metadata,modified) VALUES (?email, ?metadata, ?modified)";

                    string Encryptedfileanddata = KSecure.SymmIOS.Encrypt(doc.InnerXml, KSecure.Constants.IOSEXCHANGE);

                    byte[] encryptedbytes = Encoding.UTF8.GetBytes(Encryptedfileanddata);
                    MySqlCommand mysqlCommand = new MySqlCommand();
                    mysqlCommand.Connection = connection;

                    mysqlCommand.CommandText = sql;

                    MySqlParameter param = new MySqlParameter("?email", MySqlDbType.VarChar);
                    MySqlParameter param1 = new MySqlParameter("?modified", MySqlDbType.DateTime);
                    MySqlParameter param2 = new MySqlParameter("?metadata", MySqlDbType.LongBlob, encryptedbytes.Length);

                    param.Value = emailid;
                    // modified takes the local time in yyyy/MM/dd HH:mm:ss form, the same as the
                    // UPDATE path.
                    param1.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    param2.Value = encryptedbytes;

                    mysqlCommand.Parameters.Add(param);
                    mysqlCommand.Parameters.Add(param1);
                    mysqlCommand.Parameters.Add(param2);

                    if (mysqlCommand.ExecuteNonQuery() > 0)
                    {
                        bflag = true;
                    }
                    else
                    {
                        bflag = false;
                    }
                }
            }
            catch (Exception se)
            {
                // Exceptions return false with their message and are logged. The finally block
                // still closes the connection.
                strerror = se.Message;
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), se,"","");
            }
            finally
            {
                // The finally block closes any open reader and the caller's connection. Clearing
                // the parameter only affects this method's copy of the reference.
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return bflag;
        }

        /// <summary>
        /// Method to create a company node
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static XmlNode CreateCompanyNode(XmlDocument xmlDoc, string name, string companyurl, string companylogo)
        {
            // Builds a company element with companyname, companyurl and companylogo children, in
            // that order, without attaching it to the document. The caller appends it. If creation
            // throws, for example because xmlDoc is null, the error is logged and null is
            // returned, which makes the caller's AppendChild throw.
            XmlNode node = null;
            try
            {
                node = xmlDoc.CreateNode(XmlNodeType.Element, "company", null);
                XmlNode node1 = xmlDoc.CreateNode(XmlNodeType.Element, "companyname", null);
                // Setting InnerText escapes markup, so a name containing < or & is stored as text
                // rather than parsed as XML.
                node1.InnerText = name;
                XmlNode node2 = xmlDoc.CreateNode(XmlNodeType.Element, "companyurl", null);
                node2.InnerText = companyurl;
                XmlNode node3 = xmlDoc.CreateNode(XmlNodeType.Element, "companylogo", null);
                node3.InnerText = companylogo;

                node.AppendChild(node1);
                node.AppendChild(node2);
                node.AppendChild(node3);
            }
            catch (Exception ex)
            {
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return node;
        }

        /// <summary>
        /// Method to get the decrypted companies info stored for the corporate
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="emailid"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetGDPRCompanies(MySqlConnection connection, string emailid, out string strerror)
        {
            // Returns the decrypted companylist XML for the email, found ignoring case. When no
            // row exists, strerror is built by KHelper.fnGetMessageJson. When decryption fails, it
            // gets a plain message. Neither the reader nor the connection is closed here, so the
            // caller keeps ownership of the connection.
            string strData = string.Empty;
            strerror = string.Empty;
            MySqlDataReader mySqlDataReader = null;
            try
            {
                MySqlCommand mysqlcmd = new MySqlCommand("SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)", connection);
                mysqlcmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = emailid;
                mySqlDataReader = mysqlcmd.ExecuteReader();
                if (mySqlDataReader.Read())
                {
                    object keepmybinarydata = mySqlDataReader["metadata"];
                    string sEncData = string.Empty;
                    // A row whose blob is empty leaves sEncData empty, and that text goes to
                    // Decrypt unchanged.
                    if (keepmybinarydata != null)
                    {
                        byte[] getbinarydata = (byte[])keepmybinarydata;
                        if (getbinarydata != null && getbinarydata.Length > 0)
                        {
                            sEncData = Encoding.UTF8.GetString(getbinarydata);
                        }
                    }
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        strerror = "Unable to decrypt the data";
                    }
                    else
                    {
                        strData = sdecData;
                    }
                }
                else
                {
                    // The message is built from three parts. The email is passed with false and
                    // the fixed texts with true, and fnGetMessageJson turns them into the strerror
                    // text.
                    strerror = KHelper.fnGetMessageJson(new MultilingualMessage[]
                    {
                        new MultilingualMessage("Can not list the documents , record for : ", true),
                        new MultilingualMessage(emailid, false),
                        new MultilingualMessage(" does not exists", true)
                    });
                }
            }
            catch (Exception ex)
            {
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            // After an exception the catch only logs, so the result and strerror are both empty.
            return strData;
        }

        #endregion

        #endregion

        #region Notes functions
        /// <summary>
        /// Method to get all GDPR Notes
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllGDPRNotes(string GdprFolderPath, string sEmail, out string strerror)
        {
            // Returns the decrypted text of GdprFolderPath/sEmail/Notes/Notes.xml without parsing
            // it. The outputs work like GetAllIdentities.
            string strData = string.Empty;
            strerror = string.Empty;
            try
            {
                string sfilename = CombineWithinFolder(GdprFolderPath, sEmail, "Notes", "Notes.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        strerror = "Unable to decrypt the file: " + sfilename;
                    }
                    else
                    {
                        strData = sdecData;
                    }
                }
                else { strerror = "Can not list the documents , file: " + sfilename + " does not exists"; }
            }
            catch (Exception ex)
            {
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return strData;
        }

        /// <summary>
        /// Appends a note with subject, createdon, refno, notewriter and isinternal to the
        /// per-email Notes/Notes.xml. It creates the document when the file is missing or empty.
        /// Notes are not checked for duplicates, so the same refno can appear more than once.
        /// strerror is never set: both a decryption failure and an exception are only logged and
        /// return false.
        /// </summary>
        public static bool SaveGDPRNoteToFile(string GdprFolderPath, string sEmail, string NoteSubject, string Noteref, string noteWriter, bool isinternal, out string strerror)
        {
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                // CombineWithinFolder keeps the Notes path inside GdprFolderPath. The sEmail/Notes
                // folders must already exist for Save to succeed.
                string sfilename = CombineWithinFolder(GdprFolderPath, sEmail, "Notes", "Notes.xml");

                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/notes/note");
                        // Three cases follow from this query: notes already exist, the file was
                        // empty, or a bare notes root has none.
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "note", null);
                            XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                            subjectNode.InnerText = NoteSubject;
                            XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            refNode.InnerText = Noteref;
                            XmlNode writernode = doc.CreateNode(XmlNodeType.Element, "notewriter", null);
                            writernode.InnerText = noteWriter;
                            XmlNode isinternalnode = doc.CreateNode(XmlNodeType.Element, "isinternal", null);
                            // isinternal is written as "True" or "False".
                            isinternalnode.InnerText = isinternal.ToString();

                            Newnode.AppendChild(subjectNode);
                            Newnode.AppendChild(createdOnNode);
                            Newnode.AppendChild(refNode);
                            Newnode.AppendChild(writernode);
                            Newnode.AppendChild(isinternalnode);

                            XmlNode root = doc.SelectSingleNode("/notes");
                            XmlNode newRoot = doc.SelectSingleNode("/notes");
                            // The note is appended after the existing ones, so notes stay in the
                            // order they were written.
                            newRoot.AppendChild(Newnode);
                            doc.ReplaceChild(newRoot, root);
                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);

                            bflag = true;
                        }
                        else if (string.IsNullOrEmpty(sEncData)) // no file exists
                        {
                            // This branch is reached when the file exists but is empty. A notes
                            // root is created and attached once the note is built.
                            XmlNode userList = doc.CreateNode(XmlNodeType.Element, "notes", null);
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "note", null);
                            XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                            subjectNode.InnerText = NoteSubject;
                            XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            refNode.InnerText = Noteref;
                            XmlNode writernode = doc.CreateNode(XmlNodeType.Element, "notewriter", null);
                            writernode.InnerText = noteWriter;
                            XmlNode isinternalnode = doc.CreateNode(XmlNodeType.Element, "isinternal", null);
                            isinternalnode.InnerText = isinternal.ToString();

                            Newnode.AppendChild(subjectNode);
                            Newnode.AppendChild(createdOnNode);
                            Newnode.AppendChild(refNode);
                            Newnode.AppendChild(writernode);
                            Newnode.AppendChild(isinternalnode);


                            userList.AppendChild(Newnode);
                            doc.AppendChild(userList);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                        else
                        {
                            // This branch is reached when the decrypted root has no note children.
                            // The note is appended under the existing root, which must be named
                            // notes or the append throws.
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "note", null);
                            XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                            subjectNode.InnerText = NoteSubject;
                            XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            refNode.InnerText = Noteref;
                            XmlNode writernode = doc.CreateNode(XmlNodeType.Element, "notewriter", null);
                            writernode.InnerText = noteWriter;
                            XmlNode isinternalnode = doc.CreateNode(XmlNodeType.Element, "isinternal", null);
                            isinternalnode.InnerText = isinternal.ToString();

                            Newnode.AppendChild(subjectNode);
                            Newnode.AppendChild(createdOnNode);
                            Newnode.AppendChild(refNode);
                            Newnode.AppendChild(writernode);
                            Newnode.AppendChild(isinternalnode);
                            XmlNode root = doc.SelectSingleNode("/notes");
                            XmlNode newRoot = doc.SelectSingleNode("/notes");
                            newRoot.AppendChild(Newnode);
                            doc.ReplaceChild(newRoot, root);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                    }
                }
                else
                {
                    // No Notes.xml exists yet, so a new notes document is built and saved. The
                    // Notes subfolder must already exist.
                    XmlDocument doc = new XmlDocument();
                    XmlNode userList = doc.CreateNode(XmlNodeType.Element, "notes", null);
                    XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "note", null);
                    XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                    subjectNode.InnerText = NoteSubject;
                    XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                    createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                    refNode.InnerText = Noteref;
                    XmlNode writernode = doc.CreateNode(XmlNodeType.Element, "notewriter", null);
                    writernode.InnerText = noteWriter;
                    XmlNode isinternalnode = doc.CreateNode(XmlNodeType.Element, "isinternal", null);
                    isinternalnode.InnerText = isinternal.ToString();

                    Newnode.AppendChild(subjectNode);
                    Newnode.AppendChild(createdOnNode);
                    Newnode.AppendChild(refNode);
                    Newnode.AppendChild(writernode);
                    Newnode.AppendChild(isinternalnode);

                    userList.AppendChild(Newnode);
                    doc.AppendChild(userList);
                    doc.Save(sfilename);
                    KHelperFunctions.KHelper.EncryptFileData(sfilename);
                    bflag = true;
                }
            }
            catch (Exception ex)
            {
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return bflag;
        }

        #endregion

        #region GDPR Requests
        /// <summary>
        /// Method to get all GDPR Requests
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllGDPRRequests(string GdprFolderPath, string sEmail, out string strerror)
        {
            // Returns the decrypted text of GdprFolderPath/sEmail/Requests/Requests.xml without
            // parsing it. The outputs work like GetAllIdentities.
            string strData = string.Empty;
            strerror = string.Empty;
            try
            {
                string sfilename = CombineWithinFolder(GdprFolderPath, sEmail, "Requests", "Requests.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        strerror = "Unable to decrypt the file: " + sfilename;
                    }
                    else
                    {
                        strData = sdecData;
                    }
                }
                else { strerror = "Can not list the documents , file: " + sfilename + " does not exists"; }
            }
            catch(Exception ex)
            { 
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return strData;
        }

        /// <summary>
        /// Appends a request to the per-email Requests/Requests.xml, creating the document when the
        /// file is missing or empty. The children are written in this order: subject, createdon,
        /// refno, requester, requesttype, status. UpdateGDPRRequestXMLFile finds status by its
        /// position, so this order has to stay. requestStatus defaults to "Pending". strerror is
        /// never set: failures are logged and return false.
        /// </summary>
        public static bool SaveGDPRRequestToFile(string GdprFolderPath, string sEmail, string requestSubject, string requestref, string requester, string requesttype, out string strerror,string requestStatus="Pending")
        {
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                string sfilename = CombineWithinFolder(GdprFolderPath, sEmail, "Requests", "Requests.xml");
                if (File.Exists(sfilename))
                {
                    string sEncData = File.ReadAllText(sfilename);
                    string sdecData = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application",
                            MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file","");
                        //decryption error
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(sEncData))
                        {
                            doc.LoadXml(sdecData);
                        }

                        XmlNodeList nodeList = doc.SelectNodes("/requests/request");
                        // Three cases follow from this query: requests already exist, the file was
                        // empty, or a bare requests root has none.
                        if (nodeList != null && nodeList.Count > 0)
                        {
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "request", null);
                            XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                            subjectNode.InnerText = requestSubject;
                            XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            refNode.InnerText = requestref;
                            XmlNode requesterNode = doc.CreateNode(XmlNodeType.Element, "requester", null);
                            requesterNode.InnerText = requester;
                            XmlNode requestTypeNode = doc.CreateNode(XmlNodeType.Element, "requesttype", null);
                            requestTypeNode.InnerText = requesttype;
                            XmlNode statusNode = doc.CreateNode(XmlNodeType.Element, "status", null);
                            statusNode.InnerText = requestStatus;

                            Newnode.AppendChild(subjectNode);
                            Newnode.AppendChild(createdOnNode);
                            Newnode.AppendChild(refNode);
                            Newnode.AppendChild(requesterNode);
                            Newnode.AppendChild(requestTypeNode);
                            // status must remain the sixth child, index 5, because
                            // UpdateGDPRRequestXMLFile writes to that position.
                            Newnode.AppendChild(statusNode);

                            XmlNode root = doc.SelectSingleNode("/requests");
                            XmlNode newRoot = doc.SelectSingleNode("/requests");
                            newRoot.AppendChild(Newnode);
                            doc.ReplaceChild(newRoot, root);
                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);

                            bflag = true;
                        }
                        else if (string.IsNullOrEmpty(sEncData)) // no file exists
                        {
                            // This branch is reached when the file exists but is empty. A requests
                            // root is created and attached once the request is built.
                            XmlNode userList = doc.CreateNode(XmlNodeType.Element, "requests", null);
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "request", null);
                            XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                            subjectNode.InnerText = requestSubject;
                            XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            refNode.InnerText = requestref;
                            XmlNode requesterNode = doc.CreateNode(XmlNodeType.Element, "requester", null);
                            requesterNode.InnerText = requester;
                            XmlNode requestTypeNode = doc.CreateNode(XmlNodeType.Element, "requesttype", null);
                            requestTypeNode.InnerText = requesttype;
                            XmlNode statusNode = doc.CreateNode(XmlNodeType.Element, "status", null);
                            statusNode.InnerText = requestStatus;

                            Newnode.AppendChild(subjectNode);
                            Newnode.AppendChild(createdOnNode);
                            Newnode.AppendChild(refNode);
                            Newnode.AppendChild(requesterNode);
                            Newnode.AppendChild(requestTypeNode);
                            Newnode.AppendChild(statusNode);

                            userList.AppendChild(Newnode);
                            doc.AppendChild(userList);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                        else
                        {
                            // This branch is reached when the decrypted root has no request
                            // children. The request is appended under the existing root, which
                            // must be named requests or the append throws.
                            XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "request", null);
                            XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                            subjectNode.InnerText = requestSubject;
                            XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                            refNode.InnerText = requestref;
                            XmlNode requesterNode = doc.CreateNode(XmlNodeType.Element, "requester", null);
                            requesterNode.InnerText = requester;
                            XmlNode requestTypeNode = doc.CreateNode(XmlNodeType.Element, "requesttype", null);
                            requestTypeNode.InnerText = requesttype;
                            XmlNode statusNode = doc.CreateNode(XmlNodeType.Element, "status", null);
                            statusNode.InnerText = requestStatus;

                            Newnode.AppendChild(subjectNode);
                            Newnode.AppendChild(createdOnNode);
                            Newnode.AppendChild(refNode);
                            Newnode.AppendChild(requesterNode);
                            Newnode.AppendChild(requestTypeNode);
                            Newnode.AppendChild(statusNode);

                            XmlNode root = doc.SelectSingleNode("/requests");
                            XmlNode newRoot = doc.SelectSingleNode("/requests");
                            newRoot.AppendChild(Newnode);
                            doc.ReplaceChild(newRoot, root);

                            doc.Save(sfilename);
                            KHelperFunctions.KHelper.EncryptFileData(sfilename);
                            bflag = true;
                        }
                    }
                }
                else
                {
                    // No Requests.xml exists yet, so a new requests document is built and saved.
                    // The Requests subfolder must already exist.
                    XmlDocument doc = new XmlDocument();
                    XmlNode userList = doc.CreateNode(XmlNodeType.Element, "requests", null);
                    XmlNode Newnode = doc.CreateNode(XmlNodeType.Element, "request", null);
                    XmlNode subjectNode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                    subjectNode.InnerText = requestSubject;
                    XmlNode createdOnNode = doc.CreateNode(XmlNodeType.Element, "createdon", null);
                    createdOnNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    XmlNode refNode = doc.CreateNode(XmlNodeType.Element, "refno", null);
                    refNode.InnerText = requestref;
                    XmlNode requesterNode = doc.CreateNode(XmlNodeType.Element, "requester", null);
                    requesterNode.InnerText = requester;
                    XmlNode requestTypeNode = doc.CreateNode(XmlNodeType.Element, "requesttype", null);
                    requestTypeNode.InnerText = requesttype;
                    XmlNode statusNode = doc.CreateNode(XmlNodeType.Element, "status", null);
                    statusNode.InnerText = requestStatus;

                    Newnode.AppendChild(subjectNode);
                    Newnode.AppendChild(createdOnNode);
                    Newnode.AppendChild(refNode);
                    Newnode.AppendChild(requesterNode);
                    Newnode.AppendChild(requestTypeNode);
                    Newnode.AppendChild(statusNode);

                    userList.AppendChild(Newnode);
                    doc.AppendChild(userList);
                    doc.Save(sfilename);
                    KHelperFunctions.KHelper.EncryptFileData(sfilename);
                    bflag = true;
                }
            }
            catch (Exception ex)
            {
                // Exception log calls
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return bflag;
        }

        public static bool GetGDPRGroupsForMember(string memberEmail, MySqlConnection connection, out string strError, out string strResult)
        {
            // Returns in strResult a grouplist XML with one name element for each group that
            // contains memberEmail. It returns true both when groups are found and when there are
            // none. An exception returns false with the exception message. The connection passed
            // in is closed in finally on every path.
            bool bflag = false;
            strError = string.Empty;
            MySqlDataReader mySqlDataReader = null;
            strResult = string.Empty;

            try
            {
                // Only the parameter is lowercased. The stored gdpr_user_email is compared as it
                // is, so whether mixed-case stored emails match depends on the column's collation.
                MySqlCommand mycmd = new MySqlCommand("SELECT a.gdpr_group_name FROM gdpr_groups a INNER JOIN gdpr_group_user b ON a.gdpr_group_id = b.gdpr_group_id WHERE b.gdpr_user_email=Lower(@memberemail)", connection);
                mycmd.Parameters.Add("@memberemail", MySqlDbType.VarChar).Value = memberEmail;
                mySqlDataReader = mycmd.ExecuteReader();

                strResult = "<grouplist>";
                if (mySqlDataReader.HasRows)
                {
                    while (mySqlDataReader.Read())
                    {
                        // Group names are trimmed before being written, so stray spaces stored in
                        // the name do not reach the output.
                        string name = mySqlDataReader[0].ToString().Trim();
                        strResult = strResult + "<name>" + name + "</name>";
                    }
                    bflag = true;
                    strResult = strResult + "</grouplist>";
                }
                else
                {
                    bflag = true;
                    strResult = strResult + "</grouplist>";
                    // With no rows the result is "<grouplist></grouplist>" and true, so callers
                    // tell "no groups" apart by the empty list, not by the flag.
                    return true;
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                // This returns false, because bflag has not been set on any path that can throw.
                return bflag;
            }
            finally
            {
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return bflag;
        }

        public static bool UpdateGDPRRequestXMLFile(string sGDPRRequestsXML, string sRefNo, string sStatus, out string strerror)
        {
            // Works on a requests file given by its full path. It finds the first request whose
            // refno equals sRefNo and sets that request's sixth child, the status written by
            // SaveGDPRRequestToFile, to sStatus. The refno test uses string.Equals, which compares
            // ordinally and with case, unlike the case-insensitive lookups elsewhere. When the
            // file is missing or no refno matches, it returns false with strerror empty.
            bool bflag = false;
            strerror = string.Empty;
            try
            {
                if (File.Exists(sGDPRRequestsXML))
                {
                    string sEncData = File.ReadAllText(sGDPRRequestsXML);
                    string sdecData = string.Empty;
                    KSecure.SymmIOS.Decrypt(sEncData, KSecure.Constants.IOSEXCHANGE, out sdecData);
                    XmlDocument doc = new XmlDocument();
                    // LoadXml throws on an empty or non-XML decryption result. The catch then logs
                    // the exception and puts its message in strerror.
                    doc.LoadXml(sdecData);

                    XmlNodeList nodeList = doc.SelectNodes("/requests/request");
                    if (nodeList.Count > 0)
                    {
                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            // node["refno"] is the first child element named refno, or null. The
                            // null test skips requests that lack one.
                            if (node["refno"] != null && node["refno"].InnerText.Equals(sRefNo))
                            {
                                XmlNode root = doc.SelectSingleNode("/requests");
                                XmlNode newRoot = doc.SelectSingleNode("/requests");

                                XmlNode oldNodeChange = node;
                                XmlNode newNodeChange = node;
                                if (oldNodeChange != null)
                                {
                                    // Children are selected by position: subject 0, createdon 1,
                                    // refno 2, requester 3, requesttype 4, status 5. A request
                                    // with fewer than six children makes this assignment fail, and
                                    // the catch reports it.
                                    newNodeChange.ChildNodes[5].InnerText = sStatus;
                                    newRoot.ReplaceChild(newNodeChange, oldNodeChange);
                                    doc.ReplaceChild(newRoot, root);
                                    // The status was changed in place, so saving the document and
                                    // passing the same path to EncryptFileData persists it.
                                    doc.Save(sGDPRRequestsXML);
                                    KHelperFunctions.KHelper.EncryptFileData(sGDPRRequestsXML);
                                    bflag = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application",
                System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,"","");
            }
            return bflag;
        }

        #endregion

        private static string CombineWithinFolder(string folderPath, params string[] parts)
        {
            // Joins folderPath with the given parts and returns the joined path, but only when its
            // fully resolved form stays inside folderPath. Otherwise it throws ArgumentException.
            // For example, "/data/gdpr" with "user1" and "Data.xml" gives
            // "/data/gdpr/user1/Data.xml". With "../other" and "Data.xml" it resolves to
            // "/data/other/Data.xml" and throws. segments puts the folder first, followed by the
            // parts in order.
            string[] segments = new string[parts.Length + 1];
            segments[0] = folderPath;
            Array.Copy(parts, 0, segments, 1, parts.Length);
            // Path.Combine starts over at any rooted part, so a part such as "/etc" yields
            // "/etc/Data.xml". The prefix check below then rejects that result.
            string combined = Path.Combine(segments);
            // An empty folderPath is treated as the current directory. Trailing separators are
            // trimmed and exactly one is added, so "/data/gdpr" and "/data/gdpr/" both become
            // "/data/gdpr/". Without the added separator, "/data/gdpr2/x" would also pass the
            // prefix test.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves "." and ".." segments and makes a relative path absolute
            // against the current directory, so the comparison sees where the path really points.
            string fullPath = Path.GetFullPath(combined);
            // The prefix test ignores case, so a folder spelled with different casing still counts
            // as inside. Anything resolving to the base folder itself or above it fails, because
            // the base carries a trailing separator.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The path does not lie within the folder: " + combined);
            }
            // The unresolved combined path is returned, not fullPath. If folderPath was relative,
            // the caller gets a relative path that is resolved against the current directory when
            // the file is opened.
            return combined;
        }
    }
}
