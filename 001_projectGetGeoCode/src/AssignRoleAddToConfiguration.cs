/*
 * Reacts to Associate and AssignUserRole messages whose target is a system user, making sure that
 * user has a torlelio_mapconfigurationdetail record and that an organisation-wide
 * torlelio_mapentity named torlelio_checkin exists. Execute first looks up the user's
 * configuration detail. If one exists, it goes straight to the check-in step. Otherwise it reads
 * the user's security roles, and when one of three listed role names is held and a
 * torlelio_mapconfiguration default exists, it copies that default into a new detail for the user.
 * The check-in entity is created only when no record with that name is found, and in the second
 * path only after a detail was created. All reads and writes go through one organisation service
 * bound to the calling user.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace projectGetGeoCode
{
    /// <summary>
    /// Plug-in that, when a role is given to a system user, either registers the "torlelio_checkin"
    /// map entity (user already has a configuration detail) or creates the user's configuration
    /// detail from the organisation default and then registers the check-in entity.
    /// </summary>
    public class AssignRoleAddToConfiguration : IPlugin
    {
        /// <summary>
        /// Everything arrives through the service provider; the method ends either by returning
        /// early or after creating at most two records.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracingService = serviceProvider.GetService(typeof(ITracingService)) as ITracingService;
            IPluginExecutionContext context = serviceProvider.GetService(typeof(IPluginExecutionContext)) as IPluginExecutionContext;
            //Create OrgService object.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs with the privileges of context.UserId, the user who triggered the
            // message, so every query and create below is limited by that user's security roles,
            // and a denied create makes the platform fail the operation.
            IOrganizationService orgService = factory.CreateOrganizationService(context.UserId);



            // Any other message name falls through and the plug-in does nothing.
            if (context.MessageName == "Associate" || context.MessageName == "AssignUserRole")
            {
                // Target is cast to EntityReference, so the registered messages are expected to
                // carry a reference rather than a full entity; any other type throws an invalid
                // cast.
                EntityReference userIdHolder = (EntityReference)context.InputParameters["Target"];
                // Comparing the upper-cased logical name makes the check case-insensitive, so
                // "systemuser" and "SystemUser" both pass, and the early return happens before any
                // query is sent.
                if (userIdHolder.LogicalName.ToUpper() != "SYSTEMUSER")
                {
                    return; // Return silently if the entity is not SystemUser
                }
                Guid userId = userIdHolder.Id;

               
                // Only the user lookup column is read; the query serves purely as an existence
                // test for a configuration detail that points at this user.
                QueryExpression query = new QueryExpression
                {
                    Distinct = true,
                    EntityName = "torlelio_mapconfigurationdetail",
                    ColumnSet = new ColumnSet("torlelio_user")
                };
                query.Criteria.Filters.Add(new FilterExpression
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                    {
                        new ConditionExpression("torlelio_user", ConditionOperator.Equal, userId)
                    }
                });
                var records = orgService.RetrieveMultiple(query).Entities;
                // A non-empty result means the user already has a detail, so no new one is made
                // and only the check-in entity is ensured.
                if (records.Count > 0)
                {

                    //check for checkin
                    query = new QueryExpression
                    {
                        Distinct = true,
                        EntityName = "torlelio_mapentity",
                        ColumnSet = new ColumnSet("torlelio_name")
                    };
                    // The name filter is not tied to the user, so a single torlelio_checkin map
                    // entity serves the whole organisation.
                    query.Criteria.Filters.Add(new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression("torlelio_name", ConditionOperator.Equal, "torlelio_checkin")
                        }
                    });
                    var recordsCheck = orgService.RetrieveMultiple(query).Entities;
                    // If any match is found the plug-in stops here, which keeps repeated role
                    // assignments from adding more check-in entities.
                    if (recordsCheck.Count() > 0)
                    {
                        return;
                    }

                    query = new QueryExpression
                    {
                        Distinct = true,
                        EntityName = "torlelio_mapentity",
                        ColumnSet = new ColumnSet("torlelio_name", "torlelio_isfieldlinked", "torlelio_ownerfield", "torlelio_apientityname", "torlelio_isactivityentity", "torlelio_primarynamefield", "torlelio_primarynamefield_displayname", "torlelio_entityprimaryfield", "torlelio_generategeocodeenable", "torlelio_street1field", "torlelio_street2field", "torlelio_cityfield", "torlelio_statefield", "torlelio_postalcodefield", "torlelio_countryfield", "torlelio_latitudefield", "torlelio_longitudefield", "torlelio_displayname", "torlelio_pluralname")
                    };
                    orgService.RetrieveMultiple(query);

                    // The values map the check-in record's address, latitude and longitude columns
                    // and its display metadata onto the map entity's configuration fields; the
                    // pipe-separated attribute strings are stored exactly as given.
                    Entity e = new Entity("torlelio_mapentity");
                    e["torlelio_name"] = "torlelio_checkin";
                    e["torlelio_street1field"] = "torlelio_addressline1";
                    e["torlelio_street2field"] = "torlelio_addressline2";
                    e["torlelio_cityfield"] = "torlelio_city";
                    e["torlelio_statefield"] = "torlelio_state";
                    e["torlelio_postalcodefield"] = "torlelio_postalcode";
                    e["torlelio_countryfield"] = "torlelio_country";
                    e["torlelio_latitudefield"] = "torlelio_checkinlatitude";
                    e["torlelio_longitudefield"] = "torlelio_checkinlongitude";
                    e["torlelio_pluralname"] = "Check Ins";
                    e["torlelio_displayname"] = "Check Ins";
                    e["torlelio_entityprimaryfield"] = "torlelio_checkinid";
                    e["torlelio_apientityname"] = "torlelio_checkins";
                    e["torlelio_primarynamefield"] = "torlelio_name";
                    e["torlelio_primarynamefield_displayname"] = "Name";
                    e["torlelio_isactivityentity"] = false;
                    e["torlelio_isfieldlinked"] = false;
                    e["torlelio_generategeocodeenable"] = false;
                    e["torlelio_statuscodefield"] = "statuscode";
                    e["torlelio_ownerfield"] = "ownerid";
                    e["torlelio_tooltipattributes"] = "Name|Name|torlelio_name|String";
                    e["torlelio_datagridattributes"] = "Name|Name|torlelio_name|String";
                    e["torlelio_detailsattribute"] = "ownerid|Owner|Owner";
                    // This branch also sets torlelio_checkin to true and a check-in radius of 0.2
                    // as a double, which the record built after a new detail does not set.
                    e["torlelio_checkin"] = true;
                    e["torlelio_checkinradius"] = 0.2;
                    orgService.Create(e);
                }
                else
                {
                    // Reached only when the user has no configuration detail; the query starts
                    // from role and joins through the systemuserroles intersect table to
                    // systemuser.
                    QueryExpression query1 = new QueryExpression("role");
                    query1.ColumnSet = new ColumnSet("roleid", "name");

                    LinkEntity le1 = new LinkEntity();
                    le1.LinkFromEntityName = "role";
                    le1.LinkFromAttributeName = "roleid";
                    le1.LinkToEntityName = "systemuserroles";
                    le1.LinkToAttributeName = "roleid";

                    LinkEntity le2 = new LinkEntity();
                    le2.LinkFromEntityName = "systemuserroles";
                    le2.LinkFromAttributeName = "systemuserid";
                    le2.LinkToEntityName = "systemuser";
                    le2.LinkToAttributeName = "systemuserid";

                    // The condition sits on the innermost link, so only roles joined to this
                    // user's rows come back, one row per role the user holds.
                    ConditionExpression condition = new ConditionExpression("systemuserid", ConditionOperator.Equal, userId);
                    le2.LinkCriteria = new FilterExpression();
                    le2.LinkCriteria.Conditions.Add(condition);

                    le1.LinkEntities.Add(le2);
                    query1.LinkEntities.Add(le1);
                    var roles = orgService.RetrieveMultiple(query1);

                    // Records whether a detail has been created, so a user holding several of the
                    // listed roles still gets only one detail, and the check-in step runs only
                    // after a successful create.
                    bool flag = false;
                    foreach (var role in roles.Entities)
                    {
                        // Roles returned without a name are skipped; the match is an exact,
                        // case-sensitive string comparison against three role names.
                        if (role.Attributes.Contains("name"))
                        {
                            var rolename = role.Attributes["name"].ToString();
                            if (rolename == "BririTia Quick Maps Admin" || rolename == "System Administrator" || rolename == "BririTia Quick Maps User")
                            {
                                if (!flag)
                                {
                                    // Reads the organisation's default map settings; the query has
                                    // no filter and no ordering, so records1[0] is whichever
                                    // default record the service returns first.
                                    query = new QueryExpression
                                    {
                                        Distinct = true,
                                        EntityName = "torlelio_mapconfiguration",
                                        ColumnSet = new ColumnSet("torlelio_mapdirection", "torlelio_distanceunit", "torlelio_latitude", "torlelio_zoomlevel", "torlelio_longitude")
                                    };
                                    var records1 = orgService.RetrieveMultiple(query).Entities;
                                    // With no default configuration the flag stays false, so
                                    // neither a detail nor a check-in entity is created for this
                                    // user.
                                    if (records1.Count > 0)
                                    {

                                        // Fetches the user's full name only to build the detail's
                                        // name.
                                        query = new QueryExpression
                                        {
                                            Distinct = true,
                                            EntityName = "systemuser",
                                            ColumnSet = new ColumnSet("fullname")
                                        };
                                        query.Criteria.Filters.Add(new FilterExpression
                                        {
                                            FilterOperator = LogicalOperator.And,
                                            Conditions =
                                            {
                                        new ConditionExpression("systemuserid", ConditionOperator.Equal, userId)
                                            }
                                        });
                                        var records2 = orgService.RetrieveMultiple(query).Entities;

                                        Entity mapConfigDetail = new Entity("torlelio_mapconfigurationdetail");
                                        mapConfigDetail["torlelio_mapmode"] = new OptionSetValue(877280000);
                                        // Each Attributes lookup on records1[0] expects that
                                        // column to have a value; an absent attribute throws and
                                        // the plug-in fails. The zoom level goes through its
                                        // string form before conversion to decimal.
                                        mapConfigDetail["torlelio_zoomlevel"] = Convert.ToDecimal(records1[0].Attributes["torlelio_zoomlevel"].ToString());
                                        // The centre is stored as "latitude,longitude" text, e.g.
                                        // latitude 47.6 and longitude -122.3 give "47.6,-122.3".
                                        mapConfigDetail["torlelio_mapcenter"] = records1[0].Attributes["torlelio_latitude"].ToString() + "," + records1[0].Attributes["torlelio_longitude"].ToString();
                                        mapConfigDetail["torlelio_plotdata"] = new OptionSetValue(877280001);

                                        // The string form of the default's distance unit decides
                                        // between the two option values: "1" selects 877280000 and
                                        // anything else selects 877280001; the map direction check
                                        // below applies the same rule to the route option.
                                        if ((records1[0].Attributes["torlelio_distanceunit"].ToString() == "1"))
                                            mapConfigDetail["torlelio_distanceunit"] = new OptionSetValue(877280000);
                                        else
                                            mapConfigDetail["torlelio_distanceunit"] = new OptionSetValue(877280001);

                                        if ((records1[0].Attributes["torlelio_mapdirection"].ToString() == "1"))
                                            mapConfigDetail["torlelio_routeoption"] = new OptionSetValue(877280000);
                                        else
                                            mapConfigDetail["torlelio_routeoption"] = new OptionSetValue(877280001);


                                        // With fullname "Field Agent" the name becomes
                                        // "Configuration_Field Agent"; if the user row is not
                                        // returned, the plain name "Configuration" is used.
                                        if (records2.Count() > 0)
                                            mapConfigDetail["torlelio_name"] = "Configuration_" + records2[0].Attributes["fullname"].ToString();
                                        else
                                            mapConfigDetail["torlelio_name"] = "Configuration";

                                        // The radius is converted to decimal here, while the
                                        // configuration-detail fields above take their numeric
                                        // values from the default record.
                                        mapConfigDetail["torlelio_checkinradius"] = Convert.ToDecimal(0.2);

                                        // Linking the detail to the user lets the lookup at the
                                        // start of Execute find it on later role assignments, so
                                        // those runs take the first branch.
                                        mapConfigDetail["torlelio_user"] = new EntityReference("systemuser", userId);
                                        orgService.Create(mapConfigDetail);

                                        // Setting the flag inside the loop stops the next matching
                                        // role from creating a second detail.
                                        flag = true;
                                    }
                                }
                            }
                        }
                    }
                    // From here the step matches the first branch: it stops if any
                    // torlelio_checkin map entity already exists and otherwise creates one.
                    if (flag)
                    {

                        //check for checkin
                        query = new QueryExpression
                        {
                            Distinct = true,
                            EntityName = "torlelio_mapentity",
                            ColumnSet = new ColumnSet("torlelio_name")
                        };
                        query.Criteria.Filters.Add(new FilterExpression
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                        {
                            new ConditionExpression("torlelio_name", ConditionOperator.Equal, "torlelio_checkin")
                        }
                        });

                        var recordsCheck = orgService.RetrieveMultiple(query).Entities;
                        if (recordsCheck.Count() > 0)
                        {
                            return;
                        }


                        query = new QueryExpression
                        {
                            Distinct = true,
                            EntityName = "torlelio_mapentity",
                            ColumnSet = new ColumnSet("torlelio_name", "torlelio_isfieldlinked", "torlelio_ownerfield", "torlelio_apientityname", "torlelio_isactivityentity", "torlelio_primarynamefield", "torlelio_primarynamefield_displayname", "torlelio_entityprimaryfield", "torlelio_generategeocodeenable", "torlelio_street1field", "torlelio_street2field", "torlelio_cityfield", "torlelio_statefield", "torlelio_postalcodefield", "torlelio_countryfield", "torlelio_latitudefield", "torlelio_longitudefield", "torlelio_displayname", "torlelio_pluralname")
                        };
                        orgService.RetrieveMultiple(query);

                        // Built with the same mapping values as the first branch, but without the
                        // torlelio_checkin flag and radius fields.
                        Entity e = new Entity("torlelio_mapentity");
                        e["torlelio_name"] = "torlelio_checkin";
                        e["torlelio_street1field"] = "torlelio_addressline1";
                        e["torlelio_street2field"] = "torlelio_addressline2";
                        e["torlelio_cityfield"] = "torlelio_city";
                        e["torlelio_statefield"] = "torlelio_state";
                        e["torlelio_postalcodefield"] = "torlelio_postalcode";
                        e["torlelio_countryfield"] = "torlelio_country";
                        e["torlelio_latitudefield"] = "torlelio_checkinlatitude";
                        e["torlelio_longitudefield"] = "torlelio_checkinlongitude";
                        e["torlelio_pluralname"] = "Check Ins";
                        e["torlelio_displayname"] = "Check Ins";
                        e["torlelio_entityprimaryfield"] = "torlelio_checkinid";
                        e["torlelio_apientityname"] = "torlelio_checkins";
                        e["torlelio_primarynamefield"] = "torlelio_name";
                        e["torlelio_primarynamefield_displayname"] = "Name";
                        e["torlelio_isactivityentity"] = false;
                        e["torlelio_isfieldlinked"] = false;
                        e["torlelio_generategeocodeenable"] = false;
                        e["torlelio_statuscodefield"] = "statuscode";
                        e["torlelio_ownerfield"] = "ownerid";
                        e["torlelio_tooltipattributes"] = "Name|Name|torlelio_name|String";
                        e["torlelio_datagridattributes"] = "Name|Name|torlelio_name|String";
                        e["torlelio_detailsattribute"] = "ownerid|Owner|Owner";
                        orgService.Create(e);
                    }
                }
            }
        }
    }
}
