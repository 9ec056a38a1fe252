/*
 * Holds an integer id and a string alias, which start as -1 and empty until set.
 */
#region Imports: Std imports
using System.Data.SqlClient;

#endregion

namespace KHelperFunctions
{
	public class LeadListDetails
	{

        public int id { get; set; }
        public string alias { get; set; }


        public LeadListDetails()
        {
            this.id = -1;
            this.alias = "";
        }


    }
}
