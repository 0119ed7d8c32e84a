using System;
using System.IO;
using GalteTix.Controllers;
using GalteTix.Controllers.Swym;
using GalteTix.Models;
using Xunit;
using static GalteTix.Controllers.AbstractWebServiceClient;

namespace GalteTix.Tests
{
    [Collection("platform")]
    public class CompassAndSwymTests
    {
        private readonly PlatformFixture fixture;

        public CompassAndSwymTests(PlatformFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ServiceUrlsAreDiscoveredForTheTenantOnly()
        {
            var passport = fixture.Passport();
            var unknown = new PassportApiClient(new PlatformConnectionInfo { PlatformTenant = "R0000", CompassServiceUrl = fixture.Platform.CompassUrl });

            Assert.Equal(fixture.Platform.BaseUrl, passport.GetUrlForService(PlatformService.Passport));
            Assert.Equal(fixture.Platform.BaseUrl + "/3dspace", passport.GetUrlForService(PlatformService.Space));
            Assert.Equal(fixture.Platform.BaseUrl + "/3dswym", passport.GetUrlForService(PlatformService.Swym));
            Assert.Null(unknown.GetUrlForService(PlatformService.Space));
        }

        [Fact]
        public void UserPlatformDataHoldsThePlatformAndRoles()
        {
            var data = fixture.Passport().GetCompassApiClient().GetUserPlatformData(PlatformFixture.Tenant);

            Assert.Equal(PlatformFixture.Tenant, data.Platforms[0].Id);
            Assert.Equal(fixture.User.Role, data.Roles[0].Id);
            Assert.Equal(0, data.Roles[0].Platform);
        }

        [Fact]
        public void CompassCsrfTokenIsNewAtEachCall()
        {
            var compass = fixture.Passport().GetCompassApiClient();

            Assert.NotEqual(compass.GetCSRF(), compass.GetCSRF());
        }

        [Fact]
        public void SwymGivesTheCurrentUser()
        {
            Assert.Equal(fixture.User.Login, fixture.Passport().GetSwymUserApiClient().GetCurrentUser().Result.Login);
        }

        [Fact]
        public void CurrentUserPictureIsWrittenAndAnUnknownLoginLeavesNoFile()
        {
            var swym = fixture.Passport().GetSwymUserApiClient();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var picture = Path.Combine(folder, "me.png");
            var unknown = Path.Combine(folder, "unknown.png");

            Assert.True(swym.DownloadCurrentUserPicture(picture, SwymUserApiClient.PictureSize.mini));
            var bytes = File.ReadAllBytes(picture);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, new[] { bytes[0], bytes[1], bytes[2], bytes[3] });
            Assert.Equal(32, bytes[19]);
            Assert.False(swym.DownloadUserPicture("nobody", unknown));
            Assert.False(File.Exists(unknown));
        }

        [Fact]
        public void EachQueryIsLoggedToTheDayLogFile()
        {
            var url = "http://127.0.0.1/logged/" + Guid.NewGuid();
            fixture.Passport().GetTransientTokenNotDefinedService(url);

            var day = DateTime.Now.ToString("yyyy-MM-dd");
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DassaultSystemes\\CATTemp\\ENOUELC", day, day + "_3DSWebAPIClient.log");
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("purpose: Get transient token for URL: " + url, reader.ReadToEnd());
            }
        }
    }
}
