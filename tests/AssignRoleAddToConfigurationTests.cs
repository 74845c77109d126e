/*
 * Runs AssignRoleAddToConfiguration directly against an in-memory organisation built by Org and
 * counts the torlelio_mapconfigurationdetail and torlelio_mapentity rows it writes. Each test
 * seeds a user with roles through UserWithRoles, may add an organisation default, and runs the
 * plug-in with that user as both caller and Target. Together the tests require rows to appear only
 * for a systemuser target, a qualifying role, an accepted message, and either a default or an
 * existing detail. Running the plug-in a second time must add nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using projectGetGeoCode;
using Xunit;

namespace Tests
{
    public class AssignRoleAddToConfigurationTests
    {
        static readonly Guid UserId = Guid.NewGuid();

        /// <summary>
        /// The returned list is unsaved; every call makes new role ids, so role records never
        /// collide between tests.
        /// </summary>
        static List<Entity> UserWithRoles(params string[] roleNames)
        {
            // Another user holds System Administrator, so only the given user's own roles count.
            var otherId = Guid.NewGuid();
            var records = new List<Entity> { Org.Record("systemuser", UserId, ("fullname", "Ada Lovelace")), Org.Record("systemuser", otherId) };
            // Each given role name is paired with UserId, and one pair for the other user is
            // appended; every pair yields a role row and a systemuserroles link row.
            foreach (var (userId, name) in roleNames.Select(n => (UserId, n)).Append((otherId, "System Administrator")))
            {
                var roleId = Guid.NewGuid();
                records.Add(Org.Record("role", roleId, ("name", name)));
                records.Add(Org.Record("systemuserroles", Guid.NewGuid(), ("systemuserid", userId), ("roleid", roleId)));
            }
            return records;
        }

        /// <summary>
        /// Zoom level, distance unit and direction are plain ints and the coordinates are strings;
        /// the second test expects the plug-in to convert them on the detail.
        /// </summary>
        static Entity OrganisationDefault() => Org.Record("torlelio_mapconfiguration", Guid.NewGuid(),
            ("torlelio_zoomlevel", 7), ("torlelio_latitude", "51.5"), ("torlelio_longitude", "-0.12"),
            ("torlelio_distanceunit", 1), ("torlelio_mapdirection", 2));

        /// <summary>
        /// The plug-in runs without a pipeline, so rejecting other messages, such as Update in the
        /// theory below, is left to the plug-in itself.
        /// </summary>
        static void Run(IXrmFakedContext ctx, string message, EntityReference target) =>
            ctx.ExecutePluginWith<AssignRoleAddToConfiguration>(Org.Context(ctx, message, target, UserId));

        [Fact]
        public void UserWithDetailGetsTheCheckInMapEntityOnce()
        {
            var records = UserWithRoles("System Administrator");
            // An existing detail for the user stands in for the organisation default, so no
            // default row is seeded here.
            records.Add(Org.Record("torlelio_mapconfigurationdetail", Guid.NewGuid(), ("torlelio_user", new EntityReference("systemuser", UserId))));
            var ctx = Org.New(records.ToArray());

            Run(ctx, "Associate", new EntityReference("systemuser", UserId));
            // The second run checks repeatability: there must still be exactly one check-in map
            // entity and no new detail.
            Run(ctx, "Associate", new EntityReference("systemuser", UserId));

            var checkIn = Assert.Single(Org.All(ctx, "torlelio_mapentity"));
            Assert.Equal("torlelio_checkin", checkIn["torlelio_name"]);
            Assert.Equal(true, checkIn["torlelio_checkin"]);
            Assert.Equal(0.2, checkIn["torlelio_checkinradius"]);
            Assert.Single(Org.All(ctx, "torlelio_mapconfigurationdetail"));
        }

        [Fact]
        public void UserWithMapRoleGetsOneDetailFromTheDefaultAndTheCheckInMapEntity()
        {
            var records = UserWithRoles("Salesperson", "System Administrator");
            records.Add(OrganisationDefault());
            var ctx = Org.New(records.ToArray());

            // AssignUserRole is accepted as well as Associate.
            Run(ctx, "AssignUserRole", new EntityReference("systemuser", UserId));

            var detail = Assert.Single(Org.All(ctx, "torlelio_mapconfigurationdetail"));
            // The name is "Configuration_" followed by the user's fullname, and the map centre is
            // latitude and longitude joined by a comma.
            Assert.Equal("Configuration_Ada Lovelace", detail["torlelio_name"]);
            Assert.Equal(7m, detail["torlelio_zoomlevel"]);
            Assert.Equal("51.5,-0.12", detail["torlelio_mapcenter"]);
            // The plain default values 1 and 2 are expected as these option set values.
            Assert.Equal(877280000, detail.GetAttributeValue<OptionSetValue>("torlelio_distanceunit").Value);
            Assert.Equal(877280001, detail.GetAttributeValue<OptionSetValue>("torlelio_routeoption").Value);
            Assert.Equal(UserId, detail.GetAttributeValue<EntityReference>("torlelio_user").Id);
            Assert.Equal("torlelio_checkin", Assert.Single(Org.All(ctx, "torlelio_mapentity"))["torlelio_name"]);
        }

        /// <summary>
        /// Each row breaks exactly one condition: the target is not a user, the role is Salesperson
        /// only, there is no default, or the message is Update.
        /// </summary>
        [Theory]
        [InlineData("account", "System Administrator", true, "Associate")]
        [InlineData("systemuser", "Salesperson", true, "Associate")]
        [InlineData("systemuser", "System Administrator", false, "Associate")]
        [InlineData("systemuser", "System Administrator", true, "Update")]
        public void NothingIsWrittenWithoutAUserAMapRoleADefaultOrTheMessage(string targetName, string role, bool withDefault, string message)
        {
            var records = UserWithRoles(role);
            if (withDefault) records.Add(OrganisationDefault());
            var ctx = Org.New(records.ToArray());

            Run(ctx, message, new EntityReference(targetName, UserId));

            Assert.Empty(Org.All(ctx, "torlelio_mapconfigurationdetail"));
            Assert.Empty(Org.All(ctx, "torlelio_mapentity"));
        }
    }
}
