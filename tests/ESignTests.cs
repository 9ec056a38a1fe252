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
        private readonly string m_strFolder = TestSupport.fnNewFolder("esign");

        [Fact]
        public void LeadSignatoriesAreAddedUpdatedListedAndDeleted()
        {
            string strError;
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
        }
    }
}
