/*
 * Tests Email_Owner_Change by seeding a bzmap_otheroperation row whose comment names the operation
 * and whose record detail is JSON. Each test calls ProcessOtherOperation or Execute and then
 * inspects the emails, list members or coordinates left behind. Operation serializes RecordDetails
 * the way the map page stores them, Organisation adds the acting user and the new owner, and
 * Process runs the operation as UserId. Geocoding tests start a GeocodingService stub on a
 * loopback port and pass its address to the plug-in, together with the key record and a
 * bzmap_mapentity row that names the address and coordinate fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Plugins;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using Xunit;

namespace Tests
{
    public class Email_Owner_ChangeTests
    {
        static readonly Guid UserId = Guid.NewGuid();
        static readonly Guid OwnerId = Guid.NewGuid();
        /// <summary>
        /// Shared by every test in the class; OperationId is both the seeded row's id and the id
        /// that Process asks the plug-in to handle.
        /// </summary>
        static readonly Guid OperationId = Guid.NewGuid();

        // The bzmap_otheroperation row that the map page writes, with its record detail as JSON.
        static Entity Operation(string comment, string schemaName, object details, Guid? listId = null)
        {
            var stream = new MemoryStream();
            // The serializer follows the runtime type, so one RecordDetails becomes a JSON object
            // and a List<RecordDetails> a JSON array. The single-record operations get an object
            // and the others get a list.
            new DataContractJsonSerializer(details.GetType()).WriteObject(stream, details);
            var operation = Org.Record("bzmap_otheroperation", OperationId, ("bzmap_comment", comment), ("bzmap_entityschemaname", schemaName),
                ("bzmap_organizationurl", "https://org.example"), ("bzmap_recorddetail", Encoding.UTF8.GetString(stream.ToArray())));
            // The marketing list id is stored as text and only when a test supplies one.
            if (listId != null) operation["bzmap_marketinglistid"] = listId.ToString();
            return operation;
        }

        /// <summary>
        /// Every detail is assigned to OwnerId by UserId; the schema name defaults to account.
        /// </summary>
        static RecordDetails Detail(Guid recordId, string name, string schemaName = "account") => new RecordDetails
        {
            RecordId = recordId, RecordName = name, SchemaName = schemaName, EntityDisplayName = "Account",
            AssignToUserId = OwnerId.ToString(), AssignToUserName = "New Owner", AssignByUserName = "Ada", UserId = UserId
        };

        /// <summary>
        /// Both users are always added, so the from and to parties and the names can be resolved.
        /// </summary>
        static IXrmFakedContext Organisation(params Entity[] records) => Org.New(records.Concat(new[]
        {
            Org.Record("systemuser", UserId, ("fullname", "Ada")),
            Org.Record("systemuser", OwnerId, ("fullname", "New Owner")),
        }).ToArray());

        /// <summary>
        /// The geocoding address goes in as the first constructor argument, the value that Program
        /// passes as the step's unsecure configuration; it stays null for tests that do no
        /// geocoding.
        /// </summary>
        static void Process(IXrmFakedContext ctx, string geocodingAddress = null) =>
            new Email_Owner_Change(geocodingAddress, null).ProcessOtherOperation(ctx.GetOrganizationService(), UserId, OperationId);

        /// <summary>
        /// Single throws unless the party list holds exactly one entry, so this also checks that an
        /// email has one sender and one recipient.
        /// </summary>
        static Guid Party(Entity email, string name) =>
            ((Entity[])email[name]).Single().GetAttributeValue<EntityReference>("partyid").Id;

        [Theory]
        [InlineData("System Administrator")]
        [InlineData("Salesperson")]
        public void ExecuteDoesNothingWithoutALicenceOrAMapRole(string role)
        {
            var roleId = Guid.NewGuid();
            // The operation row is valid, and only the user's role and its link are seeded; with
            // either role, Execute must send no email.
            var ctx = Organisation(Operation("AssignToSingleUser", "account", Detail(Guid.NewGuid(), "Contoso")),
                Org.Record("role", roleId, ("name", role)),
                Org.Record("systemuserroles", Guid.NewGuid(), ("systemuserid", UserId), ("roleid", roleId)));
            // A post-operation Target carries its own primary id attribute, as Program also sets
            // it.
            var target = Org.Record("bzmap_otheroperation", OperationId, ("bzmap_otheroperationid", OperationId));

            ctx.ExecutePluginWith<Email_Owner_Change>(Org.Context(ctx, "Create", target, UserId));

            Assert.Empty(Org.All(ctx, "email"));
        }

        [Fact]
        public void ExecuteReportsATargetWithoutItsIdAsAMapPluginError()
        {
            var ctx = Organisation();

            var error = Assert.Throws<InvalidPluginExecutionException>(() =>
                ctx.ExecutePluginWith<Email_Owner_Change>(Org.Context(ctx, "Create", new Entity("bzmap_otheroperation"), UserId)));

            Assert.StartsWith("Map plugin: ", error.Message);
        }

        [Fact]
        public void AssignToSingleUserSendsTheNewOwnerANotification()
        {
            var recordId = Guid.NewGuid();
            // The ampersand in the name checks HTML encoding: the link text must show it as &amp;,
            // and the link's query separators are encoded the same way.
            var ctx = Organisation(Operation("AssignToSingleUser", "account", Detail(recordId, "Fish & Chips")));

            Process(ctx);

            var email = Assert.Single(Org.All(ctx, "email"));
            Assert.Equal(UserId, Party(email, "from"));
            Assert.Equal(OwnerId, Party(email, "to"));
            // The status is checked as the number the email holds after SendEmailRequest has run
            // on it.
            Assert.Equal(3, email.GetAttributeValue<OptionSetValue>("statuscode").Value);
            // The link is bzmap_organizationurl plus main.aspx with the record's schema name and
            // id.
            Assert.Contains($"https://org.example/main.aspx?etn=account&amp;id={recordId}&amp;", (string)email["description"]);
            Assert.Contains(">Fish &amp; Chips</a>", (string)email["description"]);
        }

        [Fact]
        public void AssignToMultipleUserListsEveryRecordInOneEmail()
        {
            var first = Detail(Guid.NewGuid(), "Contoso");
            var second = Detail(Guid.NewGuid(), "Jane", "contact");
            // The second record is a contact, so each link must use the detail's own SchemaName
            // rather than the operation's bzmap_entityschemaname.
            var ctx = Organisation(Operation("AssignToMultipleUser", "account", new List<RecordDetails> { first, second }));

            Process(ctx);

            var email = Assert.Single(Org.All(ctx, "email"));
            Assert.Equal(OwnerId, Party(email, "to"));
            Assert.Contains($"etn=account&amp;id={first.RecordId}&amp;", (string)email["description"]);
            Assert.Contains($"etn=contact&amp;id={second.RecordId}&amp;", (string)email["description"]);
        }

        [Theory]
        [InlineData("contact", 2)]
        [InlineData("bzmap_site", 0)]
        public void AddToMarketingListMultipleAddsAccountsContactsOrLeadsOnly(string schemaName, int members)
        {
            var listId = Guid.NewGuid();
            var details = new List<RecordDetails> { Detail(Guid.NewGuid(), "Jane", schemaName), Detail(Guid.NewGuid(), "John", schemaName) };
            // Both records exist as contacts whatever schemaName says; with bzmap_site no member
            // may be added, so Take(0) expects an empty set.
            var ctx = Organisation(Operation("AddToMarketingListMultiple", schemaName, details, listId),
                Org.Record("list", listId, ("createdfromcode", new OptionSetValue(2))),
                Org.Record("contact", details[0].RecordId), Org.Record("contact", details[1].RecordId));

            Process(ctx);

            var added = Org.All(ctx, "listmember").Select(m => m.GetAttributeValue<EntityReference>("entityid").Id);
            Assert.Equal(details.Select(d => d.RecordId).Take(members).OrderBy(id => id), added.OrderBy(id => id));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EmailTemplateSendsTheTemplateToEachRecord(bool bulk)
        {
            var templateId = Guid.NewGuid();
            var details = new List<RecordDetails> { Detail(Guid.NewGuid(), "Jane", "contact"), Detail(Guid.NewGuid(), "John", "contact") };
            details.ForEach(d => d.TemplateId = templateId);
            // The single-record operation receives only the first detail, so it yields one email,
            // while the bulk operation yields two.
            var ctx = Organisation(Operation(bulk ? "EmailTemplateBulk" : "EmailTemplate", "contact", bulk ? details : (object)details[0]),
                Org.Record("template", templateId, ("subject", "Spring offer"), ("body", "<p>Offer</p>")));

            Process(ctx);

            var emails = Org.All(ctx, "email");
            Assert.Equal(bulk ? 2 : 1, emails.Length);
            // Only the records that should have received an email are checked, which means the
            // first one when bulk is false.
            foreach (var detail in details.Take(emails.Length))
            {
                // Each email goes to its record, comes from UserId, is regarding that record and
                // takes the template's subject through the SendEmailFromTemplate stub.
                var email = Assert.Single(emails, e => Party(e, "to") == detail.RecordId);
                Assert.Equal("Spring offer", email["subject"]);
                Assert.Equal(UserId, Party(email, "from"));
                Assert.Equal(detail.RecordId, email.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            }
        }

        /// <summary>
        /// The same value is stored as bzmap_credentials and given to the stub, so the stub accepts
        /// the plug-in's key.
        /// </summary>
        const string Key = "test-key";

        // The geocoding key, and the map entity row naming the entity and its address and coordinate fields.
        static Entity[] Geocoding(string entityName) => new[]
        {
            Org.Record("bzmap_mapconfiguration", Guid.NewGuid(), ("bzmap_credentials", Key)),
            Org.Record("bzmap_mapentity", Guid.NewGuid(), ("bzmap_name", entityName), ("bzmap_entityprimaryfield", entityName + "id"),
                ("bzmap_latitudefield", "address1_latitude"), ("bzmap_longitudefield", "address1_longitude"), ("bzmap_street1field", "address1_line1"),
                ("bzmap_cityfield", "address1_city"), ("bzmap_postalcodefield", "address1_postalcode"), ("bzmap_countryfield", "address1_country")),
        };

        /// <summary>
        /// Seeded without coordinates, so each place is a geocoding candidate.
        /// </summary>
        static Entity Place(string entityName, string country, string city, string postalCode) =>
            Org.Record(entityName, Guid.NewGuid(), ("address1_country", country), ("address1_city", city), ("address1_postalcode", postalCode));

        /// <summary>
        /// Rereads the row with every column; nullable reads return null for attributes the plug-in
        /// never wrote.
        /// </summary>
        static (double?, double?, int?) Geo(IXrmFakedContext ctx, Entity record)
        {
            var e = ctx.GetOrganizationService().Retrieve(record.LogicalName, record.Id, new ColumnSet(true));
            return (e.GetAttributeValue<double?>("address1_latitude"), e.GetAttributeValue<double?>("address1_longitude"), e.GetAttributeValue<OptionSetValue>("bzmap_geoconfidence")?.Value);
        }

        [Theory]
        [InlineData("account")]
        [InlineData("bzmap_site")]
        public void GetGeoCodeAllRecordsGeocodesEveryRecordWithoutCoordinates(string entityName)
        {
            // Disposal closes the listener when the test ends.
            using var service = new GeocodingService(Key);
            var london = Place(entityName, "United Kingdom", "London", "SW1A 1AA");
            var seattle = Place(entityName, "United States", "Seattle", "");
            var lyon = Place(entityName, "France", "Lyon", "69001");
            var placed = Place(entityName, "Germany", "Berlin", "10117");
            placed["address1_latitude"] = 1.0;
            // A record that already has coordinates must keep them and gain no confidence value.
            placed["address1_longitude"] = 2.0;
            var nowhere = Place(entityName, "Atlantis", "Poseidonia", "00000");
            // The detail list is empty: this operation chooses its records itself instead of
            // taking them from the details.
            var ctx = Organisation(Geocoding(entityName).Append(Operation("GetGeoCodeAllRecords", entityName, new List<RecordDetails>()))
                .Concat(new[] { london, seattle, lyon, placed, nowhere }).ToArray());

            Process(ctx, service.Address);

            // Only account records are expected to receive a confidence value; for bzmap_site only
            // the coordinates are written.
            int? Confidence(int value) => entityName == "account" ? value : null;
            // London has both a postal code and a city, while Seattle's empty postal code never
            // satisfies the stub's Same, so Seattle can match on its city at best.
            Assert.Equal((51.5014, -0.1419, Confidence(877280000)), Geo(ctx, london));
            Assert.Equal((47.6101, -122.3344, Confidence(877280001)), Geo(ctx, seattle));
            Assert.Equal((46.2276, 2.2137, Confidence(877280002)), Geo(ctx, lyon));
            Assert.Equal((1.0, 2.0, (int?)null), Geo(ctx, placed));
            // No place matches this record, so it must stay without coordinates.
            Assert.Equal(((double?)null, (double?)null, (int?)null), Geo(ctx, nowhere));
        }

        [Theory]
        [InlineData(Key, true)]
        [InlineData("another-key", false)]
        public void GetGeoCodeSelectedRecordsGeocodesOnlyTheChosenRecordsWithTheRightKey(string serviceKey, bool updated)
        {
            // With another key the stub answers InvalidCredentials, and the selected record must
            // stay unchanged.
            using var service = new GeocodingService(serviceKey);
            var london = Place("account", "United Kingdom", "London", "SW1A 1AA");
            var paris = Place("account", "France", "Paris", "75001");
            // Only London is listed in the details; Paris has the same fields but must not be
            // geocoded.
            var ctx = Organisation(Geocoding("account").Append(Operation("GetGeoCodeSelectedRecords", "account", new List<RecordDetails> { Detail(london.Id, "London") }))
                .Concat(new[] { london, paris }).ToArray());

            Process(ctx, service.Address);

            Assert.Equal(updated ? (51.5014, -0.1419, 877280000) : (null, null, null), Geo(ctx, london));
            Assert.Equal(((double?)null, (double?)null, (int?)null), Geo(ctx, paris));
        }
    }
}
