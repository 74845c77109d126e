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
using Xunit;

namespace Tests
{
    public class Email_Owner_ChangeTests
    {
        static readonly Guid UserId = Guid.NewGuid();
        static readonly Guid OwnerId = Guid.NewGuid();
        static readonly Guid OperationId = Guid.NewGuid();

        // The bzmap_otheroperation row that the map page writes, with its record detail as JSON.
        static Entity Operation(string comment, string schemaName, object details, Guid? listId = null)
        {
            var stream = new MemoryStream();
            new DataContractJsonSerializer(details.GetType()).WriteObject(stream, details);
            var operation = Org.Record("bzmap_otheroperation", OperationId, ("bzmap_comment", comment), ("bzmap_entityschemaname", schemaName),
                ("bzmap_organizationurl", "https://org.example"), ("bzmap_recorddetail", Encoding.UTF8.GetString(stream.ToArray())));
            if (listId != null) operation["bzmap_marketinglistid"] = listId.ToString();
            return operation;
        }

        static RecordDetails Detail(Guid recordId, string name, string schemaName = "account") => new RecordDetails
        {
            RecordId = recordId, RecordName = name, SchemaName = schemaName, EntityDisplayName = "Account",
            AssignToUserId = OwnerId.ToString(), AssignToUserName = "New Owner", AssignByUserName = "Ada", UserId = UserId
        };

        static IXrmFakedContext Organisation(params Entity[] records) => Org.New(records.Concat(new[]
        {
            Org.Record("systemuser", UserId, ("fullname", "Ada")),
            Org.Record("systemuser", OwnerId, ("fullname", "New Owner")),
        }).ToArray());

        static void Process(IXrmFakedContext ctx) =>
            new Email_Owner_Change().ProcessOtherOperation(ctx.GetOrganizationService(), UserId, OperationId);

        static Guid Party(Entity email, string name) =>
            ((Entity[])email[name]).Single().GetAttributeValue<EntityReference>("partyid").Id;

        [Theory]
        [InlineData("System Administrator")]
        [InlineData("Salesperson")]
        public void ExecuteDoesNothingWithoutALicenceOrAMapRole(string role)
        {
            var roleId = Guid.NewGuid();
            var ctx = Organisation(Operation("AssignToSingleUser", "account", Detail(Guid.NewGuid(), "Contoso")),
                Org.Record("role", roleId, ("name", role)),
                Org.Record("systemuserroles", Guid.NewGuid(), ("systemuserid", UserId), ("roleid", roleId)));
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
            var ctx = Organisation(Operation("AssignToSingleUser", "account", Detail(recordId, "Fish & Chips")));

            Process(ctx);

            var email = Assert.Single(Org.All(ctx, "email"));
            Assert.Equal(UserId, Party(email, "from"));
            Assert.Equal(OwnerId, Party(email, "to"));
            Assert.Equal(3, email.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Contains($"https://org.example/main.aspx?etn=account&amp;id={recordId}&amp;", (string)email["description"]);
            Assert.Contains(">Fish &amp; Chips</a>", (string)email["description"]);
        }

        [Fact]
        public void AssignToMultipleUserListsEveryRecordInOneEmail()
        {
            var first = Detail(Guid.NewGuid(), "Contoso");
            var second = Detail(Guid.NewGuid(), "Jane", "contact");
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
            var ctx = Organisation(Operation(bulk ? "EmailTemplateBulk" : "EmailTemplate", "contact", bulk ? details : (object)details[0]),
                Org.Record("template", templateId, ("subject", "Spring offer"), ("body", "<p>Offer</p>")));

            Process(ctx);

            var emails = Org.All(ctx, "email");
            Assert.Equal(bulk ? 2 : 1, emails.Length);
            foreach (var detail in details.Take(emails.Length))
            {
                var email = Assert.Single(emails, e => Party(e, "to") == detail.RecordId);
                Assert.Equal("Spring offer", email["subject"]);
                Assert.Equal(UserId, Party(email, "from"));
                Assert.Equal(detail.RecordId, email.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            }
        }
    }
}
