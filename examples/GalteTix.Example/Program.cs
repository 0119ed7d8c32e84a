// Example: signs in to a 3DEXPERIENCE platform, prints the current user and their preferred security context,
// creates an engineering item in that security context and finds it by search.
using System;
using System.Collections.Generic;
using GalteTix.Controllers;
using GalteTix.Models;
using GalteTix.Models.Engineering;

namespace GalteTix.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("Usage: GalteTix.Example.exe COMPASS_URL TENANT USERNAME PASSWORD ITEM_TITLE");
                return 2;
            }

            var passport = new PassportApiClient(new PlatformConnectionInfo
            {
                CompassServiceUrl = args[0],
                PlatformTenant = args[1],
                Username = args[2],
                Password = args[3]
            });
            var people = passport.GetPeopleAndOrganizationApiClient();
            if (people == null)
            {
                Console.WriteLine("Sign-in failed: check the Compass URL, the tenant, the username and the password.");
                return 1;
            }

            var user = people.GetCurrentUser();
            var securityContext = people.GetPreferedSecurityContext();
            Console.WriteLine($"Signed in as {user.Firstname} {user.Lastname} <{user.Email}>");
            Console.WriteLine($"Preferred security context: {securityContext}");

            var engineering = passport.GetEngineeringApiClient(securityContext);
            var request = new EngineeringItemRequest { Attributes = new EngineeringAttributes { Title = args[4] } };
            var item = engineering.CreateEngineeringItem(new List<EngineeringItemRequest> { request })?.Member?[0];
            if (item == null)
            {
                Console.WriteLine("The engineering item was not created: " + engineering.ErrorMessage);
                return 1;
            }
            Console.WriteLine($"Created engineering item {item.Id}, state {item.State}");

            foreach (var found in engineering.GetEngineeringItems(args[4]).Member)
            {
                Console.WriteLine($"Found by search: {found.Id} \"{found.Title}\" revision {found.Revision}");
            }
            return 0;
        }
    }
}
