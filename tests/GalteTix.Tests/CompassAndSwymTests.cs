using System;
using System.IO;
using GalteTix.Controllers;
using GalteTix.Controllers.Swym;
using GalteTix.Models;
using Xunit;
using static GalteTix.Controllers.AbstractWebServiceClient;

namespace GalteTix.Tests
{
    public class CompassAndSwymTests : PlatformTest
    {
        public CompassAndSwymTests(PlatformFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void ServiceUrlsAreDiscoveredForTheTenantOnly()
        {
            // A tenant the compass does not know; it lists no services for it, so its Space URL is
            // null.
            var unknown = new PassportApiClient(new PlatformConnectionInfo { PlatformTenant = "R0000", CompassServiceUrl = Fixture.Platform.CompassUrl });

            Assert.Equal(Fixture.Platform.BaseUrl, Passport.GetUrlForService(PlatformService.Passport));
            Assert.Equal(Fixture.Platform.BaseUrl + "/3dspace", Passport.GetUrlForService(PlatformService.Space));
            Assert.Equal(Fixture.Platform.BaseUrl + "/3dswym", Passport.GetUrlForService(PlatformService.Swym));
            Assert.Null(unknown.GetUrlForService(PlatformService.Space));
        }

        [Fact]
        public void UserPlatformDataHoldsThePlatformAndRoles()
        {
            var data = Passport.GetCompassApiClient().GetUserPlatformData(PlatformFixture.Tenant);

            Assert.Equal(PlatformFixture.Tenant, data.Platforms[0].Id);
            Assert.Equal(Fixture.User.Role, data.Roles[0].Id);
            // The role's Platform is 0, the position of the tenant in Platforms.
            Assert.Equal(0, data.Roles[0].Platform);
        }

        [Fact]
        public void CompassCsrfTokenIsNewAtEachCall()
        {
            var compass = Passport.GetCompassApiClient();

            // Each call must fetch a new token; two equal values would mean a cached token is
            // returned.
            Assert.NotEqual(compass.GetCSRF(), compass.GetCSRF());
        }

        [Fact]
        public void SwymGivesTheCurrentUser()
        {
            Assert.Equal(Fixture.User.Login, Passport.GetSwymUserApiClient().GetCurrentUser().Result.Login);
        }

        [Fact]
        public void CurrentUserPictureIsWrittenAndAnUnknownLoginLeavesNoFile()
        {
            var swym = Passport.GetSwymUserApiClient();
            var picture = Path.Combine(Folder, "pictures", "me.png");
            var alone = Path.Combine(Folder, "pictures", "mini.png");
            var unknown = Path.Combine(Folder, "pictures", "unknown.png");

            Assert.True(swym.DownloadCurrentUserPicture(picture));
            // This overwrites the same path with the mini size, so the file holds the last
            // download and must equal the mini picture fetched by login.
            Assert.True(swym.DownloadCurrentUserPicture(picture, SwymUserApiClient.PictureSize.mini));
            Assert.True(swym.DownloadUserPicture(Fixture.User.Login, alone, SwymUserApiClient.PictureSize.mini));
            var bytes = File.ReadAllBytes(picture);
            Assert.Equal(File.ReadAllBytes(alone), bytes);
            // The first four bytes are the PNG signature.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, new[] { bytes[0], bytes[1], bytes[2], bytes[3] });
            // Bytes 16 to 19 hold the IHDR width big-endian, so this checks the low byte of the
            // mini picture's width.
            Assert.Equal(32, bytes[19]);
            // An unknown login gives false and writes nothing, not even an empty file.
            Assert.False(swym.DownloadUserPicture("nobody", unknown));
            Assert.False(File.Exists(unknown));
        }

        [Fact]
        public void EachQueryIsLoggedToTheDayLogFile()
        {
            // A new Guid makes the URL unique, so the line found comes from this run although the
            // day's log gathers every run.
            var url = "http://127.0.0.1/logged/" + Guid.NewGuid();
            Passport.GetTransientTokenNotDefinedService(url);

            var day = DateTime.Now.ToString("yyyy-MM-dd");
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DassaultSystemes\\CATTemp\\ENOUELC", day, day + "_3DSWebAPIClient.log");
            // FileShare.ReadWrite lets the file open while the client still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("purpose: Get transient token for URL: " + url, reader.ReadToEnd());
            }
        }
    }
}
