using System.Security.Principal;

namespace RalreRa.Core.Web
{
    /// <summary>
    /// The signed-in user as the forms ticket carries it, serialized as JSON.
    /// </summary>
    public class MWIdentity : IIdentity
    {
        public int UserID { get; set; }
        public int CompanyID { get; set; }
        public bool IsAdmin { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string CultureName { get; set; }
        public bool IsAuthenticated { get; set; }

        public string AuthenticationType
        {
            get { return "Forms"; }
        }
    }
}
