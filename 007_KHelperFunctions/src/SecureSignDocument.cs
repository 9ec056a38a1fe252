/*
 * Data holders for SecureSign: a document's metadata with its list of signatories, plus the stamp
 * and signature entries of a user's library. Every member is an auto-property with no logic, so a
 * value is only what a reader assigns. Reference members start as null, bools as false, ints as 0,
 * and DateTime members as DateTime.MinValue. The stamp and signature classes are not linked to the
 * document classes.
 */
using System;
using System.Collections.Generic;

namespace KHelperFunctions
{
    /// <summary>
    /// A SecureSign document as read from its metadata XML (/securedocument/metadata).
    /// </summary>
    public class SecureSignDocument
    {
        public string document_Reference { get; set; }
        public string document_message { get; set; }
        public string document_subject { get; set; }
        public string document_file_name { get; set; }
        public string document_file_extension { get; set; }
        public string document_path { get; set; }
        public string document_status { get; set; }
        public string document_owner { get; set; }
        public string sign_method { get; set; }
        /// <summary>
        /// allow_Expiry is a string while the two expiry dates beside it are DateTime, so nothing
        /// here ties them together; an unset date stays DateTime.MinValue rather than null.
        /// </summary>
        public string allow_Expiry { get; set; }
        public DateTime expiry_date { get; set; }
        public DateTime from_expiry_date { get; set; }
        public DateTime CreationDate { get; set; }
        public string ownermanagerurl { get; set; }
        public bool showConsentForEveryDoc { get; set; }
        public string consentText { get; set; }
        public bool continueSequenceOnReject { get; set; }
        public string templateUsed { get; set; }
        public string strMetadataInfo { get; set; }
        public string strSupportingDocument { get; set; }
        public bool allowSupportingDocDownload { get; set; }
        /// <summary>
        /// Null until assigned, so check it before indexing; with the default comparer, keys that
        /// differ only by case are different entries.
        /// </summary>
        public Dictionary<string, string> customfields { get; set; }
        /// <summary>
        /// Holds the document's SignatoryInfo entries; it is null until assigned, not an empty
        /// list.
        /// </summary>
        public List<SignatoryInfo> lstSignatoryInfo { get; set; }
    }

    /// <summary>
    /// One signatory of a SecureSign document (/securedocument/metadata/signatories/signatoryinfo).
    /// </summary>
    public class SignatoryInfo
    {
        public string SignatoryEmail { get; set; }
        public string SignatoryName { get; set; }
        public string SignStatus { get; set; }
        public bool HasDeclined { get; set; }
        public string DeclineReason { get; set; }
        /// <summary>
        /// Kept as text, unlike the document's DateTime members, so no parsing or date format is
        /// enforced here.
        /// </summary>
        public string SignDateTime { get; set; }
        public int SignatoryOrderforNotification { get; set; }
        public int NotificationReminderCount { get; set; }
        public string consentstatus { get; set; }
        public string strAcceptUrl { get; set; }
        public string strDesignation { get; set; }
        public bool addedasreviewer { get; set; }
        public bool bUseThisName { get; set; }
        /// <summary>
        /// Spelled customFields here but customfields on SecureSignDocument; code that copies
        /// fields between the two classes must use both names.
        /// </summary>
        public Dictionary<string, string> customFields { get; set; }
    }

    /// <summary>
    /// A company stamp of the user's SecureSign library (DDSConf/Stamps/stampmetadata.xml).
    /// </summary>
    public class CompanyStampMetaData
    {
        public string stampRefNo { get; set; }
        public string name { get; set; }
        public string purpose { get; set; }
        public string stampPath { get; set; }
        public DateTime creationDate { get; set; }
        public DateTime modificationDate { get; set; }
        /// <summary>
        /// Plain flags: nothing in this class keeps only one stamp as default or leaves out deleted
        /// entries; the same holds for the signature class.
        /// </summary>
        public bool isDefault { get; set; }
        public bool isDeleted { get; set; }
    }

    /// <summary>
    /// A signature of the user's SecureSign library (DDSConf/Signatures/signaturemetadata.xml).
    /// </summary>
    public class SignatureMetaData
    {
        public string signatureRefNo { get; set; }
        public string name { get; set; }
        public string purpose { get; set; }
        public string signPath { get; set; }
        public string initialPath { get; set; }
        public string signatureMethod { get; set; }
        public DateTime creationDate { get; set; }
        public DateTime modificationDate { get; set; }
        public bool isDefault { get; set; }
        public bool isDeleted { get; set; }
    }
}
