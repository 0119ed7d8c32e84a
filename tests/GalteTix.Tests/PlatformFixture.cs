using System;
using GalteTix.Controllers;
using GalteTix.Models;
using StandIn;
using Xunit;

namespace GalteTix.Tests
{
    /// <summary>
    /// Starts the platform stand-in on a free loopback port for the tests of the collection "platform".
    /// </summary>
    public class PlatformFixture : IDisposable
    {
        public const string Tenant = "R1132100000001";

        public PlatformFixture()
        {
            Platform = new PlatformStandIn(Tenant, User, OtherUser);
            Platform.Start();
        }

        public StandInUser User { get; } = new StandInUser("jdoe", "jdoe-password", "John", "Doe");

        public StandInUser OtherUser { get; } = new StandInUser("asmith", "asmith-password", "Ann", "Smith") { Role = "Designer", Organization = "Other Company", Collabspace = "Other Space" };

        public PlatformStandIn Platform { get; }

        public string SecurityContext => $"{User.Role}.{User.Organization}.{User.Collabspace}";

        public PlatformConnectionInfo Connection(StandInUser user = null, string password = null) => new PlatformConnectionInfo
        {
            PlatformTenant = Tenant,
            CompassServiceUrl = Platform.CompassUrl,
            Username = (user ?? User).Login,
            Password = password ?? (user ?? User).Password
        };

        public PassportApiClient Passport(StandInUser user = null) => new PassportApiClient(Connection(user));

        public void Dispose() => Platform.Dispose();
    }

    [CollectionDefinition("platform")]
    public class PlatformCollection : ICollectionFixture<PlatformFixture>
    {
    }
}
