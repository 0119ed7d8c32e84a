using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalteTix.Controllers;
using GalteTix.Controllers.Space;
using GalteTix.Models.DerivedOutput;
using GalteTix.Models.Engineering;
using Xunit;
using static GalteTix.Controllers.Space.CADDesignIntegrationApiClient;

namespace GalteTix.Tests
{
    public class SpaceTests : PlatformTest
    {
        public SpaceTests(PlatformFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Every item made here has the same description, "described".
        /// </summary>
        private static EngineeringItemRequest Item(string title) => new EngineeringItemRequest { Attributes = new EngineeringAttributes { Title = title, Description = "described" } };

        [Fact]
        public void SpaceGivesCsrfTokensAndLoginTickets()
        {
            var engineering = Passport.GetEngineeringApiClient(Fixture.SecurityContext);

            Assert.StartsWith("ENO-", engineering.GetCSRFToken());
            Assert.StartsWith("LTK-", engineering.Get3DSpaceLoginTicket());
        }

        [Fact]
        public void PeopleGivesUsersAndThePreferredSecurityContext()
        {
            var people = Passport.GetPeopleAndOrganizationApiClient();

            var current = people.GetCurrentUser();
            Assert.Equal(("John", "Doe", "jdoe@example.com"), (current.Firstname, current.Lastname, current.Email));
            Assert.Equal(Fixture.OtherUser.Collabspace, people.GetUser("asmith", Fixture.SecurityContext).Preferredcredentials.Collabspace.Name);
            Assert.Equal(Fixture.SecurityContext, people.GetPreferedSecurityContext());
            Assert.Null(people.GetUser("asmith", ""));
        }

        [Fact]
        public void EngineeringItemsAreCreatedFoundModifiedAndDeleted()
        {
            var engineering = Passport.GetEngineeringApiClient(Fixture.SecurityContext);
            // The Guid keeps the title unique, so the title search counts only this test's items
            // although the platform is shared by the whole collection.
            var title = "Bracket " + Guid.NewGuid();

            var created = engineering.CreateEngineeringItem(new List<EngineeringItemRequest> { Item(title), Item("Other " + title) });
            var id = created.Member[0].Id;
            Assert.Equal(2, created.TotalItems);
            Assert.Equal(("IN_WORK", "A"), (created.Member[0].State, created.Member[0].Revision));
            Assert.Equal(title, engineering.GetEngineeringItemById(id).Member[0].Title);
            // The search matches any title containing the text, so "Other " plus the title counts
            // too: 2 items.
            Assert.Equal(2, engineering.GetEngineeringItems(title).TotalItems);
            var modified = engineering.ModifyEngineeringItem(id, Item("Renamed " + title)).Member[0];
            Assert.Equal("Renamed " + title, modified.Title);
            // Each modification gives a new Cestamp.
            Assert.NotEqual(created.Member[0].Cestamp, modified.Cestamp);
            Assert.True(engineering.DeleteEngineeringItem(id));
            // A deleted id and an empty id both give null rather than throwing.
            Assert.Null(engineering.GetEngineeringItemById(id));
            Assert.Null(engineering.GetEngineeringItemById(""));
        }

        [Fact]
        public void EngineeringInstancesAreCreatedModifiedAndDetached()
        {
            var engineering = Passport.GetEngineeringApiClient(Fixture.SecurityContext);
            var items = engineering.CreateEngineeringItem(new List<EngineeringItemRequest> { Item("Assembly"), Item("Screw") }).Member;
            // Source "$3DSpace" and type VPMReference point both instances at the screw item.
            var screw = new EngineeringReferencedObject { Source = "$3DSpace", Type = "VPMReference", Identifier = items[1].Id };
            var parent = items[0].Id;

            var instances = engineering.CreateEngineeringItemInstance(parent, new List<EngineeringItemInstanceRequest>
            {
                new EngineeringItemInstanceRequest { ReferencedObject = screw, Attributes = new EngineeringAttributes { Title = "Screw.1" } },
                new EngineeringItemInstanceRequest { ReferencedObject = screw, Attributes = new EngineeringAttributes { Title = "Screw.2" } }
            }).Member;
            Assert.Equal(items[1].Id, engineering.GetEngineeringItemInstanceById(parent, instances[0].Id).Member[0].ReferencedObject.Identifier);
            Assert.Equal(2, engineering.GetAllEngineeringItemInstanceByEngineeringItemId(parent).TotalItems);
            var modify = new EngineeringItemInstanceRequest { Attributes = new EngineeringAttributes { Title = "Screw.A" } };
            Assert.Equal("Screw.A", engineering.ModifyEngineeringItemInstance(parent, instances[0].Id, modify).Member[0].Title);
            // Instances are detached by their own ids, without the parent. The other instance must
            // remain.
            Assert.True(engineering.DetachEngineeringItemInstances(new List<string> { instances[0].Id }));
            Assert.Equal(instances[1].Id, engineering.GetAllEngineeringItemInstanceByEngineeringItemId(parent).Member.Single().Id);
            // An empty list is accepted and returns true.
            Assert.True(engineering.DetachEngineeringItemInstances(new List<string>()));
        }

        [Fact]
        public void CadFileIsStoredUpdatedFoundAndDeleted()
        {
            // The collabspace is the third part of the security context, and it comes back as the
            // stored file's Collabspace ("Bike Space").
            var cad = Passport.GetCADDesignIntegrationApiClient("VPLMProjectLeader.Company Name.Bike Space");
            // The stored title is the file name without extension. The Guid keeps it unique for
            // the search.
            var title = "Housing" + Guid.NewGuid().ToString("N");

            var stored = cad.StoreNewXCadFile(CadObjectType.Part, WriteFile(title + ".SLDPRT", "first"), "a part", "SWX", "SOLIDWORKS");
            Assert.Equal((title, "SOLIDWORKS", "Bike Space"), (stored.Title, stored.DsxcadXCadAttributes.Cadorigin, stored.Collabspace));
            // WriteFile overwrites the first file under the same name, so only the content
            // changes.
            var updated = cad.UpdateXCadFile(CadObjectType.Part, WriteFile(title + ".SLDPRT", "second"), "new file", stored.Id);
            // A fixed digest of the updated authoring file, so changing the content written for
            // the update changes the expected value.
            Assert.Equal("a9f0e61a137d86aa9db53465e0801612", updated.DsxcadAuthoringFile.Md5);
            var renamed = cad.UpdateMetadataXCadFile(CadObjectType.Part, stored.Id, "Renamed", "new description").Member[0];
            Assert.Equal(("Renamed", "new description"), (renamed.Title, renamed.Description));
            // An outdated Cestamp, taken before the rename, makes the update refused with null,
            // and the title stays "Renamed".
            Assert.Null(cad.UpdateMetadataXCadFile(CadObjectType.Part, stored.Id, "Stale", "", stored.Cestamp));
            Assert.Equal("Renamed", cad.GetXCadFileById(CadObjectType.Part, stored.Id).Member[0].Title);
            // The search may return other items, so only the last one is checked.
            Assert.Equal(stored.Id, cad.Search(CadObjectType.Part, "Renamed").Member.Last().Id);
            Assert.True(cad.DeleteXCadFile(CadObjectType.Part, stored.Id));
            Assert.Null(cad.GetXCadFileById(CadObjectType.Part, stored.Id));
            Assert.Null(cad.StoreNewXCadFile(CadObjectType.Part, Path.Combine(Folder, "missing.SLDPRT"), "", "SWX", "SOLIDWORKS"));
        }

        [Fact]
        public void CadFileDownloadGivesBackTheStoredBytes()
        {
            var cad = Passport.GetCADDesignIntegrationApiClient(Fixture.SecurityContext);
            // Non-ASCII and control characters make the byte comparison fail if the file is
            // re-encoded as text on the way.
            var stored = cad.StoreNewXCadFile(CadObjectType.Drawing, WriteFile("plan.SLDDRW", "drawing \u00e9\u0001 bytes"), "", "SWX", "SOLIDWORKS");
            var output = Path.Combine(Folder, "out");

            var downloaded = cad.DownloadXCadFile(CadObjectType.Drawing, stored.Id, output);

            // The file is written into the output folder under its stored name, and that folder is
            // created.
            Assert.Equal(Path.Combine(output, "plan.SLDDRW"), downloaded);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "plan.SLDDRW")), File.ReadAllBytes(downloaded));
            Assert.Null(cad.DownloadXCadFile(CadObjectType.Drawing, "", output));
            // Downloading with the wrong object type gives null and leaves the folder uncreated.
            Assert.Null(cad.DownloadXCadFile(CadObjectType.Part, stored.Id, Path.Combine(Folder, "refused")));
            Assert.False(Directory.Exists(Path.Combine(Folder, "refused")));
        }

        [Fact]
        public void EngineeringItemIsLinkedAndUnlinkedWithACadFile()
        {
            var cad = Passport.GetCADDesignIntegrationApiClient(Fixture.SecurityContext);
            var part = cad.StoreNewXCadFile(CadObjectType.Part, WriteFile("linked.SLDPRT", "part"), "", "SWX", "SOLIDWORKS");
            var item = Passport.GetEngineeringApiClient(Fixture.SecurityContext).CreateEngineeringItem(new List<EngineeringItemRequest> { Item("Linked") }).Member[0];

            Assert.True(cad.LinkEngineeringItemWithXCadFile(CadObjectType.Part, part.Id, item.Id));
            Assert.Equal(item.Id, cad.GetXCadFileById(CadObjectType.Part, part.Id).Member[0].RelatedData.Members.Single().ReferencedObject.Id);
            Assert.True(cad.RemoveLinkEngineeringItemWithXCadFile(CadObjectType.Part, part.Id, item.Id));
            Assert.Empty(cad.GetXCadFileById(CadObjectType.Part, part.Id).Member[0].RelatedData.Members);
            // Removing a link that no longer exists returns false.
            Assert.False(cad.RemoveLinkEngineeringItemWithXCadFile(CadObjectType.Part, part.Id, item.Id));
        }

        [Fact]
        public void DerivedOutputIsCreatedSyncedAndItsFileDeleted()
        {
            var part = Passport.GetCADDesignIntegrationApiClient(Fixture.SecurityContext).StoreNewXCadFile(CadObjectType.Part, WriteFile("shaft.SLDPRT", "part"), "", "SWX", "SOLIDWORKS");
            var derivedOutputs = Passport.GetDerivedOutputWebServiceClient(Fixture.SecurityContext);

            var created = derivedOutputs.CreateDerivedOutput(part.Id, CadObjectType.Part, WriteFile("shaft.step", "step 1"), DerivedOutputFormat.STEP).Member[0];
            var file = created.DerivedOutputFiles.Single();
            Assert.Equal(("shaft.step", "STEP"), (file.Filename, file.Format));
            Assert.Equal(file.Id, derivedOutputs.GetDerivedOutputById(created.Id).Member[0].DerivedOutputFiles[0].Id);
            // The update replaces the derived output's single file, so its file name changes to
            // the new one.
            var synced = derivedOutputs.UpdateDerivedOutputFile(created.Id, file.Id, WriteFile("shaft2.step", "step 2"), CadObjectType.Part, DerivedOutputFormat.STEP);
            Assert.Equal("shaft2.step", synced.Member[0].DerivedOutputFiles.Single().Filename);
            Assert.True(derivedOutputs.DeleteDerivedOutputFile(created.Id, file.Id));
            // Deleting the file keeps the derived output but leaves its file list empty.
            Assert.Empty(derivedOutputs.GetDerivedOutputById(created.Id).Member[0].DerivedOutputFiles);
        }
    }
}
