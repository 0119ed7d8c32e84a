/*
 * Reads person data from the 3DSpace people-and-organization service: the current user, a named
 * user under a given security context, or the current user's preferred credentials joined into one
 * context string. Requests go through the inherited ExecuteRequest. The client starts with an
 * empty security context, so no SecurityContext header is added unless one is set.
 */
using GalteTix.Models.PeopleAndOrganization;
using RestSharp;

namespace GalteTix.Controllers.Space
{
    public class PeopleAndOrganizationApiClient : Abstract3DSpaceWebServiceClient
    {
        #region Constructor

        /// <summary>
        /// Passes an empty security context, which AddSecurityContext in the base treats as no
        /// header.
        /// </summary>
        internal PeopleAndOrganizationApiClient(Models.PlatformConnectionInfo platformConnectionInfo) : base(
            platformConnectionInfo, "")
        {
        }

        #endregion

        /// <summary>
        /// Request the current user information
        /// </summary>
        /// <returns>Information of the current user</returns>
        public User GetCurrentUser()
        {
            var request =
                new RestRequest(GetApiUrl("/resources/modeler/pno/person"));

            // Each field is a separate select parameter, so the query repeats the key, e.g.
            // select=firstname&select=lastname.
            request.AddQueryParameter("current", "true")
                .AddQueryParameter("select", "firstname")
                .AddQueryParameter("select", "lastname")
                .AddQueryParameter("select", "email")
                .AddQueryParameter("select", "address")
                .AddQueryParameter("select", "phone")
                .AddQueryParameter("select", "isactive")
                .AddQueryParameter("select", "company")
                .AddQueryParameter("select", "collabspaces")
                .AddQueryParameter("select", "preferredcredentials");

            return ExecuteRequest<User>(request, "Get information of current user");
        }

        /// <summary>
        /// Request the user information
        /// </summary>
        /// <returns>Information of the user</returns>
        public User GetUser(string usernameOrUserId, string localSecurityContext)
        {
            // Both arguments are required; if either is null or empty, null is returned and no
            // request is sent.
            if (string.IsNullOrEmpty(usernameOrUserId) || string.IsNullOrEmpty(localSecurityContext))
            {
                return null;
            }

            var backupSecurityContext = SecurityContext;
            try
            {
                // The instance-wide SecurityContext property is swapped for this call, since
                // AddSecurityContext reads it from the instance.
                SecurityContext = localSecurityContext;

                var request =
                    new RestRequest(GetApiUrl($"/resources/modeler/pno/person/{usernameOrUserId}"));

                request.AddQueryParameter("select", "firstname")
                    .AddQueryParameter("select", "lastname")
                    .AddQueryParameter("select", "email")
                    .AddQueryParameter("select", "address")
                    .AddQueryParameter("select", "phone")
                    .AddQueryParameter("select", "isactive")
                    .AddQueryParameter("select", "company")
                    .AddQueryParameter("select", "collabspaces")
                    .AddQueryParameter("select", "preferredcredentials");

                return ExecuteRequest<User>(request, "Get information of a user");
            }
            finally
            {
                // Restored in finally, so later calls on this instance use the original context
                // even if the request throws.
                SecurityContext = backupSecurityContext;
            }
        }

        /// <summary>
        /// Request the user prefered security context information
        /// </summary>
        /// <returns>Formated as :ROLE.ORGANIZATION.COLLABSPACE</returns>
        public string GetPreferedSecurityContext()
        {
            var request =
                new RestRequest(GetApiUrl("/resources/modeler/pno/person"));

            request.AddQueryParameter("current", "true")
                .AddQueryParameter("select", "preferredcredentials");

            var currentUser = ExecuteRequest<User>(request, "Get user prefered security context");

            // Returns null when the lookup yields no user or when any of role, organization or
            // collabspace is missing.
            if (currentUser?.Preferredcredentials?.Role == null || currentUser.Preferredcredentials.Organization == null || currentUser.Preferredcredentials.Collabspace == null)
            {
                return null;
            }

            // Joined with dots, e.g. role Leader, organization Org1 and collabspace Space1 give
            // Leader.Org1.Space1.
            return currentUser.Preferredcredentials.Role.Name + "." + currentUser.Preferredcredentials.Organization.Name + "." + currentUser.Preferredcredentials.Collabspace.Name;
        }
    }
}
