/*
 * Looks up a company by one of its domain names, ignoring letter case and skipping deleted domain
 * records, and returns null when no domain matches.
 */
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Security;
using RalreRa.Server.Db;
using RalreRa.Core.Models;

namespace RalreRa.Server.Managers
{
	public class CompanyManager
	{
		public static Company GetCompanyByDomain(string domain)
		{
			using(var context = new LorvirenDb()) 
			{ 	
				var companyDomain = context.CompanyDomains.Include(cd => cd.Company)
				                                           .Where(cd => cd.Name.ToLower() == domain.ToLower() 
				                                                       && !cd.IsDeleted).FirstOrDefault();

				if (null != companyDomain)
					return companyDomain.Company;
			}
			return null;
		}
	}
}
