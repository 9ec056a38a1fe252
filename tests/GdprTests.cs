/*
 * Tests GDPRFunctions in two storage modes. Users, custom fields and a subject's files, notes and
 * requests live as XML under a fresh folder, while company and group calls take a database
 * connection from TestSupport.fnOpenDb. Results come back as XML strings, which are compared after
 * fnFlat strips whitespace between tags; failures come back as false with an out error text.
 * Database rows carry a random run suffix so runs don't share data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests
{
    public class GdprTests
    {
        private readonly string m_strFolder = TestSupport.fnNewFolder("gdpr");
        private readonly string m_strRun = Guid.NewGuid().ToString("N").Substring(0, 10);

        // the stored XML as one line
        private static string fnFlat(string strXml) => Regex.Replace(strXml, @">\s+<", "><");

        [Fact]
        public void UsersAreAddedReadUpdatedAndDeleted()
        {
            string strError;
            Assert.True(GDPRFunctions.SaveuserInfoToGdprUserXml("ann@gdpr.test", "Ann", "sales", m_strFolder, out strError));
            Assert.True(GDPRFunctions.SaveuserInfoToGdprUserXml("bob@gdpr.test", "Bob", "sales", m_strFolder, out strError));
            // The duplicate check ignores case, so the upper-case address is refused with User
            // already Exists.
            Assert.False(GDPRFunctions.SaveuserInfoToGdprUserXml("ANN@gdpr.test", "Ann 2", "sales", m_strFolder, out strError));
            Assert.Equal("User already Exists", strError);

            // The user is found by e-mail, and both name and group are replaced.
            Assert.True(GDPRFunctions.UpdateUser(m_strFolder, "ann@gdpr.test", "Ann Lee", "legal", out strError, false));
            string strUsers = fnFlat(GDPRFunctions.GetAllIdentities(m_strFolder, out strError));
            Assert.Contains("<email>ann@gdpr.test</email><name>Ann Lee</name>", strUsers);
            Assert.Contains("<group>legal</group>", strUsers);

            Assert.True(GDPRFunctions.DeleteUser(m_strFolder, "bob@gdpr.test", out strError));
            Assert.DoesNotContain("bob@gdpr.test", GDPRFunctions.GetAllIdentities(m_strFolder, out strError));
            // Removing or updating an address that isn't stored returns false, so the second
            // delete of the same user fails.
            Assert.False(GDPRFunctions.DeleteUser(m_strFolder, "bob@gdpr.test", out strError));
            Assert.False(GDPRFunctions.UpdateUser(m_strFolder, "nobody@gdpr.test", "X", "Y", out strError, false));
        }

        [Fact]
        public void CustomFieldsAreAddedUpdatedAndDeleted()
        {
            string strError;
            // Consent carries an option list while Phone passes null for it; both saves must
            // succeed.
            Assert.True(GDPRFunctions.AddCustomField("Consent", "checkbox", "no", true, new List<string> { "yes", "no" }, m_strFolder, true, out strError));
            Assert.True(GDPRFunctions.AddCustomField("Phone", "text", "", false, null, m_strFolder, false, out strError));
            Assert.Contains("<label>Consent</label><type>checkbox</type>", fnFlat(GDPRFunctions.GetAllCustomFields(m_strFolder, out strError)));

            // The lower-case key consent still finds Consent. The new XML replaces the whole
            // stored field, so only label and type remain afterwards.
            Assert.True(GDPRFunctions.UpdateCustomField(m_strFolder, "<label>Consent</label><type>radio</type>", "consent", out strError));
            Assert.Contains("<customfield><label>Consent</label><type>radio</type></customfield>", fnFlat(GDPRFunctions.GetAllCustomFields(m_strFolder, out strError)));

            // Custom fields are deleted by label.
            Assert.True(GDPRFunctions.DeleteCustomField(m_strFolder, "Phone", out strError));
            Assert.DoesNotContain("Phone", GDPRFunctions.GetAllCustomFields(m_strFolder, out strError));
        }

        [Fact]
        public void FilesNotesAndRequestsOfASubjectAreKept()
        {
            string strEmail = "subject@gdpr.test", strError;
            // The test creates the Notes and Requests subfolders itself before any note or request
            // is saved.
            Directory.CreateDirectory(Path.Combine(m_strFolder, strEmail, "Notes"));
            Directory.CreateDirectory(Path.Combine(m_strFolder, strEmail, "Requests"));

            Assert.True(GDPRFunctions.SaveFileInfoToXml(strEmail, "passport.pdf", "f1.gxk", m_strFolder, ".pdf", "R1", "new", out strError, 100, false));
            Assert.True(GDPRFunctions.SaveFileInfoToXml(strEmail, "bill.pdf", "f2.gxk", m_strFolder, ".pdf", "R2", "new", out strError, 200, false));
            // File names are compared without case, so Passport.pdf is refused as a duplicate of
            // passport.pdf.
            Assert.False(GDPRFunctions.SaveFileInfoToXml(strEmail, "Passport.pdf", "f3.gxk", m_strFolder, ".pdf", "R3", "new", out strError, 300, false));
            Assert.Equal("File already Exists", strError);
            // Files are addressed by their reference, R1 or R2; this update changes the status and
            // renames the file.
            Assert.True(GDPRFunctions.UpdateFileInfoFromXml(strEmail, m_strFolder, "R1", out strError, "approved", false, "passport2.pdf"));
            Assert.True(GDPRFunctions.DeleteFileInfoFromXml(strEmail, m_strFolder, "R2", out strError));
            string strFiles = fnFlat(GDPRFunctions.GetAllGDPRFiles(m_strFolder, strEmail, out strError));
            Assert.Contains("<name>passport2.pdf</name>", strFiles);
            Assert.DoesNotContain("bill.pdf", strFiles);

            Assert.True(GDPRFunctions.SaveGDPRNoteToFile(m_strFolder, strEmail, "Called the subject", "N1", "dpo@gdpr.test", true, out strError));
            Assert.Contains("<subject>Called the subject</subject>", GDPRFunctions.GetAllGDPRNotes(m_strFolder, strEmail, out strError));

            Assert.True(GDPRFunctions.SaveGDPRRequestToFile(m_strFolder, strEmail, "Erase my data", "Q1", strEmail, "erasure", out strError));
            // Unlike the other calls, this one takes the full path of the subject's Requests.xml
            // instead of a folder and an e-mail.
            Assert.True(GDPRFunctions.UpdateGDPRRequestXMLFile(Path.Combine(m_strFolder, strEmail, "Requests", "Requests.xml"), "Q1", "Completed", out strError));
            Assert.Contains("<requesttype>erasure</requesttype><status>Completed</status>", fnFlat(GDPRFunctions.GetAllGDPRRequests(m_strFolder, strEmail, out strError)));

            // a subject can't reach outside the GDPR folder
            Assert.Equal("", GDPRFunctions.GetAllGDPRNotes(m_strFolder, "../" + Path.GetFileName(m_strFolder), out strError));
        }

        [Fact]
        public void CompaniesAreSavedListedAndDeleted()
        {
            string strEmail = "corp-" + m_strRun + "@gdpr.test", strError;
            Assert.False(GDPRFunctions.fnIsAnyCompanyPresentForGDPR(strEmail));
            Assert.True(GDPRFunctions.SaveCompanyinfotoXml(strEmail, "Acme", "https://acme.test", "acme.png", out strError, TestSupport.fnOpenDb()));
            Assert.True(GDPRFunctions.SaveCompanyinfotoXml(strEmail, "Beta", "https://beta.test", "beta.png", out strError, TestSupport.fnOpenDb()));
            // Company names are matched without case, so ACME is refused as a duplicate of Acme.
            Assert.False(GDPRFunctions.SaveCompanyinfotoXml(strEmail, "ACME", "https://acme2.test", "", out strError, TestSupport.fnOpenDb()));
            Assert.Equal("company already exists", strError);
            Assert.True(GDPRFunctions.fnIsAnyCompanyPresentForGDPR(strEmail));

            // Companies are removed by URL, not by name.
            Assert.True(GDPRFunctions.DeleteUserFromCompanyXml(strEmail, "https://acme.test", out strError, TestSupport.fnOpenDb()));
            Assert.Equal("<companylist><company><companyname>Beta</companyname><companyurl>https://beta.test</companyurl><companylogo>beta.png</companylogo></company></companylist>",
                GDPRFunctions.GetGDPRCompanies(TestSupport.fnOpenDb(), strEmail, out strError));
            // An address with no companies gives an empty string and an error containing does not
            // exists.
            Assert.Equal("", GDPRFunctions.GetGDPRCompanies(TestSupport.fnOpenDb(), "none-" + strEmail, out strError));
            Assert.Contains("does not exists", strError);
        }

        [Fact]
        public void GroupsAndTheirMembersAreListed()
        {
            string strCorporate = "admin-" + m_strRun + "@gdpr.test", strError, strResult;
            // fnInsert returns the new row's id, which links both groups to the corporate user.
            long lCorporateId = TestSupport.fnInsert("INSERT INTO user_master (loginid, name) VALUES (@p0, 'Admin')", strCorporate);
            long lGroup1 = TestSupport.fnInsert("INSERT INTO gdpr_groups (gdpr_group_name, gdpr_group_email_id, gdpr_corporate_user_id) VALUES (@p0, @p1, @p2)", "hr" + m_strRun, strCorporate, lCorporateId);
            long lGroup2 = TestSupport.fnInsert("INSERT INTO gdpr_groups (gdpr_group_name, gdpr_group_email_id, gdpr_corporate_user_id) VALUES (@p0, @p1, @p2)", "it" + m_strRun, strCorporate, lCorporateId);
            string strMember = "m-" + m_strRun + "@gdpr.test";
            // One statement adds the member to both groups and a second address only to the it
            // group; @p1 is bound once and used twice.
            TestSupport.fnInsert("INSERT INTO gdpr_group_user (gdpr_group_id, gdpr_user_email) VALUES (@p0, @p1), (@p2, @p1), (@p2, 'x-" + m_strRun + "@gdpr.test')", lGroup1, strMember, lGroup2);

            Assert.True(GDPRFunctions.GetAllGdprGroups(strCorporate, TestSupport.fnOpenDb(), out strError, out strResult));
            // Groups are listed in insertion order, each with its members in the order they were
            // added.
            Assert.Equal("<grouplist><groupinfo><name>hr" + m_strRun + "</name><corporateadminemail>" + strCorporate + "</corporateadminemail><members><member>" + strMember + "</member></members></groupinfo>"
                + "<groupinfo><name>it" + m_strRun + "</name><corporateadminemail>" + strCorporate + "</corporateadminemail><members><member>" + strMember + "</member><member>x-" + m_strRun + "@gdpr.test</member></members></groupinfo></grouplist>", strResult);

            // Group names are matched without case, so HR finds hr.
            Assert.True(GDPRFunctions.GetAllGdprGroupMembers("HR" + m_strRun, TestSupport.fnOpenDb(), out strError, out strResult));
            Assert.Equal("<members><member>" + strMember + "</member></members>", strResult);
            Assert.True(GDPRFunctions.GetGDPRGroupsForMember(strMember, TestSupport.fnOpenDb(), out strError, out strResult));
            Assert.Equal("<grouplist><name>hr" + m_strRun + "</name><name>it" + m_strRun + "</name></grouplist>", strResult);
            // A group name with no rows returns false.
            Assert.False(GDPRFunctions.GetAllGdprGroupMembers("none" + m_strRun, TestSupport.fnOpenDb(), out strError, out strResult));
        }
    }
}
