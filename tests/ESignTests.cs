/*
 * Exercises the e-sign store functions against a folder of their own. Lead signatories and
 * metadata fields are inserted, read, listed and soft-deleted, and template XML is parsed into
 * DDSDocTemplate objects. Insert and list calls take the number 1 and the folder, and failures
 * report through an out error string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeRen.CommonClasses;
using KHelperFunctions;
using Xunit;

namespace BackEnd.Tests
{
    public class ESignTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test starts with its own
        /// empty folder.
        /// </summary>
        private readonly string m_strFolder = TestSupport.fnNewFolder("esign");

        [Fact]
        public void LeadSignatoriesAreAddedUpdatedListedAndDeleted()
        {
            string strError;
            // A lead with one mandatory reviewer and mandatoryReviewerCount 1; the read-back must
            // keep both the reviewer list and the count.
            ESLeadSignatory objLead = new ESLeadSignatory
            {
                email = "lead@esign.test", lsname = "Lead", mandatoryReviewerCount = 1, createdBy = "admin@esign.test", modifiedBy = "admin@esign.test",
                reviewers = new List<ESReviewer> { new ESReviewer { email = "rev@esign.test", name = "Rev", isMandatory = true } }
            };
            Assert.True(ESLeadSignatoryFunctions.fnInsertESLeadSignatory(objLead, 1, m_strFolder));
            ESLeadSignatory objRead = ESLeadSignatoryFunctions.fnGetLeadSignatoryConfigured(1, out strError, m_strFolder, "lead@esign.test");
            Assert.Equal("Lead", objRead.lsname);
            Assert.Equal("rev@esign.test", objRead.reviewers.Single().email);
            Assert.Equal(1, objRead.mandatoryReviewerCount);

            // the same e-mail updates the row
            objLead.lsname = "Lead Two";
            // Adding a second reviewer before the re-insert means the listed lead must carry 2
            // reviewers after the update.
            objLead.reviewers.Add(new ESReviewer { email = "rev2@esign.test", name = "Rev 2" });
            Assert.True(ESLeadSignatoryFunctions.fnInsertESLeadSignatory(objLead, 1, m_strFolder));
            Assert.True(ESLeadSignatoryFunctions.fnInsertESLeadSignatory(new ESLeadSignatory { email = "other@esign.test", lsname = "Other", createdBy = "admin@esign.test", modifiedBy = "admin@esign.test" }, 1, m_strFolder));
            List<ESLeadSignatory> lstAll = ESLeadSignatoryFunctions.fnGetAllLeadSignatorysConfigured(1, out strError, m_strFolder);
            // The list follows insertion order; the updated lead keeps its first place and no
            // third row appears.
            Assert.Equal(new[] { "Lead Two", "Other" }, lstAll.Select(l => l.lsname));
            Assert.Equal(2, lstAll[0].reviewers.Count);

            // Deletion is by id, and the id read before the update still names the same row.
            Assert.True(ESLeadSignatoryFunctions.fnDeleteESLeadSignatory(objRead.leadSignatoryId, out strError, m_strFolder));
            Assert.Equal("other@esign.test", ESLeadSignatoryFunctions.fnGetAllLeadSignatorysConfigured(1, out strError, m_strFolder).Single().email);
            // Deletion is soft: the list, even when filtered by the e-mail, omits the row, while
            // the single read still returns it with isDeleted set.
            Assert.Empty(ESLeadSignatoryFunctions.fnGetAllLeadSignatorysConfigured(1, out strError, m_strFolder, "lead@esign.test"));
            Assert.True(ESLeadSignatoryFunctions.fnGetLeadSignatoryConfigured(1, out strError, m_strFolder, "lead@esign.test").isDeleted);
            // An unknown id returns false, and the error text quotes that id.
            Assert.False(ESLeadSignatoryFunctions.fnDeleteESLeadSignatory("999", out strError, m_strFolder));
            Assert.Equal("Unable to delete the es lead signatory: 999", strError);
        }

        [Fact]
        public void MetadataFieldsAreAddedListedAndDeleted()
        {
            string strError;
            // One field is optional and shown on the dashboard; the other has an empty value and
            // leaves both flags at their defaults.
            Assert.True(ESMetadataFunctions.fnInsertESMetadata(new ESMetadata { label = "Project", value = "Apollo", isOptional = true, showOnDashboard = true, createdBy = "admin@esign.test" }, 1, m_strFolder));
            Assert.True(ESMetadataFunctions.fnInsertESMetadata(new ESMetadata { label = "Cost centre", value = "", createdBy = "admin@esign.test" }, 1, m_strFolder));
            List<ESMetadata> lstFields = ESMetadataFunctions.fnGetAllMetadatasConfigured(1, out strError, m_strFolder);
            Assert.Equal(new[] { "Project", "Cost centre" }, lstFields.Select(f => f.label));
            Assert.True(lstFields[0].isOptional && lstFields[0].showOnDashboard);
            // The fourth argument filters the list by label.
            Assert.Equal("Apollo", ESMetadataFunctions.fnGetAllMetadatasConfigured(1, out strError, m_strFolder, "Project").Single().value);

            Assert.True(ESMetadataFunctions.fnDeleteESMetadata(lstFields[1].metadataId, out strError, m_strFolder));
            Assert.Equal("Project", ESMetadataFunctions.fnGetAllMetadatasConfigured(1, out strError, m_strFolder).Single().label);
            // With 1 as the last argument, the deleted field is returned flagged isDeleted; an
            // empty label with -1 returns both fields, deleted or not.
            Assert.True(ESMetadataFunctions.fnGetAllMetadatasConfigured(1, out strError, m_strFolder, "Cost centre", 1).Single().isDeleted);
            Assert.Equal(2, ESMetadataFunctions.fnGetAllMetadatasConfigured(1, out strError, m_strFolder, "", -1).Count);
        }

        [Fact]
        public void TemplatesAreReadFromTheirXml()
        {
            // Each metadata element becomes one template, in document order; the second omits most
            // fields.
            List<DDSDocTemplate> lstTemplates = DDSDocTemplateFunctions.GetListFromTemplateXML("<ddsdoctemplates><metadata><templatesubject>NDA</templatesubject>"
                + "<templateid>T-1</templateid><templatemessage>Please sign</templatemessage><templatepath>nda.pdf</templatepath><templatefilename>nda.pdf</templatefilename>"
                + "<customfield1>Project</customfield1><iscustomfield1mandatory>true</iscustomfield1mandatory><signatorycount>2</signatorycount>"
                + "<creationdate>2024-05-01 10:00:00</creationdate><isdeleted>false</isdeleted></metadata>"
                + "<metadata><templatesubject>Old</templatesubject><iscustomfield2mandatory>maybe</iscustomfield2mandatory><isdeleted>true</isdeleted></metadata></ddsdoctemplates>");
            Assert.Equal(new[] { "NDA", "Old" }, lstTemplates.Select(t => t.templateSubject));
            Assert.Equal("T-1", lstTemplates[0].templateId);
            Assert.Equal("Project", lstTemplates[0].customField1);
            // A mandatory flag is true for the text true, while an unparseable value such as maybe
            // yields false rather than an error.
            Assert.True(lstTemplates[0].isMandatorycustomField1);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), lstTemplates[0].creationDate);
            Assert.False(lstTemplates[1].isMandatorycustomField2);
            Assert.True(lstTemplates[1].isDeleted);

            // Malformed or empty XML gives an empty list instead of throwing.
            Assert.Empty(DDSDocTemplateFunctions.GetListFromTemplateXML("<ddsdoctemplates><metadata>"));
            Assert.Empty(DDSDocTemplateFunctions.GetListFromTemplateXML(""));
        }
    }
}
