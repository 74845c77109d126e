/*
 * Helpers shared by the test classes. New builds a FakeXrmEasy context with CRUD and message
 * executors, including the SendEmailFromTemplate stub. It adds no pipeline simulation, so plug-ins
 * run only when a test calls them. Context fills a default plug-in context, and Record and All
 * build and read rows.
 */
using System;
using System.Linq;
using System.Reflection;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Stubs;

namespace Tests
{
    // The organisation in memory, and the plug-in context that the server hands to Execute.
    static class Org
    {
        public static IXrmFakedContext New(params Entity[] records)
        {
            // Unlike the context that Program builds, creating a row here triggers no registered
            // step.
            var ctx = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(FakeXrmEasy.FakeMessageExecutors.AddListMembersListRequestExecutor)))
                .AddFakeMessageExecutor<SendEmailFromTemplateRequest>(new SendEmailFromTemplateRequestExecutor())
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            ctx.Initialize(records);
            return ctx;
        }

        public static XrmFakedPluginExecutionContext Context(IXrmFakedContext ctx, string message, object target, Guid userId)
        {
            var pc = ctx.GetDefaultPluginContext();
            pc.MessageName = message;
            pc.UserId = userId;
            // Target is the only input parameter; it may be an Entity or an EntityReference, as
            // the tests need.
            pc.InputParameters = new ParameterCollection { { "Target", target } };
            return pc;
        }

        public static Entity Record(string logicalName, Guid id, params (string, object)[] attributes)
        {
            var e = new Entity(logicalName, id);
            // A name given twice keeps the later value.
            foreach (var (name, value) in attributes) e[name] = value;
            return e;
        }

        public static Entity[] All(IXrmFakedContext ctx, string logicalName) =>
            ctx.CreateQuery(logicalName).ToArray();
    }
}
