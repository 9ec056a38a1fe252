/*
 * Runs the collaboration service's file commands end to end and checks each result in three
 * places: the reply's Status and Data, the files under the root folder, and the documents read
 * directly from the domain's Files collection. Each test builds a new Domain. The Domain first
 * registers a root folder through the settings command, then opens that domain's Mongo database
 * and inserts a workspace group with three members who have different rights. Commands go through
 * Domain.fnRun, which fills in domain and identity defaults before calling CollabSupport.fnRun.
 * fnAdd and fnUpdate cut byte arrays into compressed base64 packets, and fnDownload joins
 * downloaded chunks back together.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CollabService;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// 005 collaboration files: every "file" command through BackEndHost collab, against the Mongo stand-in and a temporary
    /// root folder of a domain of its own (Meta.Settings made by settings create_update_settings).
    /// </summary>
    public class CollabFilesTests
    {
        /// <summary>
        /// Domain.fnRun appends the domain id to any identity ending in "@", so these become
        /// different member identities in every test's domain.
        /// </summary>
        private const string OWNER = "owner@", WRITER = "writer@", READER = "reader@";

        // a domain of its own with its root folder, and a workspace: the owner, a writer (all rights) and a reader (download only)
        private sealed class Domain
        {
            public string Id, Root, GroupId, Folder;
            public IMongoDatabase Db;

            public Domain()
            {
                // A random id of ten hex digits keeps each test's settings, folders and database
                // apart from those of other tests.
                Id = "f" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".test";
                Root = TestSupport.fnNewFolder("collab-files");
                // The settings must exist before any file command runs; DispatcherRulesAndRefusals
                // shows that a domain without settings is refused.
                Assert.True((bool)CollabSupport.fnRun("settings", "create_update_settings",
                    new { DomainId = Id, IdentityType = 0, Settings = new { StorageSetting = new { RootFolder = Root } } })["Status"]);
                // MongoDB database names cannot contain '.', so the dots become underscores:
                // "fabc.test" gives database "fabc_test".
                string strDb = Id.Replace('.', '_');
                Db = new MongoClient(CollabConstants.fnGetClientSettings(strDb)).GetDatabase(strDb);
                // The default workspace; fnAddGroup also sets Folder to its folder on disk.
                GroupId = fnAddGroup("ws");
            }

            // group add_group needs the GWP's SECURE_COLLAB configuration (the groups helper's part): the doc is put in as add_group puts it
            public string fnAddGroup(string strName)
            {
                // The writer has every right plus Reviewer, which toggle_review needs. The reader
                // has only HasDownload, so every writing command the reader sends is expected to
                // be refused.
                GroupDoc objGroup = new GroupDoc
                {
                    Id = ObjectId.GenerateNewId().ToString(), Name = strName, foldername = strName, Owner = OWNER + Id, Status = 1, KeyGXK = "a2V5",
                    CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow, valid_till = DateTime.UtcNow.AddYears(1),
                    MemberRights = new[]
                    {
                        new MemberRightDoc { Identity = WRITER + Id, HasWrite = true, HasAddFile = true, HasDownload = true, HasDelete = true, Reviewer = true },
                        new MemberRightDoc { Identity = READER + Id, HasDownload = true }
                    }
                };
                Db.GetCollection<GroupDoc>("Groups").InsertOne(objGroup);
                // Each call overwrites Folder, so after a second group is added it points at the
                // newest group's folder. RenameMoveAndCopyFilesAndFolders depends on this.
                Folder = Path.Combine(Root, Id, "Collaboration", strName);
                Directory.CreateDirectory(Folder);
                return objGroup.Id;
            }

            public JObject fnRun(string strCommand, object objParameters, bool bEx = false)
            {
                JObject jo = JObject.FromObject(objParameters);
                // The ?? keeps a value the caller gave, which lets a test name another DomainId or
                // IdentityType.
                jo["DomainId"] = jo["DomainId"] ?? Id;
                jo["IdentityType"] = jo["IdentityType"] ?? 0;
                // Only an Identity ending in "@" is completed. Other fields such as ActionBy must
                // carry the full identity.
                if (jo["Identity"] != null && ((string)jo["Identity"]).EndsWith("@"))
                    jo["Identity"] = (string)jo["Identity"] + Id;
                // The parameters are sent as a JSON string; bEx is passed on unchanged.
                return CollabSupport.fnRun("file", strCommand, jo.ToString(), bEx);
            }

            // add_file_init, then the packets as LocalWrapper.addFile sends them (base64 gzip, 1-based strings); Data: the FileDoc
            public JObject fnAdd(string strPath, byte[] aData, string strType = "2", string strIdentity = OWNER, int nChunk = 1000)
            {
                // Only workspace files (FileType "2") carry the GroupId. Personal files send null.
                JObject joInit = fnRun("add_file_init", new { Identity = strIdentity, FileType = strType, File = new { FullPath = strPath, GroupId = strType == "2" ? GroupId : null, Comment = "c" } });
                // With null data only the init is sent. Tests use this to create folder entries
                // (paths ending in a backslash) and to check refusals at init.
                if (!(bool)joInit["Status"] || aData == null)
                    return joInit;
                // Floor division plus an inclusive loop gives nTotal + 1 packets. For example,
                // 2500 bytes gives nTotal 2, so three packets of 1000, 1000 and 500 bytes. An
                // exact multiple such as 1000 bytes gives two packets, the second one empty.
                int nTotal = aData.Length / nChunk;
                JObject joReply = null;
                for (int i = 0; i <= nTotal; i++)
                {
                    byte[] aPart = aData.Skip(i * nChunk).Take(nChunk).ToArray();
                    joReply = fnRun("add_file", new
                    {
                        Identity = strIdentity, FileType = strType, FileId = (string)joInit["Data"]["Id"], SequenceNumber = (i + 1).ToString(), TotalPackets = (nTotal + 1).ToString(),
                        Data = Convert.ToBase64String(CollabConstants.fnCompress(aPart)), Comment = "c", VersionCount = 3
                    });
                    // Every packet must succeed, so fnAdd can only check a refusal at init, not a
                    // refused packet.
                    Assert.True((bool)joReply["Status"], joReply.ToString());
                }
                // The last packet's reply is returned; its Data holds the finished file document.
                return joReply;
            }
        }

        private static byte[] fnBytes(int nLength, int nSeed)
        {
            byte[] a = new byte[nLength];
            // A fixed seed gives the same bytes on every run, so written and read-back data can be
            // compared.
            new Random(nSeed).NextBytes(a);
            return a;
        }

        private static void fnOk(JObject jo)
        {
            Assert.True((bool)jo["Status"], jo.ToString());
        }

        private static void fnRefused(JObject jo)
        {
            Assert.False((bool)jo["Status"], jo.ToString());
        }

        [Fact]
        public void AddFilesThenListAndDetails()
        {
            Domain d = new Domain();
            byte[] aFirst = fnBytes(2500, 1);
            // 2500 bytes arrive in three packets, and the backslash path turns into nested folders
            // under the workspace folder.
            JObject joFile = d.fnAdd("\\docs\\sub\\a.bin", aFirst);
            Assert.Equal(1, (int)joFile["Data"]["CurrentStatus"]);
            Assert.Equal(aFirst, File.ReadAllBytes(Path.Combine(d.Folder, "docs", "sub", "a.bin")));
            string strSource = Path.Combine(d.Root, "source.txt");
            File.WriteAllText(strSource, "from the server");
            JObject joInit = d.fnRun("add_file_init", new { Identity = WRITER, FileType = "2", File = new { FullPath = "\\docs\\b.txt", GroupId = d.GroupId } });
            fnOk(joInit);
            // The packet has empty Data and a SourcePath, so the file's content comes from a file
            // already on the server.
            fnOk(d.fnRun("add_file", new { Identity = WRITER, FileType = "2", FileId = (string)joInit["Data"]["Id"], SequenceNumber = "1", TotalPackets = "1", Data = "", SourcePath = strSource }));
            Assert.Equal("from the server", File.ReadAllText(Path.Combine(d.Folder, "docs", "b.txt")));
            // personal files (FileType 1)
            byte[] aMine = fnBytes(1500, 2);
            fnOk(d.fnAdd("\\mine\\p.bin", aMine, "1"));
            // Personal files are stored under the owner's MyFolder inside the domain folder, not
            // under Collaboration.
            Assert.Equal(aMine, File.ReadAllBytes(Path.Combine(d.Root, d.Id, OWNER + d.Id, "MyFolder", "mine", "p.bin")));

            // Folders implied by file paths are listed too, with a trailing backslash. The list is
            // sorted ordinally because the reply's order is not checked.
            JObject joList = d.fnRun("get_list", new { Identity = OWNER, FileType = "2", Path = "\\" });
            fnOk(joList);
            Assert.Equal(new[] { "\\docs\\", "\\docs\\b.txt", "\\docs\\sub\\", "\\docs\\sub\\a.bin" },
                joList["Data"][0]["FilesInGroup"].Select(f => (string)f["FullPath"]).OrderBy(s => s, StringComparer.Ordinal));
            // With bEx set, a numeric FileType of 2 is accepted here; DispatcherRulesAndRefusals
            // shows a numeric 1 being refused.
            fnOk(d.fnRun("get_list", new { Identity = OWNER, FileType = 2, Path = "\\" }, true));
            JObject joMine = d.fnRun("get_list", new { Identity = OWNER, FileType = "1", Path = "\\" });
            Assert.Equal("\\mine\\p.bin", (string)joMine["Data"].Single()["FullPath"]);
            Assert.Equal("\\docs\\sub\\a.bin", (string)d.fnRun("get_file_details", new { Identity = OWNER, FileId = (string)joFile["Data"]["Id"] })["Data"]["FullPath"]);
            Assert.Equal(d.GroupId, (string)d.fnRun("get_folder_details", new { Identity = READER, FullPath = "\\docs\\sub\\", GroupId = d.GroupId })["Data"]["GroupId"]);
            Assert.Equal(d.Root, (string)d.fnRun("get_root_folder_path_for_file", new { })["Data"]);
            // 2500 + 15 (the length of "from the server") + 1500 = 4015. The total includes the
            // file the writer added.
            Assert.Equal(2500 + 15 + 1500, (long)d.fnRun("get_consumed_storage_size", new { Identity = OWNER })["Data"]);
        }

        private static string fnId(JObject jo)
        {
            return (string)jo["Data"]["Id"];
        }

        // packets of a new version, as LocalWrapper sends them for an update (Type, IAScore)
        private static JObject fnUpdate(Domain d, string strId, byte[] aData, string strIdentity, string strType = "2", object objExtra = null)
        {
            JObject joReply = null;
            // Rounding up: 2200 bytes gives three packets. An empty array sends no packet and
            // returns null.
            for (int i = 0, nTotal = (aData.Length + 999) / 1000; i < nTotal; i++)
            {
                JObject jo = JObject.FromObject(new
                {
                    Identity = strIdentity, FileType = strType, FileId = strId, SequenceNumber = (i + 1).ToString(), TotalPackets = nTotal.ToString(),
                    Data = Convert.ToBase64String(CollabConstants.fnCompress(aData.Skip(i * 1000).Take(1000).ToArray())), Comment = "v", VersionCount = 3, Type = -1, IAScore = ""
                });
                if (objExtra != null) jo.Merge(JObject.FromObject(objExtra));
                joReply = d.fnRun("update_file", jo);
            }
            return joReply;
        }

        [Fact]
        public void UpdateFileVersionsHashStatusAndTransactions()
        {
            Domain d = new Domain();
            JObject joAdd = d.fnAdd("\\u\\a.bin", fnBytes(1800, 3));
            // FileCopyPath is relative to Root and uses backslashes, which are turned into '/'
            // before the path is used on disk.
            string strId = fnId(joAdd), strFirstCopy = d.Root + ((string)joAdd["Data"]["Transactions"][0]["FileCopyPath"]).Replace('\\', '/');
            Assert.True(File.Exists(strFirstCopy));
            string strDisk = Path.Combine(d.Folder, "u", "a.bin");
            byte[] aNew = fnBytes(2200, 4);
            JObject joNew = fnUpdate(d, strId, aNew, WRITER, "2", new { VersionCount = 1 });
            fnOk(joNew);
            Assert.Equal(2, (int)joNew["Data"]["CurrentVersion"]);
            Assert.Equal(aNew, File.ReadAllBytes(strDisk));
            string strCopy = (string)joNew["Data"]["Transactions"].Last["FileCopyPath"];
            Assert.Equal(aNew, File.ReadAllBytes(d.Root + strCopy.Replace('\\', '/')));
            Assert.False(File.Exists(strFirstCopy));
            // AutoSave (from a server path): the file and its hash and size, no new version
            string strSource = Path.Combine(d.Root, "v3.txt");
            File.WriteAllText(strSource, "third");
            // AutoSave replaces the content and the size (5, the length of "third") but keeps
            // CurrentVersion at 2.
            JObject joAuto = d.fnRun("update_file", new { Identity = OWNER, FileType = "2", FileId = strId, SequenceNumber = "1", TotalPackets = "1", Data = "", SourcePath = strSource, VersionCount = 3, Type = -1, AutoSave = "true" });
            Assert.Equal(2, (int)joAuto["Data"]["CurrentVersion"]);
            Assert.Equal(5, (long)joAuto["Data"]["Size"]);
            Assert.Equal("third", File.ReadAllText(strDisk));
            // All three packets are sent, but only the last reply is checked.
            fnRefused(fnUpdate(d, strId, aNew, READER));

            File.WriteAllText(strDisk, "changed on the disk");
            // The file was changed outside the service; update_file_hash re-reads it and reports
            // 19, the length of "changed on the disk".
            Assert.Equal(19, (long)d.fnRun("update_file_hash", new { Identity = WRITER, FileId = strId })["Data"]["Size"]);
            fnOk(d.fnRun("update_file_status", new { Identity = WRITER, FileType = "2", FileId = strId, FileStatus = 6 }));
            Assert.Equal(6, (int)d.fnRun("get_file_details", new { Identity = OWNER, FileId = strId })["Data"]["CurrentStatus"]);
            fnRefused(d.fnRun("update_file_status", new { Identity = READER, FileType = "2", FileId = strId, FileStatus = 1 }));
            fnOk(d.fnRun("set_status", new { Identity = OWNER, FileId = strId, FileStatus = 1, AdjustFolderChangeTime = false }));
            // The reader may add an Action 6 transaction, but an Action 1 transaction is refused.
            fnOk(d.fnRun("add_trans", new { FileId = strId, Trans = new { Action = 6, Comment = "opened", ActionBy = READER + d.Id } }));
            fnRefused(d.fnRun("add_trans", new { FileId = strId, Trans = new { Action = 1, Comment = "no", ActionBy = READER + d.Id } }));
            JObject joFile = d.fnRun("get_file_details", new { Identity = OWNER, FileId = strId });
            Assert.Equal(1, (int)joFile["Data"]["CurrentStatus"]);
            Assert.Equal("opened", (string)joFile["Data"]["Transactions"].Last["Comment"]);

            // a personal file's new version
            string strMine = fnId(d.fnAdd("\\m.bin", fnBytes(1200, 6), "1"));
            byte[] aMine = fnBytes(1300, 7);
            Assert.Equal(2, (int)fnUpdate(d, strMine, aMine, OWNER, "1")["Data"]["CurrentVersion"]);
            Assert.Equal(aMine, File.ReadAllBytes(Path.Combine(d.Root, d.Id, OWNER + d.Id, "MyFolder", "m.bin")));
        }

        // every chunk of download_file (1-based), gunzipped and joined
        private static byte[] fnDownload(Domain d, string strId, string strType, long nSize)
        {
            MemoryStream ms = new MemoryStream();
            // Chunks are numbered from 1, and the count is rounded up: 2100 bytes needs three
            // chunks, the last of 100 bytes.
            for (int i = 1; i <= (nSize + 999) / 1000; i++)
            {
                JObject jo = d.fnRun("download_file", new { Identity = OWNER, FileType = strType, FileId = strId, SequenceNumber = i.ToString(), ChunkSize = "1000" });
                fnOk(jo);
                byte[] a = CollabConstants.fnDecompress(Convert.FromBase64String((string)jo["Data"]));
                ms.Write(a, 0, a.Length);
            }
            return ms.ToArray();
        }

        [Fact]
        public void DownloadFilesFolderAndTemporaryCopy()
        {
            Domain d = new Domain();
            byte[] aData = fnBytes(2500, 8), aMine = fnBytes(2100, 9);
            string strId = fnId(d.fnAdd("\\d\\a.bin", aData)), strMine = fnId(d.fnAdd("\\p\\m.bin", aMine, "1"));
            Assert.Equal(aData, fnDownload(d, strId, "2", aData.Length));
            Assert.Equal(aMine, fnDownload(d, strMine, "1", aMine.Length));
            fnRefused(d.fnRun("download_file", new { Identity = OWNER, FileType = "2", FileId = "", SequenceNumber = "1", ChunkSize = "1000" }));
            // StrJson is a JSON string nested inside the parameters; once decoded, its FullPath is
            // \d\. Only the reply's status is checked.
            fnOk(d.fnRun("download_folder", new { Identity = READER, StrJson = "{\"FullPath\":\"\\\\d\\\\\"}" }));

            string strDest = Path.Combine(d.Root, "copy.bin");
            // Destination is a UTF-8 path encoded in base64.
            fnOk(d.fnRun("make_temp_copy", new { Identity = READER, FileId = strId, Destination = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strDest)) }));
            Assert.Equal(aData, File.ReadAllBytes(strDest));
            // With SendPathOnly the reply's Message holds the path of a copy, and the test reads
            // that copy back.
            Assert.Equal(aData, File.ReadAllBytes((string)d.fnRun("make_temp_copy", new { Identity = OWNER, FileId = strId, Destination = "", SendPathOnly = true })["Message"]));
            d.fnAddGroup("other");
            // The stranger's identity is in neither group's MemberRights.
            fnRefused(d.fnRun("make_temp_copy", new { Identity = "stranger@", FileId = strId, Destination = "" }));
        }

        private static int fnStatus(Domain d, string strId)
        {
            // This reads the collection directly, bypassing the commands, so deleted documents
            // (status 4) can still be seen.
            return d.Db.GetCollection<FileDoc>("Files").Find(f => f.Id == strId).First().CurrentStatus;
        }

        [Fact]
        public void DeleteAndUndeleteFilesAndFolders()
        {
            Domain d = new Domain();
            string strA = fnId(d.fnAdd("\\t\\s\\a.bin", fnBytes(1500, 10))), strB = fnId(d.fnAdd("\\t\\b.bin", fnBytes(1100, 11)));
            string strFolder = fnId(d.fnRun("get_folder_details", new { Identity = OWNER, FullPath = "\\t\\", GroupId = d.GroupId }));
            fnRefused(d.fnRun("delete_file", new { Identity = READER, FileType = "2", FileId = strB, Comment = "x" }));
            fnOk(d.fnRun("delete_file", new { Identity = WRITER, FileType = "2", FileId = strB, Comment = "x" }));
            Assert.Equal(4, fnStatus(d, strB));
            // A deleted file stays on disk, renamed with "_" and its id appended; undelete
            // restores the name.
            Assert.True(File.Exists(Path.Combine(d.Folder, "t", "b.bin_" + strB)));
            fnOk(d.fnRun("undelete_file", new { Identity = OWNER, FileId = strB }));
            Assert.True(File.Exists(Path.Combine(d.Folder, "t", "b.bin")));
            // the folder tree, through the API form, and back
            fnOk(d.fnRun("delete_file_from_api", new { Identity = OWNER, FileType = "2", FileId = strFolder, Comment = "x" }));
            Assert.Equal(new[] { 4, 4, 4 }, new[] { strA, strB, strFolder }.Select(s => fnStatus(d, s)));
            Assert.False(Directory.Exists(Path.Combine(d.Folder, "t")));
            fnOk(d.fnRun("undelete_file", new { Identity = OWNER, FileId = strFolder }));
            Assert.Equal(new[] { 1, 1, 1 }, new[] { strA, strB, strFolder }.Select(s => fnStatus(d, s)));
            Assert.True(File.Exists(Path.Combine(d.Folder, "t", "s", "a.bin")));
            // personal files: by id, and by path
            string strM = fnId(d.fnAdd("\\m1.bin", fnBytes(1000, 12), "1")), strN = fnId(d.fnAdd("\\m2.bin", fnBytes(1000, 13), "1"));
            fnOk(d.fnRun("delete_file", new { Identity = OWNER, FileType = "1", FileId = strM, Comment = "x" }));
            fnRefused(d.fnRun("delete_normal_file_by_path", new { Identity = OWNER, FullPath = "" }));
            fnOk(d.fnRun("delete_normal_file_by_path", new { Identity = OWNER, FullPath = "\\m2.bin", Comment = "x" }));
            Assert.Equal(new[] { 4, 4 }, new[] { strM, strN }.Select(s => fnStatus(d, s)));
            Assert.False(File.Exists(Path.Combine(d.Root, d.Id, OWNER + d.Id, "MyFolder", "m2.bin")));
        }

        [Fact]
        public void RenameMoveAndCopyFilesAndFolders()
        {
            Domain d = new Domain();
            string strA = fnId(d.fnAdd("\\r\\a.bin", fnBytes(1500, 14))), strB = fnId(d.fnAdd("\\r\\in\\b.bin", fnBytes(1100, 15)));
            // Only the init is sent, which creates the folder entry \dest\.
            d.fnAdd("\\dest\\", null);
            string strIn = fnId(d.fnRun("get_folder_details", new { Identity = OWNER, FullPath = "\\r\\in\\", GroupId = d.GroupId }));
            fnOk(d.fnRun("rename_file", new { Identity = WRITER, FileId = strA, NewPath = "\\r\\a2.bin" }));
            Assert.True(File.Exists(Path.Combine(d.Folder, "r", "a2.bin")));
            // Renaming a folder also renames the paths of the files inside it, both in the records
            // and on disk.
            fnOk(d.fnRun("rename_file", new { Identity = OWNER, FileId = strIn, NewPath = "\\r\\in2\\" }));
            Assert.Equal("\\r\\in2\\b.bin", (string)d.fnRun("get_file_details", new { Identity = OWNER, FileId = strB })["Data"]["FullPath"]);
            Assert.True(File.Exists(Path.Combine(d.Folder, "r", "in2", "b.bin")));
            fnRefused(d.fnRun("rename_file", new { Identity = READER, FileId = strA, NewPath = "\\r\\x.bin" }));

            fnOk(d.fnRun("move_file", new { Identity = OWNER, FileId = strA, NewPath = "\\dest\\a.bin" }));
            // Even without a trailing backslash, the moved folder ends up as \dest\in\ with its
            // file under it.
            fnOk(d.fnRun("move_file", new { Identity = OWNER, FileId = strIn, NewPath = "\\dest\\in" }));
            Assert.True(File.Exists(Path.Combine(d.Folder, "dest", "in", "b.bin")));
            Assert.Equal("\\dest\\in\\b.bin", (string)d.fnRun("get_file_details", new { Identity = OWNER, FileId = strB })["Data"]["FullPath"]);
            fnRefused(d.fnRun("move_file", new { Identity = OWNER, FileId = strA, NewPath = "" }));

            string strCopy = fnId(d.fnRun("copy_file", new { Identity = OWNER, FileId = strA, NewPath = "\\r\\c.bin" }));
            Assert.NotEqual(strA, strCopy);
            // The copy has the content of a.bin at its moved place.
            Assert.Equal(File.ReadAllBytes(Path.Combine(d.Folder, "dest", "a.bin")), File.ReadAllBytes(Path.Combine(d.Folder, "r", "c.bin")));
            string strOther = d.fnAddGroup("other");
            fnOk(d.fnRun("copy_file", new { Identity = OWNER, FileId = strIn, NewPath = "\\in\\", GroupId = strOther }));
            Assert.True(File.Exists(Path.Combine(d.Folder, "in", "b.bin")));
            // Two documents land in the other group: the copied folder and b.bin.
            Assert.Equal(2, d.Db.GetCollection<FileDoc>("Files").Find(f => f.GroupId == strOther).CountDocuments());
        }

        [Fact]
        public void ToggleReviewAndUnzip()
        {
            Domain d = new Domain();
            string strA = fnId(d.fnAdd("\\z\\a.bin", fnBytes(1200, 16)));
            fnRefused(d.fnRun("toggle_review", new { Identity = READER, FileId = strA }));
            Assert.Equal(1, (int)d.fnRun("toggle_review", new { Identity = WRITER, FileId = strA })["Data"]["review_status"]);
            Assert.Equal(0, (int)d.fnRun("toggle_review", new { Identity = WRITER, FileId = strA })["Data"]["review_status"]);
            MemoryStream ms = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed, which is when the
            // archive is finished.
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (string strName in new[] { "one.txt", "sub/two.txt" })
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(strName).Open()))
                        w.Write("in " + strName);
            }
            string strZip = fnId(d.fnAdd("\\z\\pack.zip", ms.ToArray()));
            JObject jo = d.fnRun("unzip_file", new { Identity = OWNER, FileId = strZip });
            // The entries unpack into a folder named after the zip without its extension,
            // including the nested sub folder.
            Assert.Equal(new[] { "\\z\\pack\\", "\\z\\pack\\one.txt", "\\z\\pack\\sub\\", "\\z\\pack\\sub\\two.txt" },
                jo["Data"].Select(f => (string)f["FullPath"]).OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal("in sub/two.txt", File.ReadAllText(Path.Combine(d.Folder, "z", "pack", "sub", "two.txt")));
            // A second unzip of the same file is refused.
            fnRefused(d.fnRun("unzip_file", new { Identity = OWNER, FileId = strZip }));
        }

        [Fact]
        public void IndividualWorkspaceFilesLiveInIndividualFiles()
        {
            Domain d = new Domain();
            // Setting GroupId makes fnAdd target the individual group, whose files are stored
            // under IndividualFiles instead of Collaboration.
            d.GroupId = d.fnAddGroup(CollabConstants.INDIVIDUAL_GROUP_NAME);
            string strFolder = Path.Combine(d.Root, d.Id, "IndividualFiles");
            byte[] aData = fnBytes(1300, 17);
            string strId = fnId(d.fnAdd("\\i\\a.bin", aData));
            Assert.Equal(aData, File.ReadAllBytes(Path.Combine(strFolder, "i", "a.bin")));
            // Adding the same path again is refused at init.
            fnRefused(d.fnAdd("\\i\\a.bin", null));
            fnOk(d.fnRun("rename_file", new { Identity = OWNER, FileId = strId, NewPath = "\\i\\b.bin" }));
            Assert.Equal(aData, File.ReadAllBytes(Path.Combine(strFolder, "i", "b.bin")));
            string strDest = Path.Combine(d.Root, "copy.bin");
            fnOk(d.fnRun("make_temp_copy", new { Identity = OWNER, FileId = strId, Destination = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strDest)) }));
            Assert.Equal(aData, File.ReadAllBytes(strDest));
        }

        [Fact]
        public void DispatcherRulesAndRefusals()
        {
            Domain d = new Domain();
            // A domain id with no registered settings is refused.
            fnRefused(d.fnRun("get_list", new { DomainId = "nosettings" + d.Id, Identity = OWNER, FileType = "2", Path = "\\" }));
            // With bEx set, a numeric FileType of 1 gives the same message as an unknown command.
            Assert.Equal("Invalid command", (string)d.fnRun("get_list", new { Identity = OWNER, FileType = 1, Path = "\\" }, true)["Message"]);
            Assert.Equal("Invalid command", (string)d.fnRun("no_such_command", new { Identity = OWNER, FileType = "2" })["Message"]);
            // An empty path, a member without HasAddFile and a non-member are each refused at
            // init. After a successful single-packet add of 10 bytes, the same path is refused
            // again.
            fnRefused(d.fnAdd("", null));
            fnRefused(d.fnAdd("\\x.bin", null, "2", READER));
            fnRefused(d.fnAdd("\\x.bin", null, "2", "stranger@"));
            fnOk(d.fnAdd("\\x.bin", fnBytes(10, 1)));
            fnRefused(d.fnAdd("\\x.bin", null));
        }
    }
}
