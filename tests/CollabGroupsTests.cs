/*
 * Drives the collab "group" and "audit" commands end to end. Each test builds an anonymous request
 * object, sends it through CollabSupport.fnRun and asserts on the Status, Message and Data of the
 * returned JObject. A lazily created root folder is stored once as the domain's storage setting
 * before the first workspace is added, and every helper that builds folder paths shares it.
 * Workspace names and identities get a per-run suffix so rows left by earlier runs don't match.
 * fnSeedFiles writes file documents straight into the domain's Files collection and matching
 * entries on disk, so the delete, search, tag and statistics tests have content without any upload
 * command.
 */
using System;
using System.IO;
using System.Linq;
using CollabService;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// 005 workspaces (obj "group") and collaboration audits (obj "audit") through BackEndHost collab, against the Mongo and
    /// GWP stand-ins. Domain grp-a.test (its collaboration configuration, white list @grp-a.test,@grp-b.test, and the corporate
    /// corp@grp-a.test are in stubs/gwp/gwp-data.xml); its Meta.Settings RootFolder is a temporary folder. Names carry a run id.
    /// </summary>
    public class CollabGroupsTests
    {
        /// <summary>
        /// Domain under test, used by fnId, fnFolder and almost every request. Identities outside
        /// it test the white list and other domains.
        /// </summary>
        private const string D = "grp-a.test";
        /// <summary>
        /// First eight hex characters of a fresh GUID, fixed for the process and shared by every
        /// test in the class. Suffixing names with it keeps exact-name assertions, such as the
        /// sorted workspace list, from seeing workspaces of earlier runs.
        /// </summary>
        private static readonly string m_strRun = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Lazy, so the settings command runs once, on first use from fnAdd or fnFolder. The
        /// default thread-safe mode gives concurrent callers the same folder. If the settings can't
        /// be stored, the assertion inside fails whichever test touched it first.
        /// </summary>
        private static readonly Lazy<string> m_strRoot = new Lazy<string>(() =>
        {
            string strRoot = TestSupport.fnNewFolder("collab-groups");
            // Workspace folders are created under <RootFolder>/<domain>/Collaboration, the layout
            // fnFolder rebuilds.
            Assert.True((bool)fnRun("settings", "create_update_settings", new { DomainId = D, IdentityType = 0, Settings = new { StorageSetting = new { RootFolder = strRoot } } })["Status"]);
            return strRoot;
        });

        private static JObject fnRun(string strObject, string strCommand, object objParameters, bool bEx = false)
        {
            return CollabSupport.fnRun(strObject, strCommand, objParameters, bEx);
        }

        private static string fnId(string strName)
        {
            return strName + "-" + m_strRun + "@" + D;
        }

        private static object fnMembers(params string[] arrIdentities)
        {
            return arrIdentities.Select(s => new { Identity = s, HasWrite = true }).ToArray();
        }

        private static JObject fnAdd(string strName, string strOwner, params string[] arrMembers)
        {
            // Reading Value before the request makes sure the domain has settings. Without them
            // add_group fails with Settings_not_available, as the refusal test shows for another
            // domain.
            string strRoot = m_strRoot.Value;
            // The name is suffixed, so "Plans" is sent as "Plans-<run>". The whole response is
            // returned so callers can check Status and Message before taking Data.
            return fnRun("group", "add_group", new { IdentityType = 0, DomainId = D, Group = new { Name = strName + "-" + m_strRun, Owner = strOwner, KeyGXK = "gxk-key", MemberRights = fnMembers(arrMembers) } });
        }

        private static string fnFolder(JObject objGroup)
        {
            // Uses foldername from the response, not Name, because a clashing name gets a folder
            // with an extra suffix (see the duplicate-name test).
            return Path.Combine(m_strRoot.Value, D, "Collaboration", (string)objGroup["foldername"]);
        }

        private static JObject fnDetails(string strGroupId)
        {
            // Only Data is returned and Status is not checked, so a failed read shows up in the
            // caller as a null dereference.
            return (JObject)fnRun("group", "get_group_details", new { GroupId = strGroupId, IdentityType = 0, DomainId = D })["Data"];
        }

        private static object fnWho(string strIdentity, object objGroupId = null)
        {
            // The group id is sent under both GroupId and groupid, so a command reading either key
            // gets it. It is null when only the identity matters.
            return new { Identity = strIdentity, IdentityType = 0, DomainId = D, GroupId = objGroupId, groupid = objGroupId };
        }

        // files of a workspace as the file jobs leave them: documents with FullPath "\Docs\a.txt" (folders end with '\'), and the files on disk
        private static string[] fnSeedFiles(JObject objGroup, string strBy, params string[] arrPaths)
        {
            // The database and collection are named after the domain with the dot replaced by an
            // underscore, the same form the settings tests see as DomainName.
            IMongoCollection<FileDoc> objFiles = new MongoClient(CollabConstants.fnGetClientSettings("grp-a_test")).GetDatabase("grp-a_test").GetCollection<FileDoc>("Files");
            return arrPaths.Select(strPath =>
            {
                // Trimming backslashes and swapping separators maps "\Docs\a.txt" to "<workspace
                // folder>/Docs/a.txt" on any OS.
                string strDisk = Path.Combine(fnFolder(objGroup), strPath.Trim('\\').Replace('\\', Path.DirectorySeparatorChar));
                // A trailing backslash marks a folder entry, so the directory itself is created.
                // For a file only its parent is created.
                Directory.CreateDirectory(strPath.EndsWith("\\") ? strDisk : Path.GetDirectoryName(strDisk));
                if (!strPath.EndsWith("\\"))
                {
                    // The content is the path text; only the file's existence is checked later.
                    File.WriteAllText(strDisk, strPath);
                }
                // Two transactions per file: one "added" and one view. The statistics test expects
                // a single seeded file to count as one file opened, no file uploaded and 10 B of
                // space.
                FileDoc objFile = new FileDoc { FullPath = strPath, GroupId = (string)objGroup["Id"], FileType = 2, CurrentStatus = 1, Owner = strBy, Size = 10, ModifiedOn = DateTime.UtcNow,
                    Transactions = new System.Collections.Generic.List<TransactionDoc> { new TransactionDoc { Action = 1, Size = 10, Time = DateTime.UtcNow, Comment = "added", ActionBy = strBy },
                        new TransactionDoc { Action = 6, Time = DateTime.UtcNow, Comment = "VIEW ACTION", ActionBy = strBy } } };
                objFiles.InsertOne(objFile);
                // Id is read after InsertOne so it is the stored document's id. The returned array
                // keeps the order of arrPaths, which later tests index into.
                return objFile.Id;
            }).ToArray();
        }

        [Fact]
        public void AddGroupsThenListThemAndReadDetails()
        {
            string strOwner = fnId("alice"), strMember = fnId("carl");
            // One member is from grp-b.test, which the white list allows, and one is from the
            // domain itself.
            JObject objAdd = fnAdd("Plans", strOwner, "bob-" + m_strRun + "@grp-b.test", strMember);
            // e-mail attributes given with the workspace's public key are stored secured (GXK)
            string strKey;
            // The public half of a 1024-bit RSA key, as XML and then Base64, is passed as
            // EncryptionKey. ValidateGXK below checks that the stored email_attributes came back
            // secured.
            using (var objRSA = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
            {
                strKey = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(objRSA.ToXmlString(false)));
            }
            JObject objAdd2 = fnRun("group", "add_group", new { IdentityType = 0, DomainId = D, Group = new { Name = "Notes-" + m_strRun, Owner = strOwner, KeyGXK = "gxk-key",
                email_attributes = "{\"cc\":\"x@grp-a.test\"}", EncryptionKey = strKey, MemberRights = fnMembers(strMember) } });
            Assert.True((bool)objAdd["Status"], objAdd.ToString());
            Assert.True((bool)objAdd2["Status"], objAdd2.ToString());
            Assert.True(Directory.Exists(fnFolder((JObject)objAdd["Data"])));
            Assert.True(Directory.Exists(fnFolder((JObject)objAdd2["Data"])));
            Assert.True(KHelperFunctions.KValidation.ValidateGXK((string)objAdd2["Data"]["email_attributes"]));
            string strId = (string)objAdd["Data"]["Id"];

            // The shared member belongs to both workspaces. Names are sorted because the list
            // order is not asserted.
            Assert.Equal(new[] { "Notes-" + m_strRun, "Plans-" + m_strRun }, fnRun("group", "get_groups", fnWho(strMember))["Data"].Select(g => (string)g["Name"]).OrderBy(s => s));
            // The cross-domain member was added only to the first workspace.
            Assert.Single(fnRun("group", "get_groups", fnWho("bob-" + m_strRun + "@grp-b.test"))["Data"]);
            Assert.Equal(2, fnRun("group", "get_groups", fnWho(strMember), true)["Data"].Count());
            // With a GroupId, the api variant narrows the result to that single workspace.
            JObject objForApi = fnRun("group", "get_groups_for_api", fnWho(strMember, strId), true);
            Assert.Equal(strId, (string)objForApi["Data"].Single()["Id"]);
            JObject objDetails = fnDetails(strId);
            Assert.Equal(strOwner, (string)objDetails["Owner"]);
            Assert.Equal(2, objDetails["MemberRights"].Count());
        }

        [Fact]
        public void EditGroupImportMembersEmailAttributesAndEmptyTime()
        {
            string strOwner = fnId("erin");
            JObject objGroup = (JObject)fnAdd("Budget", strOwner, fnId("finn"))["Data"];
            string strId = (string)objGroup["Id"];
            // An edit carries the owner as Identity and the existing foldername along with the new
            // name, key, description and full member list.
            JObject objEdit = fnRun("group", "edit_group", new { GroupId = strId, DomainId = D, Identity = strOwner, IdentityType = 0,
                Group = new { Name = "Budget 2-" + m_strRun, Owner = strOwner, KeyGXK = "gxk-2", foldername = (string)objGroup["foldername"], Description = "second", MemberRights = fnMembers(fnId("finn"), fnId("gina")) } });
            Assert.True((bool)objEdit["Status"], objEdit.ToString());
            Assert.Equal("Budget 2-" + m_strRun, (string)objEdit["Data"]["Name"]);
            Assert.Equal(2, objEdit["Data"]["MemberRights"].Count());

            // The import changes the key and the members but not the name: the details below still
            // show the edited name, and the edit's description survives.
            JObject objImport = fnRun("group", "edit_group_from_import", new { GroupId = strId, DomainId = D, Identity = strOwner, IdentityType = 0,
                Group = new { Name = "ignored", Owner = strOwner, KeyGXK = "gxk-3", foldername = (string)objGroup["foldername"], MemberRights = fnMembers(fnId("hugo")) } });
            Assert.True((bool)objImport["Status"], objImport.ToString());
            Assert.True((bool)fnRun("group", "update_email_attribute_for_group", new { GroupId = strId, DomainId = D, Identity = strOwner, IdentityType = 0, strEmailAttributes = "attrs" })["Status"]);
            // This command reads the id from GroupID, spelled with a capital D.
            Assert.True((bool)fnRun("group", "reset_empty_workspace_time", new { GroupID = strId, DomainId = D, IdentityType = 0 })["Status"]);

            JObject objDetails = fnDetails(strId);
            Assert.Equal("Budget 2-" + m_strRun, (string)objDetails["Name"]);
            Assert.Equal("second", (string)objDetails["Description"]);
            Assert.Equal("gxk-3", (string)objDetails["KeyGXK"]);
            Assert.Equal(fnId("hugo"), (string)objDetails["MemberRights"].Single()["Identity"]);
            Assert.Equal("attrs", (string)objDetails["email_attributes"]);
            // A five-minute margin lets the timestamp set by the reset pass despite clock skew or
            // a slow run.
            Assert.True((DateTime)objDetails["workspace_empty_on"] > DateTime.UtcNow.AddMinutes(-5));
        }

        [Fact]
        public void DeleteSeveralGroupsThenUndeleteThem()
        {
            string strOwner = fnId("ivan");
            JObject objOne = (JObject)fnAdd("Old", strOwner, fnId("jane"))["Data"], objTwo = (JObject)fnAdd("Older", strOwner, fnId("jane"))["Data"];
            // Only the first workspace gets files: a folder, a file inside it and a file at the
            // root.
            string[] arrFiles = fnSeedFiles(objOne, strOwner, "\\Docs\\", "\\Docs\\a.txt", "\\b.txt");
            // Comma-separated ids make one call delete, and later undelete, both workspaces.
            string strIds = objOne["Id"] + "," + objTwo["Id"];

            JObject objDelete = fnRun("group", "delete_group", new { GroupId = strIds, DomainId = D, Identity = strOwner, IdentityType = 0 });
            Assert.True((bool)objDelete["Status"], objDelete.ToString());
            Assert.False(Directory.Exists(fnFolder(objOne)));
            // Deleting renames the workspace folder to <folder>_<groupId> instead of removing it.
            Assert.True(Directory.Exists(fnFolder(objOne) + "_" + objOne["Id"]));
            // files and folders renamed path_<fileId> on disk, marked deleted (4)
            Assert.True(File.Exists(Path.Combine(fnFolder(objOne) + "_" + objOne["Id"], "Docs_" + arrFiles[0], "a.txt_" + arrFiles[1])));
            Assert.True(File.Exists(Path.Combine(fnFolder(objOne) + "_" + objOne["Id"], "b.txt_" + arrFiles[2])));
            // Status 2 marks a deleted workspace; it reads 1 again after the undelete below.
            Assert.Equal(2, (int)fnDetails((string)objOne["Id"])["Status"]);
            Assert.Empty(fnRun("group", "get_groups", fnWho(fnId("jane")))["Data"]);
            // Deleted workspaces drop out of get_groups and show up only in this list.
            Assert.Equal(2, fnRun("group", "get_groups_deleted", fnWho(fnId("jane")), true)["Data"].Count());

            JObject objUndelete = fnRun("group", "undelete_group", new { GroupId = strIds, DomainId = D, Identity = strOwner, IdentityType = 0 });
            Assert.True((bool)objUndelete["Status"], objUndelete.ToString());
            // Undelete restores the folder under its original name.
            Assert.True(Directory.Exists(fnFolder(objTwo)));
            Assert.Equal(1, (int)fnDetails((string)objTwo["Id"])["Status"]);
            Assert.Equal(2, fnRun("group", "get_groups", fnWho(fnId("jane")))["Data"].Count());
        }

        [Fact]
        public void GroupFilesSearchAndTags()
        {
            string strOwner = fnId("kate");
            JObject objGroup = (JObject)fnAdd("Files", strOwner, fnId("liam"))["Data"];
            string strId = (string)objGroup["Id"];
            string[] arrFiles = fnSeedFiles(objGroup, strOwner, "\\Reports\\", "\\Reports\\q1 report.txt", "\\notes.txt");

            // The folder entry counts, so three entries are returned.
            Assert.Equal(3, fnRun("group", "get_group_files", fnWho(fnId("liam"), strId), true)["Data"].Count());
            Assert.Equal(3, fnRun("group", "get_group_files_for_api", fnWho(fnId("liam"), strId), true)["Data"].Count());
            // Adding fileId narrows the api result to that one file.
            JObject objOne = fnRun("group", "get_group_files_for_api", new { Identity = fnId("liam"), IdentityType = 0, DomainId = D, GroupId = strId, fileId = arrFiles[2] }, true);
            Assert.Equal("\\notes.txt", (string)objOne["Data"].Single()["FullPath"]);
            // The upper-case filter still finds the lower-case file name, and only the file entry
            // comes back. Its strPath is built as owner\workspace name\path, not as a disk path.
            JObject objSearch = fnRun("group", "search_text", new { Identity = fnId("liam"), IdentityType = 0, DomainId = D, GroupId = strId, FilterOn = "REPORT" }, true);
            Assert.Equal(strOwner + "\\Files-" + m_strRun + "\\Reports\\q1 report.txt", (string)objSearch["Data"].Single()["strPath"]);

            // the two ids only (the client sends no update_all_files nor folder_path), then every file of the workspace
            string strIds = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(arrFiles[1] + "|" + arrFiles[2]));
            Assert.True((bool)fnRun("group", "update_tags", new { GroupId = strId, DomainId = D, Identity = strOwner, IdentityType = 0, Tags = "finance", updateids = strIds })["Status"]);
            JToken objFiles = fnRun("group", "get_group_files", fnWho(strOwner, strId), true)["Data"];
            // The folder entry was not among the ids, so it keeps an empty tag.
            Assert.Equal(new[] { "", "finance", "finance" }, objFiles.Select(f => (string)f["Tag"]).OrderBy(s => s));
            // "financ" matches the tag as a partial string, and Path limits the search to
            // \Reports. That leaves the report file and excludes notes.txt at the root.
            Assert.Single(fnRun("group", "search_text", new { Identity = strOwner, IdentityType = 0, DomainId = D, GroupId = strId, FilterOn = "financ", Path = "\\Reports" }, true)["Data"]);
            // update_all_files with an empty folder_path tags every entry of the workspace, the
            // folder included.
            Assert.True((bool)fnRun("group", "update_tags", new { GroupId = strId, DomainId = D, Identity = strOwner, IdentityType = 0, Tags = "all", update_all_files = true, folder_path = "" })["Status"]);
            Assert.All(fnRun("group", "get_group_files", fnWho(strOwner, strId), true)["Data"], f => Assert.Equal("all", (string)f["Tag"]));
        }

        [Fact]
        public void LastActivityAuditsAndWorkspaceStatistics()
        {
            string strOwner = fnId("mona");
            JObject objGroup = (JObject)fnAdd("Stats", strOwner, fnId("nick"))["Data"];
            // The second workspace makes "Workspaces Created" read 2 in the statistics below.
            fnAdd("Stats2", strOwner, fnId("nick"));
            fnSeedFiles(objGroup, strOwner, "\\s.txt");
            JObject objLA = fnRun("audit", "get_la", new { DomainId = D, IdentityType = 0, Identity = fnId("nick") });
            Assert.True((bool)objLA["Status"], objLA.ToString());
            // The last-activity value under key "2" must be no earlier than the LastActivity the
            // workspace had when it was created.
            Assert.True((DateTime)objLA["Data"]["2"] >= (DateTime)objGroup["LastActivity"]);

            // SearchFor "Stats-<run>" does not match "Stats2-<run>", so exactly one add_group
            // audit is found.
            JObject objAudits = fnRun("audit", "get_audits", new { DomainId = D, SearchFor = "Stats-" + m_strRun, Limit = 10, Skip = 0 }, true);
            Assert.Equal("add_group", (string)objAudits["Data"]["AuditResult"].Single()["Action"]);
            Assert.Equal(1, (int)objAudits["Data"]["TotalDisplayRecords"]);

            // The window runs from one hour before to one hour after now, in the sortable "s"
            // format, so everything created in this test falls inside it.
            string strRange = "<startdate>" + DateTime.UtcNow.AddHours(-1).ToString("s") + "</startdate><enddate>" + DateTime.UtcNow.AddHours(1).ToString("s") + "</enddate>";
            // Statistics take an XML parameter string rather than an object. A userlogin asks for
            // one user's figures.
            JObject objUser = fnRun("audit", "get_workspace_statistics", "<gwp><parameters><userlogin>" + strOwner + "</userlogin>" + strRange + "</parameters></gwp>", true);
            Assert.True((bool)objUser["Status"], objUser.ToString());
            // Every figure follows from this test: two workspaces created, one seeded file with
            // one view transaction, and a document Size of 10.
            Assert.Contains("<key>Workspaces Created </key><value>2</value><key>Files Uploaded</key><value>0</value><key>Files Opened</key><value>1</value><key>Total Space Used (grp-a.test)*</key><value>10 B</value>", (string)objUser["Data"]);
            // A corporatelogin reports per domain, listing grp-b.test and adding a total across
            // all domains.
            JObject objCorporate = fnRun("audit", "get_workspace_statistics", "<gwp><parameters><corporatelogin>corp@grp-a.test</corporatelogin>" + strRange + "</parameters></gwp>", true);
            Assert.True((bool)objCorporate["Status"], objCorporate.ToString());
            Assert.Contains("<value>grp-b.test</value>", (string)objCorporate["Data"]);
            Assert.Contains("Total Space Used (All Domains)*", (string)objCorporate["Data"]);
        }

        /// <summary>
        /// Every refusal here comes back as Status false with a Message, not as an exception.
        /// </summary>
        [Fact]
        public void EmptyDomainOrDomainWithoutSettingsIsRefused()
        {
            // grp-none.test has a collaboration configuration at GWP but no Meta.Settings
            string strOwner = "olga-" + m_strRun + "@grp-none.test";
            JObject objAdd = fnRun("group", "add_group", new { IdentityType = 0, DomainId = "grp-none.test", Group = new { Name = "X-" + m_strRun, Owner = strOwner, KeyGXK = "k", MemberRights = fnMembers("pete@grp-none.test") } });
            Assert.False((bool)objAdd["Status"]);
            // The message is compared exactly, including the domain appended at its end.
            Assert.Equal("Failed_to_add_groupSettings_not_available grp-none.test", (string)objAdd["Message"]);
            // An empty DomainId is refused before any workspace lookup.
            Assert.False((bool)fnRun("group", "get_groups", new { Identity = strOwner, IdentityType = 0, DomainId = "" })["Status"]);
            Assert.False((bool)fnRun("group", "get_groups", new { Identity = strOwner, IdentityType = 0, DomainId = "grp-none.test" }, true)["Status"]);
            Assert.False((bool)fnRun("audit", "get_la", new { DomainId = "", IdentityType = 0, Identity = strOwner })["Status"]);
            Assert.False((bool)fnRun("group", "update_tags", new { GroupId = "x", DomainId = "", Identity = strOwner, IdentityType = 0, Tags = "t" })["Status"]);
            // An unknown command name gives Message "Invalid command".
            Assert.Equal("Invalid command", (string)fnRun("group", "no_such_command", fnWho(strOwner))["Message"]);
        }

        [Fact]
        public void OnlyTheOwnerDeletesAndOnlyWhenTheConfigurationAllowsIt()
        {
            string strOwner = fnId("quin");
            JObject objGroup = (JObject)fnAdd("Keep", strOwner, fnId("rita"))["Data"];
            // A member who is not the owner can't delete. The status stays 1 and the folder stays
            // in place.
            JObject objDelete = fnRun("group", "delete_group", new { GroupId = (string)objGroup["Id"], DomainId = D, Identity = fnId("rita"), IdentityType = 0 });
            Assert.False((bool)objDelete["Status"]);
            Assert.Equal(1, (int)fnDetails((string)objGroup["Id"])["Status"]);
            Assert.True(Directory.Exists(fnFolder(objGroup)));
            // dave@grp-a.test has his own configuration: no create, no delete
            JObject objDave = fnRun("group", "delete_group", new { GroupId = (string)objGroup["Id"], DomainId = D, Identity = "dave@grp-a.test", IdentityType = 0 });
            Assert.Equal("Deleting group is disabled for the identity dave@grp-a.test", (string)objDave["Message"]);
            // The same configuration also blocks creating a workspace.
            Assert.False((bool)fnRun("group", "add_group", new { IdentityType = 0, DomainId = D, Group = new { Name = "Dave-" + m_strRun, Owner = "dave@grp-a.test", KeyGXK = "k", MemberRights = fnMembers(fnId("rita")) } })["Status"]);
            // undelete of a workspace that is not deleted
            Assert.False((bool)fnRun("group", "undelete_group", new { GroupId = (string)objGroup["Id"], DomainId = D, Identity = strOwner, IdentityType = 0 })["Status"]);
        }

        [Fact]
        public void MembersOutsideTheWhiteListAndDuplicateNames()
        {
            string strOwner = fnId("sara");
            // A single member outside the white list (other.test) refuses the whole add.
            JObject objAdd = fnAdd("Open", strOwner, fnId("tom"), "uma@other.test");
            Assert.False((bool)objAdd["Status"]);
            Assert.Equal("Based on your identity's settings, you can only share documents with people having Approved Domain Email IDs.", (string)objAdd["Message"]);
            // The same name succeeds here because the refused add created nothing.
            JObject objGroup = (JObject)fnAdd("Open", strOwner, fnId("tom"))["Data"];
            JObject objEdit = fnRun("group", "edit_group", new { GroupId = (string)objGroup["Id"], DomainId = D, Identity = strOwner, IdentityType = 0,
                Group = new { Name = (string)objGroup["Name"], Owner = strOwner, KeyGXK = "k", foldername = (string)objGroup["foldername"], MemberRights = fnMembers("uma@other.test") } });
            Assert.Equal((string)objAdd["Message"], (string)objEdit["Message"]);
            // An edit sent by a member rather than the owner is refused.
            JObject objNotOwner = fnRun("group", "edit_group", new { GroupId = (string)objGroup["Id"], DomainId = D, Identity = fnId("tom"), IdentityType = 0,
                Group = new { Name = (string)objGroup["Name"], Owner = strOwner, KeyGXK = "k", MemberRights = fnMembers(fnId("tom")) } });
            Assert.False((bool)objNotOwner["Status"]);

            // the same name: refused for the same owner, a folder of its own for another owner
            Assert.Contains("already exists", (string)fnAdd("Open", strOwner, fnId("tom"))["Message"]);
            // Another owner may reuse the name. The folder then gets an extra "_" suffix after the
            // suffixed name.
            JObject objOther = fnAdd("Open", fnId("vera"), fnId("tom"));
            Assert.True((bool)objOther["Status"], objOther.ToString());
            Assert.StartsWith("Open-" + m_strRun + "_", (string)objOther["Data"]["foldername"]);
            Assert.True(Directory.Exists(fnFolder((JObject)objOther["Data"])));
        }
    }
}
