using System;
using System.Collections.Generic;

namespace DaldeRen.CommonClasses
{
    /// <summary>
    /// eSign lead signatory: the signatory and the reviewers who review a document before the lead signs it.
    /// </summary>
    public class ESLeadSignatory
    {
        public string leadSignatoryId { get; set; }
        public string email { get; set; }
        public string lsname { get; set; }
        public List<ESReviewer> reviewers { get; set; }
        public int mandatoryReviewerCount { get; set; }
        public bool isDeleted { get; set; }
        public DateTime created { get; set; }
        public DateTime modified { get; set; }
        public string createdBy { get; set; }
        public string modifiedBy { get; set; }
    }

    /// <summary>
    /// A reviewer of a lead signatory (kept as JSON in es_lead_signatories.reviewers).
    /// </summary>
    public class ESReviewer
    {
        public string email { get; set; }
        public string name { get; set; }
        public bool isMandatory { get; set; }
    }
}
