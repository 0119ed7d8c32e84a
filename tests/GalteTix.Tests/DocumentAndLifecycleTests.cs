using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalteTix.Controllers;
using GalteTix.Models.Engineering;
using GalteTix.Models.Lifecycle;
using Xunit;

namespace GalteTix.Tests
{
    public class DocumentAndLifecycleTests : PlatformTest
    {
        public DocumentAndLifecycleTests(PlatformFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Creates one engineering item and returns its id, to serve as a document parent or a
        /// lifecycle target.
        /// </summary>
        private string NewItem(string title) => Passport.GetEngineeringApiClient(Fixture.SecurityContext)
            .CreateEngineeringItem(new List<EngineeringItemRequest> { new EngineeringItemRequest { Attributes = new EngineeringAttributes { Title = title } } }).Member[0].Id;

        [Fact]
        public void DocumentsAreFoundByIdAndByParent()
        {
            var documents = Passport.GetDocumentApiClient(Fixture.SecurityContext);
            var parent = NewItem("Documented");
            // The document takes the file name without its extension as title ("notes"), while its
            // file keeps the full name ("spec.txt").
            var id = documents.StoreAssociateDocument(parent, WriteFile("notes.txt", "notes")).Data[0].Id;

            Assert.Equal("notes", documents.GetDocumentById(id).Data[0].DataElements.Title);
            Assert.Equal(id, documents.GetDocumentByParentId(parent).Data.Single().Id);
        }

        [Fact]
        public void FileIsStoredAsNewDocumentNewVersionAndNewRevision()
        {
            var documents = Passport.GetDocumentApiClient(Fixture.SecurityContext);
            var parent = NewItem("Specified");

            var created = documents.StoreAssociateDocument(parent, WriteFile("spec.txt", "v1")).Data[0];
            Assert.Equal("spec.txt", created.RelatedData.Files.Single().DataElements.Title);
            // Passing the existing document id adds a version to its file: same file id, version
            // "2", new title.
            var versioned = documents.StoreAssociateDocument(parent, WriteFile("spec-2.txt", "v2"), created.Id).Data[0].RelatedData.Files.Single();
            Assert.Equal((created.RelatedData.Files[0].Id, "2", "spec-2.txt"), (versioned.Id, versioned.DataElements.Version, versioned.DataElements.Title));
            // true makes a new revision instead, going from A to B. The parent still lists one
            // document, the revised one.
            var revised = documents.StoreAssociateDocument(parent, WriteFile("spec-3.txt", "v3"), created.Id, true).Data[0];
            Assert.Equal("B", revised.DataElements.Revision);
            Assert.Equal(revised.Id, documents.GetDocumentByParentId(parent).Data.Single().Id);
            // A missing file gives null rather than an exception.
            Assert.Null(documents.StoreAssociateDocument(parent, Path.Combine(Folder, "missing.txt")));
        }

        [Fact]
        public void ObjectsAreReservedAndUnreservedByBothApis()
        {
            var lifecycle = Passport.GetLifecycleApiClient(Fixture.SecurityContext);
            // A second user's client, so that the reservations of the two users clash.
            var other = Fixture.Passport(Fixture.OtherUser).GetLifecycleApiClient(Fixture.SecurityContext);
            var id = NewItem("Reserved");

            Assert.Equal(Fixture.User.Login, lifecycle.Reserve(id).ReservedBy);
            // A refused reservation returns a result with Errors instead of throwing, and the
            // client keeps the message in ErrorMessage.
            Assert.NotNull(other.Reserve(id).Errors);
            Assert.Equal($"Object {id} is reserved by {Fixture.User.Login}", other.ErrorMessage);
            // Unreserving clears ReservedBy, so the other user can then reserve privately.
            Assert.Null(lifecycle.Unreserve(id).ReservedBy);
            Assert.Equal(Fixture.OtherUser.Login, other.ReservePrivate(id).ReservedBy);
            // A private reservation blocks the first user too.
            Assert.NotNull(lifecycle.ReservePrivate(id).Errors);
            Assert.Equal($"Object {id} is reserved by {Fixture.OtherUser.Login}", lifecycle.ErrorMessage);
            Assert.Null(other.UnreservePrivate(id).ReservedBy);
        }

        [Fact]
        public void MaturityFollowsTheStateGraph()
        {
            var lifecycle = Passport.GetLifecycleApiClient(Fixture.SecurityContext);
            var id = NewItem("Maturing");

            var graph = lifecycle.GetStateGraph(id).Results[0];
            Assert.Equal("IN_WORK", graph.Current);
            // Sorted on both sides, so only the set of names is checked: every MaturityStates
            // name, and no other.
            Assert.Equal(Enum.GetNames(typeof(MaturityStates)).OrderBy(name => name), graph.States.Select(state => state.Name).OrderBy(name => name));
            // From IN_WORK the next states are exactly PRIVATE then FROZEN, in this order.
            Assert.Equal(new[] { "PRIVATE", "FROZEN" }, lifecycle.GetNextMaturityStates(new List<string> { id }).Results[0].NextStates);
            Assert.Equal("FROZEN", lifecycle.ChangeMaturityStates(new List<(string, MaturityStates)> { (id, MaturityStates.FROZEN) }).Results[0].State);
            Assert.Equal("RELEASED", lifecycle.PromoteMaturityState(new List<(string, MaturityStates)> { (id, MaturityStates.RELEASED) }).Results[0].State);
            // A forbidden transition is reported in the result's Errors, not thrown.
            var refused = lifecycle.ChangeMaturityStates(new List<(string, MaturityStates)> { (id, MaturityStates.IN_WORK) }).Results[0];
            Assert.Equal("Transition from RELEASED to IN_WORK is not allowed", refused.Errors[0].Message);
        }

        [Fact]
        public void VersionsAreRevisedBranchedGraphedAndDuplicated()
        {
            var lifecycle = Passport.GetLifecycleApiClient(Fixture.SecurityContext);
            var id = NewItem("Versioned");

            var revisionB = lifecycle.CreateNewRevision(id);
            Assert.Equal(("B", "Versioned"), (revisionB.Revision, revisionB.Title));
            Assert.Equal("IN_WORK", lifecycle.GetPrepareReviseInfo(new List<string> { revisionB.Id }).Results[0].Attributes["current"]);
            // A major revision of B gives C. The comment is stored as its version comment.
            var revisionC = lifecycle.CreateMajorRevision(new List<(string, string)> { (revisionB.Id, "major change") }).Results[0];
            Assert.Equal("C", revisionC.Revision);
            Assert.Equal("Versioned", lifecycle.GetPrepareNewBranchInfo(new List<string> { id }).Results[0].Attributes["Title"]);
            // Branching from A gives A.1.
            Assert.Equal("A.1", lifecycle.CreateNewBranch(new List<(string, string, string)> { (id, "Branch", "branched") }).Results[0].Revision);
            // The requested attributes decide which keys the results' Attributes hold.
            var graph = lifecycle.GetVersionGraph(id, new HashSet<GraphRequestAttribut> { GraphRequestAttribut.Revision, GraphRequestAttribut.PLMReference_V_versionComment });
            // Versions come in revision order, so index 3 is C, the one with the comment.
            Assert.Equal(new[] { "A", "A.1", "B", "C" }, graph.Results.Select(version => version.Attributes["revision"]));
            Assert.Equal("major change", graph.Results[3].Attributes["PLMReference.V_versionComment"]);
            // The copy gets the prefixed title, starts again at revision A and has a new id.
            var copy = lifecycle.DuplicateStructure(new List<string> { id }, "Copy of ").Results[0];
            Assert.Equal(("Copy of Versioned", "A"), (copy.Title, copy.Revision));
            Assert.NotEqual(id, copy.Id);
        }
    }
}
