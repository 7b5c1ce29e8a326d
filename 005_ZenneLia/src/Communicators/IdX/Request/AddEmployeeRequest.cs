/*
 * Holds a batch of employees to add, each with numeric identifiers, a name, an admin flag and
 * template strings.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdX.Request
{
    public class AddEmployeeRequest
    {

        public List<EmployeeToAdd> employees {get;set;}
    }
    public class EmployeeToAdd { 

	    public long pis { get; set; }

	  
	    public string name { get; set; }

	 
	    public long rfid { get; set; }

	
	    /// <summary>
	    /// bars, password and templates default to empty rather than null when left unset.
	    /// </summary>
	    public string bars { get; set; } = "";

 
	    public long code { get; set; }

	    public string password { get; set; } = "";

  
	    public bool admin { get; set; }

	    public List<string> templates { get; set; } = new List<string>(); 
	
    }
}
