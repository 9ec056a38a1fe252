/*
 * Holds one email template record; its data annotation attributes supply the labels, required
 * rules and length limits that validators and UI helpers read, and the constructor gives every
 * field a non-null starting value.
 */
using System.ComponentModel.DataAnnotations;
using System;
namespace KHelperFunctions{
    [Serializable]
    public class EmailTemplates
    {
        public string etid{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "Sequence")]
        [Required()]
        public int sequence{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "Unique Template ID")]
        [Required()]
        public long template_id{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "Subject")]
        [Required()]
        [MaxLength(255, ErrorMessage = "Subject can be maximum 255 characters")]
        public string subject{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "Template")]
        public string template{get;set;}
        [Display(Name = "Allow corporates to make variations")]
        public bool allow_corporate_admin_variation{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "Description")]
        [MaxLength(255, ErrorMessage = "Description can be maximum 255 characters")]
        [Required()]
        public string description{get;set;}
        [Display(Name = "HTML Email Body")]
        public bool html{get;set;}
        [Display(Name = "Subject Not Required")]
        public bool subject_not_required{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "Category")]
        [MaxLength(100, ErrorMessage = "Category can be maximum 100 characters")]
        [Required()]
        public string category{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "Name")]
        [MaxLength(100, ErrorMessage = "Name can be maximum 100 characters")]
        [Required()]
        public string name{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "List of variables which are allowed")]
        public string allowed_variables{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "List of variables that are required separated by comma")]
        public string required_variables{get;set;}
        [DataType(DataType.Text)]
        [Display(Name = "List of License Codes when the template is visible")]
        public string required_license_category{get;set;}
        [Display(Name = "Store template on Hybrid")]
        public bool store_template_on_hybrid_as_well{get;set;}
        public long nCorporateID{get;set;}
        /// <summary>
        /// Required rejects empty strings by default, so a freshly built instance fails validation
        /// on subject, description, category and name until they are filled in; template and the
        /// variable lists have no such rule.
        /// </summary>
        public EmailTemplates()
        {
            this.etid = "";
            this.template = "";
            this.subject = "";
            this.name = "";
            this.allow_corporate_admin_variation = false;
            this.description = "";
            this.html = false;
            this.sequence = 0;
            this.category = "";
            this.allowed_variables = "";
            this.required_variables = "";
            this.required_license_category = "";
            this.store_template_on_hybrid_as_well = false;
            // nCorporateID carries no annotations, so validation never checks this -1 default.
            this.nCorporateID = -1;
        }
    }
}
