// Stand-in for the organisation server's SendEmailFromTemplateRequest, which FakeXrmEasy does not support:
// the email from the request's Target gets the template's subject and body and the regarding record, is
// created, and is sent through SendEmailRequest.
using System;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class SendEmailFromTemplateRequestExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) => request is SendEmailFromTemplateRequest;

        public Type GetResponsibleRequestType() => typeof(SendEmailFromTemplateRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var _request = (SendEmailFromTemplateRequest)request;
            var service = ctx.GetOrganizationService();
            var template = service.Retrieve("template", _request.TemplateId, new ColumnSet("subject", "body"));
            var email = _request.Target;
            email["subject"] = template.GetAttributeValue<string>("subject");
            email["description"] = template.GetAttributeValue<string>("body");
            email["regardingobjectid"] = new EntityReference(_request.RegardingType, _request.RegardingId);
            Guid _emailid = service.Create(email);
            service.Execute(new SendEmailRequest { EmailId = _emailid, IssueSend = true, TrackingToken = "" });
            var response = new SendEmailFromTemplateResponse();
            response.Results["Id"] = _emailid;
            return response;
        }
    }
}
