// The start: plays the organisation's server for the two plug-ins, on FakeXrmEasy. It loads the records
// from a JSON file, registers the plug-ins' steps, performs one action as a user so that the pipeline runs
// the plug-ins, writes all records back to the file and prints the records that the action created.
//   example <org.json> assign-role <user id> <role id> [--user <id>]
//   example <org.json> create <logical name> <attributes as JSON> [--user <id>] [--geocode <address>]
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Abstractions.Plugins.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Middleware.Pipeline;
using FakeXrmEasy.Pipeline;
using FakeXrmEasy.Plugins.PluginSteps;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using projectGetGeoCode;
using Stubs;

var _args = args.ToList();
string Option(string name)
{
    int i = _args.IndexOf(name);
    if (i < 0 || i + 1 >= _args.Count) return null;
    string value = _args[i + 1];
    _args.RemoveRange(i, 2);
    return value;
}
string _geocode = Option("--geocode");
string _user = Option("--user");
if (_args.Count != 4 || (_args[1] != "assign-role" && _args[1] != "create"))
{
    Console.Error.WriteLine("usage: example <org.json> assign-role <user id> <role id> [--user <id>]\n       example <org.json> create <logical name> <attributes as JSON> [--user <id>] [--geocode <address>]");
    return 2;
}

var _records = JsonNode.Parse(File.ReadAllText(_args[0])).AsArray().Select(r =>
{
    var e = new Entity((string)r["logicalName"], Guid.Parse((string)r["id"]));
    foreach (var a in r["attributes"].AsObject()) e[a.Key] = ToValue(a.Value);
    return e;
}).ToList();

var ctx = MiddlewareBuilder.New()
    .AddCrud()
    .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(FakeXrmEasy.FakeMessageExecutors.AddListMembersListRequestExecutor)))
    .AddFakeMessageExecutor<SendEmailFromTemplateRequest>(new SendEmailFromTemplateRequestExecutor())
    .AddPipelineSimulation()
    .UsePipelineSimulation()
    .UseCrud()
    .UseMessages()
    .SetLicense(FakeXrmEasyLicense.RPL_1_5)
    .Build();
ctx.AddRelationship("systemuserroles_association", new XrmFakedRelationship("systemuserroles", "systemuserid", "roleid", "systemuser", "role"));
ctx.Initialize(_records);

// The steps as the solution registers them.
ctx.RegisterPluginStep<AssignRoleAddToConfiguration>(new PluginStepDefinition { MessageName = "Associate", Stage = ProcessingStepStage.Postoperation });
ctx.RegisterPluginStep<Email_Owner_Change>(new PluginStepDefinition
{
    MessageName = "Create",
    EntityLogicalName = "bzmap_otheroperation",
    Stage = ProcessingStepStage.Postoperation,
    Configurations = new PluginStepConfigurations { UnsecureConfig = _geocode },
});
// Not a step of the solution: notes each record that the action creates, for the file and the printout.
ctx.RegisterPluginStep<Created>(new PluginStepDefinition { MessageName = "Create", Stage = ProcessingStepStage.Postoperation });

var service = ctx.GetOrganizationService();
try
{
    if (_args[1] == "assign-role")
    {
        ctx.CallerProperties.CallerId = new EntityReference("systemuser", Guid.Parse(_user ?? _args[2]));
        service.Associate("systemuser", Guid.Parse(_args[2]), new Relationship("systemuserroles_association"),
            new EntityReferenceCollection { new EntityReference("role", Guid.Parse(_args[3])) });
    }
    else
    {
        if (_user != null) ctx.CallerProperties.CallerId = new EntityReference("systemuser", Guid.Parse(_user));
        // The server hands post-operation steps a Target that holds the new record's primary id.
        var target = new Entity(_args[2], Guid.NewGuid());
        target[_args[2] + "id"] = target.Id;
        foreach (var a in JsonNode.Parse(_args[3]).AsObject()) target[a.Key] = ToValue(a.Value);
        service.Create(target);
    }
}
catch (InvalidPluginExecutionException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

var _names = _records.Select(r => r.LogicalName).Concat(Created.Records.Select(r => r.LogicalName)).Distinct();
File.WriteAllText(_args[0], new JsonArray(_names.SelectMany(n => ctx.CreateQuery(n)).Select(e => (JsonNode)new JsonObject
{
    ["logicalName"] = e.LogicalName,
    ["id"] = e.Id.ToString(),
    ["attributes"] = new JsonObject(e.Attributes.Select(a => KeyValuePair.Create(a.Key, ToJson(a.Value)))),
}).ToArray()).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
foreach (var r in Created.Records) Console.WriteLine($"{r.Id} {r.LogicalName}");
return 0;

static object ToValue(JsonNode node) => node switch
{
    JsonArray parties => parties.Select(p => new Entity("activityparty") { ["partyid"] = ToValue(p) }).ToArray(),
    JsonObject o when o.ContainsKey("value") => new OptionSetValue((int)o["value"]),
    JsonObject o => new EntityReference((string)o["logicalName"], Guid.Parse((string)o["id"])),
    JsonValue v when v.TryGetValue(out string s) => Guid.TryParse(s, out Guid g) ? g : s,
    JsonValue v when v.TryGetValue(out bool b) => b,
    JsonValue v when v.TryGetValue(out int i) => i,
    null => null,
    _ => (double)node,
};

static JsonNode ToJson(object value) => value switch
{
    Entity[] parties => new JsonArray(parties.Select(p => ToJson(p["partyid"])).ToArray()),
    OptionSetValue o => new JsonObject { ["value"] = o.Value },
    EntityReference r => new JsonObject { ["logicalName"] = r.LogicalName, ["id"] = r.Id.ToString() },
    _ => JsonSerializer.SerializeToNode(value),
};

class Created : IPlugin
{
    public static readonly List<EntityReference> Records = new List<EntityReference>();

    public void Execute(IServiceProvider serviceProvider)
    {
        var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
        Records.Add(new EntityReference(context.PrimaryEntityName, (Guid)context.OutputParameters["id"]));
    }
}
