using System;
using System.IO;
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
            // The property initializers for User and OtherUser run before this body, so both are
            // already set here.
            Platform = new PlatformStandIn(Tenant, User, OtherUser);
            Platform.Start();
        }

        public StandInUser User { get; } = new StandInUser("jdoe", "jdoe-password", "John", "Doe");

        /// <summary>
        /// Role, organization and collabspace differ from User's, so tests can tell the two
        /// security contexts apart.
        /// </summary>
        public StandInUser OtherUser { get; } = new StandInUser("asmith", "asmith-password", "Ann", "Smith") { Role = "Designer", Organization = "Other Company", Collabspace = "Other Space" };

        public PlatformStandIn Platform { get; }

        /// <summary>
        /// Role, organization and collabspace joined by dots, in this order.
        /// </summary>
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

    /// <summary>
    /// A test of the collection "platform", signed in as the fixture's user, with a temporary folder.
    /// </summary>
    [Collection("platform")]
    public abstract class PlatformTest : IDisposable
    {
        protected PlatformTest(PlatformFixture fixture)
        {
            Fixture = fixture;
            Passport = fixture.Passport();
            Directory.CreateDirectory(Folder);
        }

        protected PlatformFixture Fixture { get; }

        protected PassportApiClient Passport { get; }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        protected string Folder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        protected string WriteFile(string name, string content)
        {
            var path = Path.Combine(Folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// xUnit calls Dispose after each test. The recursive delete removes every file the test
        /// wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }

    /// <summary>
    /// One PlatformFixture is shared by every class in the collection, and xUnit runs their tests
    /// one at a time.
    /// </summary>
    [CollectionDefinition("platform")]
    public class PlatformCollection : ICollectionFixture<PlatformFixture>
    {
    }
}
