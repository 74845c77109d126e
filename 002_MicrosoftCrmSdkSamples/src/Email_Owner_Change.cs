/*
 * Runs as a CRM plug-in that carries out one stored map operation. Execute reads the operation
 * record's id from the Target entity and lets the call go on only when the calling user holds one
 * of three named security roles and that user's id appears in a decrypted, comma-separated list
 * kept on a product data record. ProcessOtherOperation then loads the operation record and
 * branches on its bzmap_comment text to send owner-change emails, geocode records through the HTTP
 * service in _geocodeaddress, add marketing list members or send template emails. Every service
 * call runs as the calling user, and DecryptString supplies the plain id list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Crm.Sdk.Messages;
using System.Security.Cryptography;


namespace Microsoft.Crm.Sdk.Samples
{
        /// <summary>
        /// The platform passes a step's unsecure and secure configuration strings to the two-string
        /// constructor when one exists, so the geocoding address can change per step without
        /// rebuilding the assembly. The instance holds only that address; everything else is read
        /// fresh inside each Execute call, so concurrent calls share nothing but the address
        /// string.
        /// </summary>
        public class Email_Owner_Change : IPlugin
        {
            // The geocoding service's address: the step's unsecure configuration, else the service in the code.
            private string _geocodeaddress = "https://dev.virtualearth.net/REST/v1/Locations";
            /// <summary>
            /// Parameterless form keeps the built-in geocoding address set on the field.
            /// </summary>
            public Email_Owner_Change() { }
            /// <summary>
            /// A null or empty unsecure string leaves the built-in address in place, so a step
            /// registered without configuration still geocodes; the secure string is not read here.
            /// </summary>
            public Email_Owner_Change(string unsecureConfig, string secureConfig)
            {
                if (!String.IsNullOrEmpty(unsecureConfig)) { _geocodeaddress = unsecureConfig; }
            }
            /// <summary>
            /// Entry point the platform calls for each triggering message. Three steps run in
            /// order: role check, allow-list check, then the operation itself. The first two only
            /// set local flags, so a user who fails either one gets no error at all; the method
            /// simply ends without touching any data.
            /// </summary>
            public void Execute(IServiceProvider serviceProvider)
            {
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // Target can be an EntityReference for some messages, such as Delete; the type
                // test keeps the cast on the next line from throwing, and any other shape makes
                // the call a no-op.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    try
                    {
                        // The service is created for context.UserId, so every query, create, send
                        // and update below runs with that user's privileges; if the user cannot
                        // read the role, configuration or operation entities, the call throws and
                        // the catches below report it.
                        IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                        IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId); //service
                        Guid _userid = context.UserId;
                        // Target must carry bzmap_otheroperationid. If it is absent the indexer
                        // throws KeyNotFoundException, and text that is not a GUID makes the Guid
                        // constructor throw FormatException; both reach the general catch and
                        // surface with the 'Map plugin:' prefix. The value is turned to text
                        // first, so either a Guid or a GUID string works.
                        Guid OtheroperationrecordId = new Guid(entity.Attributes["bzmap_otheroperationid"].ToString());
                        // Set to true once any of the user's roles matches and never reset, so one
                        // matching role is enough.
                        bool _CheckProceed = false;
                        // Lists the systemuserroles link rows for the calling user; each row pairs
                        // the user with one role, so a user with three roles yields three rows to
                        // check.
                        DataCollection<Entity> _resp1 = service.RetrieveMultiple(new QueryExpression()
                        {
                            EntityName = "systemuserroles",
                            ColumnSet = new ColumnSet(new string[] { "systemuserid", "roleid" }),
                            Criteria = new FilterExpression()
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                        {
                            new ConditionExpression
                            {
                                AttributeName = "systemuserid",
                                Operator = ConditionOperator.Equal,
                                Values =
                                {
                                   _userid
                                }
                            }
                             }
                            }
                        }).Entities;
                        // With no role rows the loop is skipped, _CheckProceed stays false and
                        // nothing further happens.
                        if (_resp1.Count() > 0)
                        {
                            // One role query per link row. The loop does not stop after a match,
                            // so the number of service calls grows with the number of roles the
                            // user holds.
                            for (int i = 0; i < _resp1.Count(); i++)
                            {
                                // roleid is turned to text and parsed back into a Guid for the
                                // role query's condition value.
                                Guid _roleid = new Guid(_resp1[i].Attributes["roleid"].ToString());
                                // roleid is the role entity's key, so this returns at most one row
                                // and only index 0 is read below.
                                DataCollection<Entity> _resp2 = service.RetrieveMultiple(new QueryExpression()
                                {
                                    EntityName = "role",
                                    ColumnSet = new ColumnSet(new string[] { "name", "roleid" }),
                                    Criteria = new FilterExpression()
                                    {
                                        FilterOperator = LogicalOperator.And,
                                        Conditions =
                                    {
                                        new ConditionExpression
                                        {
                                            AttributeName = "roleid",
                                            Operator = ConditionOperator.Equal,
                                            Values =
                                            {
                                               _roleid
                                            }
                                        }
                                         }
                                    }
                                }).Entities;
                                if (_resp2.Count() > 0)
                                {
                                    // Names are compared exactly and case-sensitively with ==, so
                                    // a role whose name differs in spelling or case does not
                                    // count. Example: a user with roles 'Salesperson' and 'System
                                    // Administrator' runs two lookups; the first leaves the flag
                                    // false and the second sets it.
                                    if (_resp2[0].Attributes.Contains("name") && (Convert.ToString(_resp2[0].Attributes["name"]) == "System Administrator" || Convert.ToString(_resp2[0].Attributes["name"]) == "BririTia Quick Maps Admin" || Convert.ToString(_resp2[0].Attributes["name"]) == "BririTia Quick Maps User"))
                                    { _CheckProceed = true; }
                                }
                            }
                        }
                        // Second check: the calling user's id must appear in the decrypted product
                        // data before any operation runs.
                        if (_CheckProceed == true)
                        {
                            bool _CheckEnable = false;
                            // Fetches product data rows whose new_product equals
                            // 'dynamiccrm-maps'. Only the first row returned is consulted below,
                            // and since no ordering is set, which row that is depends on the
                            // service when several exist.
                            DataCollection<Entity> _resp4 = service.RetrieveMultiple(new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "new_briritiadata",
                                ColumnSet = new ColumnSet(new string[] { "new_product", "new_ids", "new_briritiadataid", "new_data" }),
                                Criteria =
                                    {
                                        Conditions =
                                       {
                                            new ConditionExpression("new_product",ConditionOperator.Equal,"dynamiccrm-maps"),
                                       }
                                    }
                            }).Entities;
                            // Guid.ToString() with no format gives the 36-character hyphenated
                            // lowercase form without braces; each list entry must have exactly
                            // this form to match.
                            String _userId = context.UserId.ToString();
                            _userId.Replace("{", "").Replace("}", "");
                            // No product data row at all leaves the user not enabled, so no
                            // operation runs.
                            if (_resp4.Count > 0)
                            {
                                // Any failure while reading, decrypting or splitting the data,
                                // such as bad Base64 or a key that does not fit the ciphertext, is
                                // caught here and just leaves the user disabled instead of failing
                                // the plug-in.
                                try
                                {
                                    if (_resp4[0].Attributes.Contains("new_data"))
                                    {
                                        // The stored text is Base64 ciphertext; after
                                        // DecryptString it holds ids separated by commas. Split
                                        // keeps each entry as it is, with no trimming, so a
                                        // plaintext of 'a, b' yields 'a' and ' b', and the second
                                        // entry would not equal 'b'.
                                        String _data = _resp4[0].Attributes["new_data"].ToString();
                                        String plainText = DecryptString(_data);
                                        String[] arr = plainText.Split(',');
                                        Boolean _chkright = false;
                                        // Every entry is checked; a match anywhere sets the flag,
                                        // and a repeated id does no harm.
                                        for (int i = 0; i < arr.Length; i++)
                                        {
                                            if (arr[i] == _userId)
                                            {
                                                _CheckEnable = true;
                                            }
                                        }
                                    }
                                    else { _CheckEnable = false; }
                                }
                                catch (Exception) { _CheckEnable = false; }
                            }
                            else { _CheckEnable = false; }
                            // Only when both checks passed does the requested operation run, given
                            // the caller's id and the operation record's id.
                            if (_CheckEnable == true)
                            {
                                ProcessOtherOperation(service, _userid, OtheroperationrecordId);
                            }
                        }
                    }
                    catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                    {
                        // Platform faults are rewrapped with a fixed message and kept as the inner
                        // exception; InvalidPluginExecutionException is the type the platform
                        // reports back to the caller of the message.
                        throw new InvalidPluginExecutionException("An error occurred in plug-in.", ex);
                    }
                    catch (Exception ex)
                    {
                        // Every other exception, including those thrown inside
                        // ProcessOtherOperation, is reported as 'Map plugin: ' followed by its
                        // message; the original exception is not attached, so its type and stack
                        // are lost. Example: a Target without bzmap_otheroperationid is reported
                        // as 'Map plugin: ' plus the KeyNotFoundException text.
                        throw new InvalidPluginExecutionException(string.Format("Map plugin: {0}", ex.Message));
                    }

                }
            }
            /// <summary>
            /// Carries out one stored operation. It first reads the geocoding key from the map
            /// configuration, then loads the operation record by id and branches on bzmap_comment.
            /// The branches are separate if blocks, but the comment holds one value, so at most one
            /// runs. An id that finds no record, or a record without bzmap_comment, does nothing.
            /// _userid is the caller from Execute and is the sender of the owner-change emails.
            /// </summary>
            public void ProcessOtherOperation(IOrganizationService service, Guid _userid, Guid OtheroperationrecordId)
            {
                                // Stays empty when no configuration row holds a non-blank key;
                                // geocode requests then go out with an empty key parameter.
                                string _credentials = "";
                                // Returns only configuration rows whose bzmap_credentials is not
                                // null; when several exist, the first one returned supplies the
                                // key.
                                DataCollection<Entity> _resp10 = service.RetrieveMultiple(new QueryExpression()
                                {
                                    EntityName = "bzmap_mapconfiguration",
                                    ColumnSet = new ColumnSet(new string[] { "bzmap_credentials" }),
                                    Criteria = new FilterExpression()
                                    {
                                        FilterOperator = LogicalOperator.And,
                                        Conditions =
                                        {
                                            new ConditionExpression
                                            {
                                                AttributeName = "bzmap_credentials",
                                                Operator = ConditionOperator.NotNull,
                                            }
                                         }
                                    }
                                }).Entities;
                                if (_resp10.Count > 0)
                                {
                                    // Whitespace-only values count as missing, and the kept value
                                    // is trimmed, so a key stored with trailing spaces still goes
                                    // out clean.
                                    if (_resp10[0].Attributes.Contains("bzmap_credentials") && Convert.ToString(_resp10[0].Attributes["bzmap_credentials"]).Trim() != string.Empty)
                                    {
                                        _credentials = Convert.ToString(_resp10[0].Attributes["bzmap_credentials"]).Trim();
                                    }
                                }

                                // Loads the operation record by its id. Its columns hold the
                                // action name, a JSON payload in bzmap_recorddetail, the logical
                                // name of the entity the operation is about, the organization's
                                // base URL used in email links and, for marketing lists, the list
                                // id.
                                DataCollection<Entity> _resp3 = service.RetrieveMultiple(new QueryExpression()
                                {
                                    Distinct = false,
                                    EntityName = "bzmap_otheroperation",
                                    ColumnSet = new ColumnSet(new string[] { "bzmap_recorddetail", "bzmap_comment", "bzmap_name", "bzmap_entityschemaname", "bzmap_organizationurl", "bzmap_marketinglistid" }),
                                    Criteria =
                                    {
                                        Conditions =
                                       {
                                        new ConditionExpression
                                        {
                                            AttributeName = "bzmap_otheroperationid",
                                            Operator = ConditionOperator.Equal,
                                            Values =
                                            {
                                                OtheroperationrecordId
                                            }
                                        }
                                       }
                                    }
                                }).Entities;
                                if (_resp3.Count > 0)
                                {
                                    // Operations with no bzmap_comment are skipped without any
                                    // error.
                                    if (_resp3[0].Attributes.Contains("bzmap_comment"))
                                    {
                                        string _OrgUrl = "";
                                        // _OrgUrl, _comment and _othername default to empty
                                        // strings when their columns are absent, so later string
                                        // building never meets null.
                                        if (_resp3[0].Attributes.Contains("bzmap_organizationurl"))
                                        {
                                            _OrgUrl = _resp3[0].Attributes["bzmap_organizationurl"].ToString();
                                        }
                                        string _comment = "";
                                        if (_resp3[0].Attributes.Contains("bzmap_comment"))
                                        {
                                            _comment = _resp3[0].Attributes["bzmap_comment"].ToString();
                                        }
                                        string _othername = "";
                                        if (_resp3[0].Attributes.Contains("bzmap_entityschemaname"))
                                        {
                                            _othername = _resp3[0].Attributes["bzmap_entityschemaname"].ToString();
                                        }
                                        // Single-record owner change. bzmap_recorddetail holds one
                                        // JSON object describing the record, the new owner and the
                                        // assigner; without that payload the branch does nothing.
                                        if (_comment == "AssignToSingleUser")
                                        {
                                            if (_resp3[0].Attributes.Contains("bzmap_recorddetail"))
                                            {
                                                string _record = _resp3[0].Attributes["bzmap_recorddetail"].ToString();
                                                // The payload's UTF-8 bytes are read by
                                                // DataContractJsonSerializer into a RecordDetails;
                                                // malformed JSON throws, and Execute reports it with
                                                // the 'Map plugin:' prefix.
                                                MemoryStream _msrecorddetails = new MemoryStream(Encoding.UTF8.GetBytes(_record));
                                                System.Runtime.Serialization.Json.DataContractJsonSerializer _qdrecorddetails = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(RecordDetails));
                                                RecordDetails _singleuserdetail = _qdrecorddetails.ReadObject(_msrecorddetails) as RecordDetails;
                                                // Looks up the caller's full name. Row 0 is read
                                                // directly, so the caller's systemuser row must be
                                                // found and carry fullname, or an exception ends the
                                                // call.
                                                DataCollection<Entity> _resultuser = service.RetrieveMultiple(new QueryExpression()
                                                {
                                                    Distinct = true,
                                                    EntityName = "systemuser",
                                                    ColumnSet = new ColumnSet(new string[] { "fullname" }),
                                                    Criteria =
                                            {
                                                Filters=
                                                {
                                                    new FilterExpression
                                                    {
                                                        FilterOperator = LogicalOperator.And,
                                                        Conditions=
                                                        {
                                                            new ConditionExpression("systemuserid",ConditionOperator.Equal,_userid)
                                                        }
                                                    }
                                                }
                                            }
                                                }).Entities;
                                                var _user1= _resultuser[0].Attributes["fullname"];
                                                #region create email activity
                                                // The email is sent from the calling user;
                                                // AssignByUserName from the payload appears only as
                                                // text in the body.
                                                Entity fromParty = new Entity("activityparty");
                                                fromParty["partyid"] = new EntityReference("systemuser", _userid);
                                                // AssignToUserId is parsed from its text form into a
                                                // Guid, so the payload may hold it as a Guid or a
                                                // GUID string; any other text throws
                                                // FormatException. The recipient is picked by this
                                                // id, not by name.
                                                string _AssignTo = _singleuserdetail.AssignToUserName.ToString();
                                                string _AssignToId = _singleuserdetail.AssignToUserId.ToString();
                                                Entity toParty = new Entity("activityparty");
                                                Guid assigntoid = new Guid(_AssignToId);
                                                toParty["partyid"] = new EntityReference("systemuser", assigntoid);
                                                // Only subject, body, parties and duration are set
                                                // on the new email activity before it is created.
                                                Entity email = new Entity("email");
                                                email.LogicalName = "email";
                                                email["subject"] = "Quick Maps:Owner Change Notification";
                                                string message = "";
                                                // The body is HTML; the greeting and the empty
                                                // signature div are fixed markup.
                                                message = message + "Hello,<div><br><div id=\"signature\"></div><div>You have been assigned ownership of:</div></div><div><br></div>";
                                                // Builds the linked line. Names from the payload are
                                                // HTML-encoded so '<' or '&' show as text, query
                                                // values are URL-escaped, and the whole href is
                                                // HTML-encoded for the attribute. Trace: _OrgUrl
                                                // 'X', entity 'account', id G gives
                                                // 'X/main.aspx?etn=account&id=G&pagetype=entityrecord',
                                                // written into the attribute with each '&' as
                                                // '&amp;'. The entity name is read from
                                                // bzmap_entityschemaname by indexer, so that column
                                                // must be present.
                                                message = message + "<div><b>" + System.Net.WebUtility.HtmlEncode(Convert.ToString(_singleuserdetail.EntityDisplayName)) + ": </b><a href='" + System.Net.WebUtility.HtmlEncode(_OrgUrl + "/main.aspx?etn=" + Uri.EscapeDataString(Convert.ToString(_resp3[0].Attributes["bzmap_entityschemaname"])) + "&id=" + Uri.EscapeDataString(Convert.ToString(_singleuserdetail.RecordId)) + "&pagetype=entityrecord") + "' target='_blank'>" + System.Net.WebUtility.HtmlEncode(Convert.ToString(_singleuserdetail.RecordName)) + "</a></div>";
                                                // The assigner's name is HTML-encoded like the other
                                                // payload values before going into the body.
                                                message = message + "<br><div><b>Assigned By: </b>" + System.Net.WebUtility.HtmlEncode(Convert.ToString(_singleuserdetail.AssignByUserName)) + "</div>";
                                                email["description"] = message;
                                                email["to"] = new Entity[] { toParty };
                                                email["from"] = new Entity[] { fromParty };
                                                email["actualdurationminutes"] = 1;
                                                // The email must exist before it can be sent, so
                                                // Create runs first and returns the id that
                                                // SendEmailRequest needs.
                                                Guid _emailid = service.Create(email);
                                                // IssueSend true asks the platform to dispatch the
                                                // email rather than only mark it as sent; the
                                                // tracking token is given as an empty string.
                                                SendEmailRequest sendEmailRequest = new SendEmailRequest
                                                {
                                                    EmailId = _emailid,
                                                    IssueSend = true,
                                                    TrackingToken = ""
                                                };
                                                service.Execute(sendEmailRequest);
                                                #endregion
                                            }
                                        }
                                        // Multi-record owner change. The payload is a JSON array
                                        // of RecordDetails, one element per reassigned record, all
                                        // reported in a single email to one recipient.
                                        if (_comment == "AssignToMultipleUser")
                                        {
                                            if (_resp3[0].Attributes.Contains("bzmap_recorddetail"))
                                            {
                                                string _record = _resp3[0].Attributes["bzmap_recorddetail"].ToString();
                                                // Stays null unless the payload parses as a list;
                                                // index 0 below then throws, as it does for an empty
                                                // array, and Execute reports the error.
                                                List<RecordDetails> _multipleuserdetail = null;
                                                MemoryStream _msrecorddetails = new MemoryStream(Encoding.UTF8.GetBytes(_record));
                                                System.Runtime.Serialization.Json.DataContractJsonSerializer _qdrecorddetails = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<RecordDetails>));
                                                _multipleuserdetail = _qdrecorddetails.ReadObject(_msrecorddetails) as List<RecordDetails>;
                                                _msrecorddetails.Close();
                                                DataCollection<Entity> _resultuser = service.RetrieveMultiple(new QueryExpression()
                                                {
                                                    Distinct = true,
                                                    EntityName = "systemuser",
                                                    ColumnSet = new ColumnSet(new string[] { "fullname" }),
                                                    Criteria =
                                            {
                                                Filters=
                                                {
                                                    new FilterExpression
                                                    {
                                                        FilterOperator = LogicalOperator.And,
                                                        Conditions=
                                                        {
                                                            new ConditionExpression("systemuserid",ConditionOperator.Equal,_userid)
                                                        }
                                                    }
                                                }
                                            }
                                                }).Entities;
                                                // Same caller lookup as the single-record branch;
                                                // row 0 must exist.
                                                var _user = _resultuser[0].Attributes["fullname"];
                                                #region create email activity
                                                Entity fromParty = new Entity("activityparty");
                                                fromParty["partyid"] = new EntityReference("systemuser", _userid);
                                                // The recipient and, further down, the assigner's
                                                // name come from the first element only, so every
                                                // element is expected to share the same new owner
                                                // and assigner.
                                                string _AssignTo = _multipleuserdetail[0].AssignToUserName.ToString();
                                                string _AssignToId = _multipleuserdetail[0].AssignToUserId.ToString();
                                                Entity toParty = new Entity("activityparty");
                                                Guid assigntoid = new Guid(_AssignToId);
                                                toParty["partyid"] = new EntityReference("systemuser", assigntoid);
                                                Entity email = new Entity("email");
                                                email.LogicalName = "email";
                                                email["subject"] = "Quick Maps:Owner Change Notification";
                                                string message = "";
                                                message = message + "Hello,<div><br><div id=\"signature\"></div><div>You have been assigned ownership of:</div></div><div><br></div>";
                                                // One linked line per element. Unlike the
                                                // single-record branch, each link uses the element's
                                                // own SchemaName, so one email can list records of
                                                // different entity types. Example: an array with an
                                                // account and a contact gives two lines, each
                                                // linking to its own type and id.
                                                foreach (RecordDetails _r in _multipleuserdetail)
                                                {
                                                    message = message + "<div><b>" + System.Net.WebUtility.HtmlEncode(Convert.ToString(_r.EntityDisplayName)) + ": </b><a href='" + System.Net.WebUtility.HtmlEncode(_OrgUrl + "/main.aspx?etn=" + Uri.EscapeDataString(Convert.ToString(_r.SchemaName)) + "&id=" + Uri.EscapeDataString(Convert.ToString(_r.RecordId)) + "&pagetype=entityrecord") + "' target='_blank'>" + System.Net.WebUtility.HtmlEncode(Convert.ToString(_r.RecordName)) + "</a></div>";
                                                }
                                                // Only the first element's assigner name is shown,
                                                // once, after all the record lines.
                                                message = message + "<br><div><b>Assigned By: </b>" + System.Net.WebUtility.HtmlEncode(Convert.ToString(_multipleuserdetail[0].AssignByUserName)) + "</div>";
                                                email["description"] = message;
                                                email["to"] = new Entity[] { toParty };
                                                email["from"] = new Entity[] { fromParty };
                                                email["actualdurationminutes"] = 1;
                                                // Create then send, as in the single-record branch;
                                                // one email covers every listed record.
                                                Guid _emailid = service.Create(email);
                                                SendEmailRequest sendEmailRequest = new SendEmailRequest
                                                {
                                                    EmailId = _emailid,
                                                    IssueSend = true,
                                                    TrackingToken = ""
                                                };
                                                service.Execute(sendEmailRequest);
                                                #endregion
                                            }
                                        }
                                        // Geocodes every record of the operation's entity that
                                        // still lacks both coordinates. Map entity rows whose
                                        // bzmap_name equals that entity name supply the target
                                        // entity and the names of its latitude, longitude, address
                                        // and key columns; each matching row is processed on its
                                        // own, and an entity name with no mapping row means no
                                        // work.
                                        if (_comment == "GetGeoCodeAllRecords")
                                        {
                                            DataCollection<Entity> _respentityschemaname = service.RetrieveMultiple(new QueryExpression()
                                            {
                                                EntityName = "bzmap_mapentity",
                                                ColumnSet = new ColumnSet(new string[] { "bzmap_cityfield", "bzmap_countryfield", "bzmap_entityprimaryfield", "bzmap_generategeocodeenable", "bzmap_longitudefield", "bzmap_latitudefield", "bzmap_name", "bzmap_postalcodefield", "bzmap_statefield", "bzmap_street1field", "bzmap_street2field" }),
                                                Criteria = new FilterExpression()
                                                {
                                                    FilterOperator = LogicalOperator.And,
                                                    Conditions =
                                                    {
                                                        new ConditionExpression
                                                        {
                                                            AttributeName = "bzmap_name",
                                                            Operator = ConditionOperator.Equal,
                                                            Values = { _othername }
                                                        }
                                                     }
                                                }
                                            }).Entities;
                                            if (_respentityschemaname.Count > 0)
                                            {
                                                foreach (Entity _entities in _respentityschemaname)
                                                {
                                                    #region variables decleration
                                                    // Each column name starts empty; a configured name
                                                    // is trimmed and added to _maptableentitycol, so the
                                                    // record query asks only for columns that are
                                                    // actually mapped.
                                                    string _primarycol = "";
                                                    string _entityname = "";
                                                    string _latitudeschemaname = "";
                                                    string _longitudeschemaname = "";
                                                    string _field1schemaname = "";
                                                    string _field2schemaname = "";
                                                    string _zipcodeschemaname = "";
                                                    string _cityschemaname = "";
                                                    string _stateschemaname = "";
                                                    string _countryschemaname = "";
                                                    ColumnSet _maptableentitycol = new ColumnSet();
                                                    #endregion
                                                    #region get values
                                                    // bzmap_name supplies the logical name of the entity
                                                    // to query; it is a table name, not a column, so it
                                                    // is not added to the column set.
                                                    if (_entities.Attributes.Contains("bzmap_name") && Convert.ToString(_entities.Attributes["bzmap_name"]).Trim() != "")
                                                    {
                                                        _entityname = Convert.ToString(_entities.Attributes["bzmap_name"]).Trim();
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_latitudefield") && Convert.ToString(_entities.Attributes["bzmap_latitudefield"]).Trim() != "")
                                                    {
                                                        _latitudeschemaname = Convert.ToString(_entities.Attributes["bzmap_latitudefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_latitudeschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_longitudefield") && Convert.ToString(_entities.Attributes["bzmap_longitudefield"]).Trim() != "")
                                                    {
                                                        _longitudeschemaname = Convert.ToString(_entities.Attributes["bzmap_longitudefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_longitudeschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_street1field") && Convert.ToString(_entities.Attributes["bzmap_street1field"]).Trim() != "")
                                                    {
                                                        _field1schemaname = Convert.ToString(_entities.Attributes["bzmap_street1field"]).Trim();
                                                        _maptableentitycol.AddColumn(_field1schemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_street2field") && Convert.ToString(_entities.Attributes["bzmap_street2field"]).Trim() != "")
                                                    {
                                                        _field2schemaname = Convert.ToString(_entities.Attributes["bzmap_street2field"]).Trim();
                                                        _maptableentitycol.AddColumn(_field2schemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_postalcodefield") && Convert.ToString(_entities.Attributes["bzmap_postalcodefield"]).Trim() != "")
                                                    {
                                                        _zipcodeschemaname = Convert.ToString(_entities.Attributes["bzmap_postalcodefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_zipcodeschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_cityfield") && Convert.ToString(_entities.Attributes["bzmap_cityfield"]).Trim() != "")
                                                    {
                                                        _cityschemaname = Convert.ToString(_entities.Attributes["bzmap_cityfield"]).Trim();
                                                        _maptableentitycol.AddColumn(_cityschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_statefield") && Convert.ToString(_entities.Attributes["bzmap_statefield"]).Trim() != "")
                                                    {
                                                        _stateschemaname = Convert.ToString(_entities.Attributes["bzmap_statefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_stateschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_countryfield") && Convert.ToString(_entities.Attributes["bzmap_countryfield"]).Trim() != "")
                                                    {
                                                        _countryschemaname = Convert.ToString(_entities.Attributes["bzmap_countryfield"]).Trim();
                                                        _maptableentitycol.AddColumn(_countryschemaname);
                                                    }
                                                    // The primary field is the column holding each
                                                    // record's id; its value is read back later and
                                                    // parsed as a Guid to address the update.
                                                    if (_entities.Attributes.Contains("bzmap_entityprimaryfield") && Convert.ToString(_entities.Attributes["bzmap_entityprimaryfield"]).Trim() != "")
                                                    {
                                                        _primarycol = Convert.ToString(_entities.Attributes["bzmap_entityprimaryfield"]).Trim();
                                                        _maptableentitycol.AddColumn(_primarycol);
                                                    }
                                                    #endregion
                                                    // Entity name, primary column and both coordinate
                                                    // columns are required; address columns are
                                                    // optional, and an unmapped one just leaves that
                                                    // request part empty. A mapping row without all four
                                                    // required names is skipped.
                                                    if (_primarycol != "" && _entityname != "" && _latitudeschemaname != "" && _longitudeschemaname != "")
                                                    {
                                                        #region fetch all records without latitude and longitude
                                                        // Both Null conditions sit in the criteria's default
                                                        // And filter, so only records missing latitude and
                                                        // longitude together are returned; a record with
                                                        // just one of them set is left alone. No paging is
                                                        // set, so only the records in this single response
                                                        // are processed.
                                                        QueryExpression _qsentities = new QueryExpression
                                                        {
                                                            EntityName = _entityname,
                                                            ColumnSet = _maptableentitycol,
                                                            Criteria =
                                                                    {
                                                                        Conditions =
                                                                        {
                                                                            new ConditionExpression
                                                                            {
                                                                                AttributeName = _latitudeschemaname,
                                                                                Operator = ConditionOperator.Null
                                                                            },
                                                                            new ConditionExpression
                                                                            {
                                                                                AttributeName = _longitudeschemaname,
                                                                                Operator = ConditionOperator.Null
                                                                            }
                                                                        }
                                                                    }
                                                        };
                                                        DataCollection<Entity> _resultentities = service.RetrieveMultiple(_qsentities).Entities;
                                                        #endregion
                                                        // An entity whose records all have coordinates
                                                        // returns nothing and the mapping row ends here.
                                                        if (_resultentities.Count > 0)
                                                        {
                                                            // Each record is handled inside its own try, so one
                                                            // record with bad data or a failed request is
                                                            // skipped without stopping the rest or failing the
                                                            // plug-in.
                                                            foreach (Entity _entitiesrecords in _resultentities)
                                                            {
                                                                try
                                                                {
                                                                    #region seperate values
                                                                    // Address parts default to empty strings, so an
                                                                    // unmapped or blank column still yields a valid,
                                                                    // empty query value.
                                                                    string _street = "";
                                                                    string _state = "";
                                                                    string _locality = "";
                                                                    string _postalcode = "";
                                                                    string _country = "";
                                                                    if (_field1schemaname != "" && _entitiesrecords.Attributes.Contains(_field1schemaname) && Convert.ToString(_entitiesrecords.Attributes[_field1schemaname]).Trim() != "")
                                                                    {
                                                                        _street = Convert.ToString(_entitiesrecords.Attributes[_field1schemaname]).Trim();
                                                                    }
                                                                    if (_field2schemaname != "" && _entitiesrecords.Attributes.Contains(_field2schemaname) && Convert.ToString(_entitiesrecords.Attributes[_field2schemaname]).Trim() != "")
                                                                    {
                                                                        _street = _street + Convert.ToString(_entitiesrecords.Attributes[_field2schemaname]).Trim();
                                                                    }
                                                                    if (_zipcodeschemaname != "" && _entitiesrecords.Attributes.Contains(_zipcodeschemaname) && Convert.ToString(_entitiesrecords.Attributes[_zipcodeschemaname]).Trim() != "")
                                                                    {
                                                                        _postalcode = Convert.ToString(_entitiesrecords.Attributes[_zipcodeschemaname]).Trim();
                                                                    }
                                                                    if (_stateschemaname != "" && _entitiesrecords.Attributes.Contains(_stateschemaname) && Convert.ToString(_entitiesrecords.Attributes[_stateschemaname]).Trim() != "")
                                                                    {
                                                                        _state = Convert.ToString(_entitiesrecords.Attributes[_stateschemaname]).Trim();
                                                                    }
                                                                    if (_cityschemaname != "" && _entitiesrecords.Attributes.Contains(_cityschemaname) && Convert.ToString(_entitiesrecords.Attributes[_cityschemaname]).Trim() != "")
                                                                    {
                                                                        _locality = Convert.ToString(_entitiesrecords.Attributes[_cityschemaname]).Trim();
                                                                    }
                                                                    if (_countryschemaname != "" && _entitiesrecords.Attributes.Contains(_countryschemaname) && Convert.ToString(_entitiesrecords.Attributes[_countryschemaname]).Trim() != "")
                                                                    {
                                                                        _country = Convert.ToString(_entitiesrecords.Attributes[_countryschemaname]).Trim();
                                                                    }
                                                                    #endregion

                                                                    #region call bing replay URL
                                                                    // -1 is only a starting value; the record is updated
                                                                    // only after both numbers come from the response, so
                                                                    // -1 is never written.
                                                                    double _latitude = -1;
                                                                    double _longitude = -1;
                                                                    // Each address part is escaped with
                                                                    // Uri.EscapeDataString, so spaces become %20 and '&'
                                                                    // becomes %26 and cannot break the query string; the
                                                                    // key is inserted unescaped and the response is
                                                                    // asked for as JSON. Example: locality 'New York' is
                                                                    // sent as locality=New%20York, and an empty state as
                                                                    // adminDistrict= with nothing after it.
                                                                    string _geocoderequest = string.Format(
                                                                       _geocodeaddress + "?countryRegion={0}&adminDistrict={1}&locality={2}&postalCode={3}&addressLine={4}&o=json&key={5}",
                                                                        Uri.EscapeDataString(_country),
                                                                        Uri.EscapeDataString(_state),
                                                                        Uri.EscapeDataString(_locality),
                                                                        Uri.EscapeDataString(_postalcode),
                                                                        Uri.EscapeDataString(_street),
                                                                        _credentials);
                                                                    #endregion
                                                                    // A new WebClient per record, disposed by the using
                                                                    // block after the request.
                                                                    using (System.Net.WebClient wc = new System.Net.WebClient())
                                                                    {
                                                                        // Network, parsing and update errors for this record
                                                                        // are caught and dropped without logging; the record
                                                                        // keeps its empty coordinates and is picked up again
                                                                        // by a later run of this operation.
                                                                        try
                                                                        {
                                                                            #region retriev location json response
                                                                            string _geocoderesponse = wc.DownloadString(_geocoderequest);
                                                                            // Every '__type' in the response text is renamed
                                                                            // before parsing, because DataContractJsonSerializer
                                                                            // treats a '__type' member as its own type hint;
                                                                            // renaming stops it from acting on that member.
                                                                            _geocoderesponse = _geocoderesponse.Replace("__type", "mytype");

                                                                            MemoryStream _mslocationqueryresponse = new MemoryStream(Encoding.UTF8.GetBytes(_geocoderesponse));
                                                                            System.Runtime.Serialization.Json.DataContractJsonSerializer _qdlocationqueryresponse = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(LocationQueryResponse));
                                                                            // The JSON is mapped onto LocationQueryResponse; a
                                                                            // response that is not valid JSON throws and lands
                                                                            // in the catch below.
                                                                            LocationQueryResponse _locationqueryresponse = _qdlocationqueryresponse.ReadObject(_mslocationqueryresponse) as LocationQueryResponse;
                                                                            _mslocationqueryresponse.Close();
                                                                            #endregion
                                                                            #region get lattitude and logitude
                                                                            // Coordinates are used only when the service reports
                                                                            // 'ValidCredentials' and the first resource set has
                                                                            // a positive estimatedTotal and a first resource
                                                                            // with a point carrying coordinates; any other
                                                                            // outcome leaves the record unchanged. Only the
                                                                            // first resource of the first set is used, even when
                                                                            // the service returns several candidates.
                                                                            if (_locationqueryresponse.authenticationResultCode == "ValidCredentials")
                                                                            {
                                                                                if (_locationqueryresponse.resourceSets.Count() > 0)
                                                                                {
                                                                                    if (_locationqueryresponse.resourceSets[0].estimatedTotal > 0)
                                                                                    {
                                                                                        if (_locationqueryresponse.resourceSets[0].resources[0].point != null)
                                                                                        {
                                                                                            if (_locationqueryresponse.resourceSets[0].resources[0].point.coordinates != null && _locationqueryresponse.resourceSets[0].resources[0].point.coordinates.Count() > 0)
                                                                                            {
                                                                                                // coordinates[0] is taken as latitude and
                                                                                                // coordinates[1] as longitude; a list holding a
                                                                                                // single value makes index 1 throw, which the
                                                                                                // surrounding catch swallows.
                                                                                                _latitude = Convert.ToDouble(_locationqueryresponse.resourceSets[0].resources[0].point.coordinates[0]);
                                                                                                _longitude = Convert.ToDouble(_locationqueryresponse.resourceSets[0].resources[0].point.coordinates[1]);
                                                                                                #region assing to entity updated values and update the entity
                                                                                                // The record's id is read from the text of the
                                                                                                // mapped primary column; a value that is not a GUID
                                                                                                // throws and the record is skipped through the
                                                                                                // catch.
                                                                                                Guid _primarycolid = new Guid(Convert.ToString(_entitiesrecords.Attributes[_primarycol]).Trim());
                                                                                                // A fresh copy holding only the two coordinate
                                                                                                // columns is retrieved, so the Update sends just
                                                                                                // those values and the confidence instead of writing
                                                                                                // the fetched address columns back.
                                                                                                Entity _entityforupdate = service.Retrieve(_entityname, _primarycolid, new ColumnSet(new string[] { _latitudeschemaname, _longitudeschemaname }));
                                                                                                _entityforupdate[_latitudeschemaname] = _latitude;
                                                                                                _entityforupdate[_longitudeschemaname] = _longitude;
                                                                                                #endregion
                                                                                                #region if entity is account or contact or lead then set confidence factor
                                                                                                // Only these three entity types get
                                                                                                // bzmap_geoconfidence, so the field needs to exist
                                                                                                // only on them.
                                                                                                if (_entityname == "account" || _entityname == "contact" || _entityname == "lead")
                                                                                                {
                                                                                                    // The confidence text picks an option value: 'High'
                                                                                                    // gives 877280000, 'Medium' 877280001, 'Low'
                                                                                                    // 877280002, and anything else falls back to the
                                                                                                    // Medium value 877280001. The match is exact, so
                                                                                                    // lowercase 'high' also falls back; a null
                                                                                                    // confidence throws on ToString and the record is
                                                                                                    // skipped.
                                                                                                    string _confidevalue = _locationqueryresponse.resourceSets[0].resources[0].confidence.ToString();
                                                                                                    int _optionSetValue = 0;
                                                                                                    if (_confidevalue == "High") { _optionSetValue = 877280000; }
                                                                                                    else if (_confidevalue == "Medium") { _optionSetValue = 877280001; }
                                                                                                    else if (_confidevalue == "Low") { _optionSetValue = 877280002; }
                                                                                                    else { _optionSetValue = 877280001; }
                                                                                                    _entityforupdate["bzmap_geoconfidence"] = new OptionSetValue(_optionSetValue);
                                                                                                }
                                                                                                #endregion
                                                                                                // One update per record writes latitude, longitude
                                                                                                // and, for the three types above, the confidence
                                                                                                // option.
                                                                                                service.Update(_entityforupdate);
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            #endregion
                                                                        }
                                                                        catch (Exception) { }
                                                                    }
                                                                }
                                                                catch (Exception) { }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Geocodes only the records listed in the payload. It
                                        // reads the same mapping rows as the all-records branch,
                                        // but issues one query per listed record with an extra
                                        // condition that the primary column equals that RecordId,
                                        // so a listed record that already has both coordinates, or
                                        // does not exist, is skipped.
                                        if (_comment == "GetGeoCodeSelectedRecords")
                                        {
                                            // Stays null when bzmap_recorddetail is absent; once a
                                            // mapping row passes the required-name check, the
                                            // foreach over it throws NullReferenceException, which
                                            // Execute reports.
                                            List<RecordDetails> _selectedrecords = null;
                                            if (_resp3[0].Attributes.Contains("bzmap_recorddetail"))
                                            {
                                                string _record = _resp3[0].Attributes["bzmap_recorddetail"].ToString();
                                                MemoryStream _msrecorddetails = new MemoryStream(Encoding.UTF8.GetBytes(_record));
                                                System.Runtime.Serialization.Json.DataContractJsonSerializer _qdrecorddetails = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<RecordDetails>));
                                                _selectedrecords = _qdrecorddetails.ReadObject(_msrecorddetails) as List<RecordDetails>;
                                                _msrecorddetails.Close();
                                            }
                                            DataCollection<Entity> _respentityschemaname = service.RetrieveMultiple(new QueryExpression()
                                            {
                                                EntityName = "bzmap_mapentity",
                                                ColumnSet = new ColumnSet(new string[] { "bzmap_cityfield", "bzmap_countryfield", "bzmap_entityprimaryfield", "bzmap_generategeocodeenable", "bzmap_longitudefield", "bzmap_latitudefield", "bzmap_name", "bzmap_postalcodefield", "bzmap_statefield", "bzmap_street1field", "bzmap_street2field" }),
                                                Criteria = new FilterExpression()
                                                {
                                                    FilterOperator = LogicalOperator.And,
                                                    Conditions =
                                                    {
                                                        new ConditionExpression
                                                        {
                                                            AttributeName = "bzmap_name",
                                                            Operator = ConditionOperator.Equal,
                                                            Values = { _othername }
                                                        }
                                                     }
                                                }
                                            }).Entities;
                                            if (_respentityschemaname.Count > 0)
                                            {
                                                foreach (Entity _entities in _respentityschemaname)
                                                {
                                                    #region variables decleration
                                                    string _primarycol = "";
                                                    string _entityname = "";
                                                    string _latitudeschemaname = "";
                                                    string _longitudeschemaname = "";
                                                    string _field1schemaname = "";
                                                    string _field2schemaname = "";
                                                    string _zipcodeschemaname = "";
                                                    string _cityschemaname = "";
                                                    string _stateschemaname = "";
                                                    string _countryschemaname = "";
                                                    ColumnSet _maptableentitycol = new ColumnSet();
                                                    #endregion
                                                    #region get values
                                                    if (_entities.Attributes.Contains("bzmap_name") && Convert.ToString(_entities.Attributes["bzmap_name"]).Trim() != "")
                                                    {
                                                        _entityname = Convert.ToString(_entities.Attributes["bzmap_name"]).Trim();
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_latitudefield") && Convert.ToString(_entities.Attributes["bzmap_latitudefield"]).Trim() != "")
                                                    {
                                                        _latitudeschemaname = Convert.ToString(_entities.Attributes["bzmap_latitudefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_latitudeschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_longitudefield") && Convert.ToString(_entities.Attributes["bzmap_longitudefield"]).Trim() != "")
                                                    {
                                                        _longitudeschemaname = Convert.ToString(_entities.Attributes["bzmap_longitudefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_longitudeschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_street1field") && Convert.ToString(_entities.Attributes["bzmap_street1field"]).Trim() != "")
                                                    {
                                                        _field1schemaname = Convert.ToString(_entities.Attributes["bzmap_street1field"]).Trim();
                                                        _maptableentitycol.AddColumn(_field1schemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_street2field") && Convert.ToString(_entities.Attributes["bzmap_street2field"]).Trim() != "")
                                                    {
                                                        _field2schemaname = Convert.ToString(_entities.Attributes["bzmap_street2field"]).Trim();
                                                        _maptableentitycol.AddColumn(_field2schemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_postalcodefield") && Convert.ToString(_entities.Attributes["bzmap_postalcodefield"]).Trim() != "")
                                                    {
                                                        _zipcodeschemaname = Convert.ToString(_entities.Attributes["bzmap_postalcodefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_zipcodeschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_cityfield") && Convert.ToString(_entities.Attributes["bzmap_cityfield"]).Trim() != "")
                                                    {
                                                        _cityschemaname = Convert.ToString(_entities.Attributes["bzmap_cityfield"]).Trim();
                                                        _maptableentitycol.AddColumn(_cityschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_statefield") && Convert.ToString(_entities.Attributes["bzmap_statefield"]).Trim() != "")
                                                    {
                                                        _stateschemaname = Convert.ToString(_entities.Attributes["bzmap_statefield"]).Trim();
                                                        _maptableentitycol.AddColumn(_stateschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_countryfield") && Convert.ToString(_entities.Attributes["bzmap_countryfield"]).Trim() != "")
                                                    {
                                                        _countryschemaname = Convert.ToString(_entities.Attributes["bzmap_countryfield"]).Trim();
                                                        _maptableentitycol.AddColumn(_countryschemaname);
                                                    }
                                                    if (_entities.Attributes.Contains("bzmap_entityprimaryfield") && Convert.ToString(_entities.Attributes["bzmap_entityprimaryfield"]).Trim() != "")
                                                    {
                                                        _primarycol = Convert.ToString(_entities.Attributes["bzmap_entityprimaryfield"]).Trim();
                                                        _maptableentitycol.AddColumn(_primarycol);
                                                    }
                                                    #endregion
                                                    // Same requirement as the other geocode branch:
                                                    // without entity name, key column and both
                                                    // coordinate columns the mapping row is skipped.
                                                    if (_primarycol != "" && _entityname != "" && _latitudeschemaname != "" && _longitudeschemaname != "")
                                                    {

                                                        #region fetch all records without latitude and longitude
                                                        // The same ColumnSet instance serves every
                                                        // per-record query; it is only read, never changed,
                                                        // inside the loop.
                                                        foreach(RecordDetails _selectedrecord in _selectedrecords)
                                                        {
                                                            QueryExpression _qsentities = new QueryExpression
                                                            {
                                                                EntityName = _entityname,
                                                                ColumnSet = _maptableentitycol,
                                                                Criteria =
                                                                        {
                                                                            Conditions =
                                                                            {
                                                                                new ConditionExpression
                                                                                {
                                                                                    AttributeName = _latitudeschemaname,
                                                                                    Operator = ConditionOperator.Null
                                                                                },
                                                                                new ConditionExpression
                                                                                {
                                                                                    AttributeName = _longitudeschemaname,
                                                                                    Operator = ConditionOperator.Null
                                                                                },
                                                                                new ConditionExpression
                                                                                {
                                                                                    AttributeName = _primarycol,
                                                                                    Operator = ConditionOperator.Equal,
                                                                                    Values =
                                                                                    {
                                                                                       _selectedrecord.RecordId
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                            };
                                                            // The id condition matches at most one record when
                                                            // the primary column holds unique ids, so only row 0
                                                            // is used below.
                                                            DataCollection<Entity> _resultentities = service.RetrieveMultiple(_qsentities).Entities;
                                                            #endregion
                                                            if (_resultentities.Count > 0)
                                                            {
                                                                // As in the all-records branch, a failure for one
                                                                // listed record is swallowed and the loop moves to
                                                                // the next element.
                                                                try 
                                                                { 
                                                                    #region seperate values
                                                                        string _street = "";
                                                                        string _state = "";
                                                                        string _locality = "";
                                                                        string _postalcode = "";
                                                                        string _country = "";
                                                                        if (_field1schemaname != "" && _resultentities[0].Attributes.Contains(_field1schemaname) && Convert.ToString(_resultentities[0].Attributes[_field1schemaname]).Trim() != "")
                                                                        {
                                                                            _street = Convert.ToString(_resultentities[0].Attributes[_field1schemaname]).Trim();
                                                                        }
                                                                        if (_field2schemaname != "" && _resultentities[0].Attributes.Contains(_field2schemaname) && Convert.ToString(_resultentities[0].Attributes[_field2schemaname]).Trim() != "")
                                                                        {
                                                                            _street = _street + Convert.ToString(_resultentities[0].Attributes[_field2schemaname]).Trim();
                                                                        }
                                                                        if (_zipcodeschemaname != "" && _resultentities[0].Attributes.Contains(_zipcodeschemaname) && Convert.ToString(_resultentities[0].Attributes[_zipcodeschemaname]).Trim() != "")
                                                                        {
                                                                            _postalcode = Convert.ToString(_resultentities[0].Attributes[_zipcodeschemaname]).Trim();
                                                                        }
                                                                        if (_stateschemaname != "" && _resultentities[0].Attributes.Contains(_stateschemaname) && Convert.ToString(_resultentities[0].Attributes[_stateschemaname]).Trim() != "")
                                                                        {
                                                                            _state = Convert.ToString(_resultentities[0].Attributes[_stateschemaname]).Trim();
                                                                        }
                                                                        if (_cityschemaname != "" && _resultentities[0].Attributes.Contains(_cityschemaname) && Convert.ToString(_resultentities[0].Attributes[_cityschemaname]).Trim() != "")
                                                                        {
                                                                            _locality = Convert.ToString(_resultentities[0].Attributes[_cityschemaname]).Trim();
                                                                        }
                                                                        if (_countryschemaname != "" && _resultentities[0].Attributes.Contains(_countryschemaname) && Convert.ToString(_resultentities[0].Attributes[_countryschemaname]).Trim() != "")
                                                                        {
                                                                            _country = Convert.ToString(_resultentities[0].Attributes[_countryschemaname]).Trim();
                                                                        }
                                                                    #endregion

                                                                    #region call bing replay URL
                                                                        double _latitude = -1;
                                                                        double _longitude = -1;
                                                                        // Same request shape as the all-records branch:
                                                                        // escaped address parts, unescaped key and JSON
                                                                        // output.
                                                                        string _geocoderequest = string.Format(
                                                                           _geocodeaddress + "?countryRegion={0}&adminDistrict={1}&locality={2}&postalCode={3}&addressLine={4}&o=json&key={5}",
                                                                            Uri.EscapeDataString(_country),
                                                                            Uri.EscapeDataString(_state),
                                                                            Uri.EscapeDataString(_locality),
                                                                            Uri.EscapeDataString(_postalcode),
                                                                            Uri.EscapeDataString(_street),
                                                                        _credentials);
                                                                    #endregion
                                                                        using (System.Net.WebClient wc = new System.Net.WebClient())
                                                                        {
                                                                            try
                                                                            {
                                                                                #region retriev location json response
                                                                                string _geocoderesponse = wc.DownloadString(_geocoderequest);
                                                                                // The '__type' rename must happen before parsing, as
                                                                                // in the all-records branch, or the serializer would
                                                                                // act on that member.
                                                                                _geocoderesponse = _geocoderesponse.Replace("__type", "mytype");

                                                                                MemoryStream _mslocationqueryresponse = new MemoryStream(Encoding.UTF8.GetBytes(_geocoderesponse));
                                                                                System.Runtime.Serialization.Json.DataContractJsonSerializer _qdlocationqueryresponse = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(LocationQueryResponse));
                                                                                LocationQueryResponse _locationqueryresponse = _qdlocationqueryresponse.ReadObject(_mslocationqueryresponse) as LocationQueryResponse;
                                                                                _mslocationqueryresponse.Close();
                                                                                #endregion

                                                                                #region get lattitude and logitude
                                                                                // Same chain of checks as above; a failed check
                                                                                // leaves this selected record without coordinates
                                                                                // and without an error.
                                                                                if (_locationqueryresponse.authenticationResultCode == "ValidCredentials")
                                                                                {
                                                                                    if (_locationqueryresponse.resourceSets.Count() > 0)
                                                                                    {
                                                                                        if (_locationqueryresponse.resourceSets[0].estimatedTotal > 0)
                                                                                        {
                                                                                            if (_locationqueryresponse.resourceSets[0].resources[0].point != null)
                                                                                            {
                                                                                                if (_locationqueryresponse.resourceSets[0].resources[0].point.coordinates != null && _locationqueryresponse.resourceSets[0].resources[0].point.coordinates.Count() > 0)
                                                                                                {
                                                                                                    // Index 0 is latitude and index 1 longitude here as
                                                                                                    // well.
                                                                                                    _latitude = Convert.ToDouble(_locationqueryresponse.resourceSets[0].resources[0].point.coordinates[0]);
                                                                                                    _longitude = Convert.ToDouble(_locationqueryresponse.resourceSets[0].resources[0].point.coordinates[1]);
                                                                                                    #region assing to entity updated values and update the entity
                                                                                                    // The id comes from the fetched row's primary
                                                                                                    // column, which equals the listed RecordId because
                                                                                                    // the query matched on it.
                                                                                                    Guid _primarycolid = new Guid(Convert.ToString(_resultentities[0].Attributes[_primarycol]).Trim());
                                                                                                    // Retrieving only the two coordinate columns keeps
                                                                                                    // the update from sending the address values back.
                                                                                                    Entity _entityforupdate = service.Retrieve(_entityname, _primarycolid, new ColumnSet(new string[] { _latitudeschemaname, _longitudeschemaname }));
                                                                                                    _entityforupdate[_latitudeschemaname] = _latitude;
                                                                                                    _entityforupdate[_longitudeschemaname] = _longitude;
                                                                                                    #endregion
                                                                                                    #region if entity is account or contact or lead then set confidence factor
                                                                                                    if (_entityname == "account" || _entityname == "contact" || _entityname == "lead")
                                                                                                    {
                                                                                                        // Same mapping as the all-records branch: High,
                                                                                                        // Medium and Low pick their values, and any other
                                                                                                        // text takes the Medium value.
                                                                                                        string _confidevalue = _locationqueryresponse.resourceSets[0].resources[0].confidence.ToString();
                                                                                                        int _optionSetValue = 0;
                                                                                                        if (_confidevalue == "High") { _optionSetValue = 877280000; }
                                                                                                        else if (_confidevalue == "Medium") { _optionSetValue = 877280001; }
                                                                                                        else if (_confidevalue == "Low") { _optionSetValue = 877280002; }
                                                                                                        else { _optionSetValue = 877280001; }
                                                                                                        _entityforupdate["bzmap_geoconfidence"] = new OptionSetValue(_optionSetValue);
                                                                                                    }
                                                                                                    #endregion
                                                                                                    // Each listed record is updated on its own, so
                                                                                                    // earlier records keep their coordinates when a
                                                                                                    // later one fails.
                                                                                                    service.Update(_entityforupdate);
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                                #endregion
                                                                            }
                                                                            catch (Exception) { }
                                                                        }
                                                                    }
                                                                    catch(Exception) { }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Adds the payload's records to a marketing list.
                                        // bzmap_recorddetail is read by indexer, so a missing
                                        // payload throws KeyNotFoundException that Execute
                                        // reports.
                                        if (_comment == "AddToMarketingListMultiple")
                                        {
                                            string _record = _resp3[0].Attributes["bzmap_recorddetail"].ToString();
                                            List<RecordDetails> AllRecordsList = null;
                                            MemoryStream _msrecorddetails = new MemoryStream(Encoding.UTF8.GetBytes(_record));
                                            System.Runtime.Serialization.Json.DataContractJsonSerializer _qdrecorddetails = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<RecordDetails>));
                                            AllRecordsList = _qdrecorddetails.ReadObject(_msrecorddetails) as List<RecordDetails>;
                                            _msrecorddetails.Close();
                                            // Stays empty when bzmap_marketinglistid is absent;
                                            // for the three supported entity types new Guid then
                                            // rejects the empty text with FormatException.
                                            string _marketingListId = "";
                                            if (_resp3[0].Attributes.Contains("bzmap_marketinglistid"))
                                            {
                                                _marketingListId = _resp3[0].Attributes["bzmap_marketinglistid"].ToString();
                                            }
                                            // Only account, contact and lead records are added;
                                            // for any other entity type the branch ends after
                                            // parsing the payload, with no error.
                                            if (_othername == "account" || _othername == "contact" || _othername == "lead")
                                            {
                                                // Copies RecordIds in payload order, so three
                                                // elements give a three-element id array; repeated
                                                // ids are passed on as given.
                                                Guid[] _selectedRecords = new Guid[AllRecordsList.Count];
                                                for (int _int = 0; _int < AllRecordsList.Count(); _int++)
                                                {
                                                    _selectedRecords[_int] = AllRecordsList[_int].RecordId;
                                                }
                                                // All ids go to the list in one
                                                // AddListMembersListRequest, so the whole set is
                                                // sent in a single call instead of one per record.
                                                AddListMembersListRequest _sendingListRequest = new AddListMembersListRequest
                                                {
                                                    ListId = new Guid(_marketingListId),
                                                    MemberIds = _selectedRecords
                                                };
                                                service.Execute(_sendingListRequest);
                                            }
                                        }
                                        // Sends one email built from a template. The sender is the
                                        // payload's UserId, not the calling user, and the
                                        // recipient and the regarding record are both the
                                        // payload's RecordId in the entity named by
                                        // bzmap_entityschemaname.
                                        if (_comment == "EmailTemplate")
                                        {
                                            string _record = _resp3[0].Attributes["bzmap_recorddetail"].ToString();
                                            MemoryStream _msrecorddetails = new MemoryStream(Encoding.UTF8.GetBytes(_record));
                                            System.Runtime.Serialization.Json.DataContractJsonSerializer _qdrecorddetails = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(RecordDetails));
                                            RecordDetails _recorddetails = _qdrecorddetails.ReadObject(_msrecorddetails) as RecordDetails;

                                            Entity fromParty = new Entity("activityparty");
                                            fromParty["partyid"] = new EntityReference("systemuser", _recorddetails.UserId);

                                            Entity toParty = new Entity("activityparty");
                                            toParty["partyid"] = new EntityReference(_othername, _recorddetails.RecordId);

                                            // Only the parties are set here;
                                            // SendEmailFromTemplateRequest fills subject and body
                                            // from the template for the regarding record and
                                            // creates and sends the email in one call, so no
                                            // separate Create runs.
                                            Entity email = new Entity("email");
                                            email.LogicalName = "email";
                                            email["to"] = new Entity[] { toParty };
                                            email["from"] = new Entity[] { fromParty };

                                            SendEmailFromTemplateRequest _sendEmailFromTemplateRequest = new SendEmailFromTemplateRequest
                                            {
                                                Target = email,
                                                TemplateId = _recorddetails.TemplateId,
                                                RegardingId = _recorddetails.RecordId,
                                                RegardingType = _othername,
                                            };
                                            service.Execute(_sendEmailFromTemplateRequest);
                                        }
                                        // Bulk form: one template email per payload element. Each
                                        // element brings its own sender, entity type in
                                        // SchemaName, record and template, so one operation can
                                        // mix types and templates. Elements are sent in order; an
                                        // exception on one stops the loop and is reported by
                                        // Execute, leaving the later elements unsent.
                                        if (_comment == "EmailTemplateBulk")
                                        {
                                            string _record = _resp3[0].Attributes["bzmap_recorddetail"].ToString();
                                            List<RecordDetails> _recorddetails=null;
                                            MemoryStream _msrecorddetails = new MemoryStream(Encoding.UTF8.GetBytes(_record));
                                            System.Runtime.Serialization.Json.DataContractJsonSerializer _qdrecorddetails = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<RecordDetails>));
                                            _recorddetails = _qdrecorddetails.ReadObject(_msrecorddetails) as List<RecordDetails>;
                                            _msrecorddetails.Close();
                                            for (int _int = 0; _int < _recorddetails.Count(); _int++)
                                            {
                                                Entity fromParty = new Entity("activityparty");
                                                fromParty["partyid"] = new EntityReference("systemuser", _recorddetails[_int].UserId);

                                                Entity toParty = new Entity("activityparty");
                                                // The recipient's entity type comes from each
                                                // element's SchemaName rather than from the
                                                // operation record.
                                                toParty["partyid"] = new EntityReference(_recorddetails[_int].SchemaName, _recorddetails[_int].RecordId);

                                                Entity email = new Entity("email");
                                                email.LogicalName = "email";
                                                email["to"] = new Entity[] { toParty };
                                                email["from"] = new Entity[] { fromParty };

                                                SendEmailFromTemplateRequest _sendEmailFromTemplateRequest = new SendEmailFromTemplateRequest
                                                {
                                                    Target = email,
                                                    TemplateId = _recorddetails[_int].TemplateId,
                                                    RegardingId = _recorddetails[_int].RecordId,
                                                    RegardingType = _recorddetails[_int].SchemaName,
                                                };
                                                // Each element is its own request, so the service is
                                                // called once per element.
                                                service.Execute(_sendEmailFromTemplateRequest);
                                            }
                                        }
                                    }
                                }
            }
            #region decrypt key
            /// <summary>
            /// Turns Base64 AES ciphertext back into ASCII text. The key is the SHA-256 hash of
            /// EncryptionKey's ASCII bytes, the 32 bytes AES-256 needs, and the IV is a fresh
            /// 16-byte array, one AES block, so the encrypting side must have used the same key
            /// text and IV. Aes.Create defaults to PKCS7 padding, which FlushFinalBlock checks and
            /// strips; a mismatched key or damaged data usually fails there with
            /// CryptographicException, and bad Base64 throws FormatException. Execute catches
            /// either and treats the user as not enabled.
            /// </summary>
            public string DecryptString(string cipherText)
            {
                // Replace the default value below with encryption key.  
                string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
                SHA256 sha256 = SHA256.Create();
                // Hashing key text of any length gives exactly 32 bytes, so the AES key size does
                // not depend on the text's length.
                byte[] key256 = sha256.ComputeHash(Encoding.ASCII.GetBytes(EncryptionKey));

                byte[] iv = new byte[16];

                Aes aes = Aes.Create();
                // CBC mode chains each block to the previous one, so the same IV must be used here
                // as when the text was encrypted.
                aes.Mode = CipherMode.CBC;
                aes.Key = key256;
                aes.IV = iv;

                MemoryStream memoryStream = new MemoryStream();
                ICryptoTransform aesDecryptor = aes.CreateDecryptor();
                // The decryptor is chained in write mode: ciphertext written into cryptoStream
                // comes out as plaintext in memoryStream.
                CryptoStream cryptoStream = new CryptoStream(memoryStream, aesDecryptor, CryptoStreamMode.Write);

                string plainText = string.Empty;

                try
                {
                    // Base64 decoding happens inside the try, so the streams are still closed when
                    // the input is not valid Base64.
                    byte[] encryptedBytes = Convert.FromBase64String(cipherText);
                    cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                    // FlushFinalBlock decrypts the last block and removes the padding; without it
                    // the final block's plaintext would never reach memoryStream.
                    cryptoStream.FlushFinalBlock();

                    byte[] plainBytes = memoryStream.ToArray();

                    // ASCII decoding maps any byte above 127 to '?', so only ASCII plaintext, such
                    // as GUIDs and commas, comes through unchanged.
                    plainText = Encoding.ASCII.GetString(plainBytes, 0, plainBytes.Length);
                }
                finally
                {
                    // Both streams are closed in finally whether or not decryption throws;
                    // exceptions are not caught here and reach the caller.
                    memoryStream.Close();
                    cryptoStream.Close();
                }

                return plainText;
            }
            #endregion
        }
}
