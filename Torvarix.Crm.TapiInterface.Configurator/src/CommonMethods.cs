/*
 * Builds the XML that a plugin hands back to a configuration screen. It lists customizable
 * entities and their text attributes from metadata, and it reads, stores and checks the licence
 * key kept as a LicenceKey record in donau_configuration. TryGetLicenseInfo is the shared core: it
 * fetches the stored key for an interface code, checks its signature through Licensing, and yields
 * either the parsed licence element or an error tag. GetLicenceInfo and GetBaseLicenceRequest
 * build on it, while ImportLicence writes the key into the same record and then checks it.
 * Failures come back as small XML strings such as <error>LicenceKeyMissing</error> instead of
 * exceptions.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Plugin;
using Torvarix.Crm;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    /// <summary>
    /// Holds no state; every read and write goes through context.OrganizationServiceSystem.
    /// </summary>
    public static class CommonMethods
    {
        // Entities that cannot be created / edited by plugins
        private static readonly string[] ForbiddenEntities = new[] {
            "activitypointer", "annotation", "businessunit", "competitoraddress", "connectionrole", "contracttemplate", "customeropportunityrole",
            "duplicaterule", "duplicaterulecondition", "equipment", "fieldpermission", "fieldsecurityprofile", "importmap",
            "incidentresolution", "internaladdress", "kbarticletemplate", "leadaddress", "mailmergetemplate", "opportunityclose",
            "orderclose", "organization", "processsession", "publisher", "queue", "quoteclose", "reportcategory", "resource",
            "resourcegroup", "resourcegroupexpansion", "role", "roleprivileges", "savedquery", "savedqueryvisualization", "solution",
            "subject", "template", "transactioncurrency", "userqueryvisualization", "workflow"
        };

        /// <summary>
        /// Get all customizable entities except those that cannot be created / edited by plugins.
        /// We use the OrganizationServiceSystem because all entities are readable for all.
        /// </summary>
        /// <returns>Entitynames as xml</returns>
        public static string GetEntityList(LocalPluginContext context)
        {
            XElement entityList = new XElement("entitylist");

            // EntityFilters.Entity requests entity-level metadata without attributes.
            // RetrieveAsIfPublished = false returns published definitions, so unpublished label
            // changes do not appear.
            RetrieveAllEntitiesResponse entitiesResponse = (RetrieveAllEntitiesResponse)context.OrganizationServiceSystem.Execute(new RetrieveAllEntitiesRequest()
            {
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = false
            });

            foreach (EntityMetadata eMd in entitiesResponse.EntityMetadata)
            {
                // only those entities that can be customized = in solutions
                if (eMd.IsCustomizable.Value)
                {
                    string logicalName = eMd.LogicalName;
                    // not all, some are not displayed anyway
                    if (!ForbiddenEntities.Contains(logicalName))
                    {
                        // Guid.Empty is used when the metadata has no id, so the metaDataId
                        // attribute is always written.
                        Guid metaDataId = eMd.MetadataId != null ? eMd.MetadataId.Value : Guid.Empty;
                        // This is resolved once per listed entity, although the result does not
                        // depend on the entity.
                        int lcid = Tools.GetUserLcid(context);
                        // A missing label becomes an empty string, so every entity element carries
                        // the same set of attributes.
                        string displayName = eMd.DisplayName != null ? Tools.GetLocalizedLabel(eMd.DisplayName, lcid) : string.Empty;
                        string description = eMd.Description != null ? Tools.GetLocalizedLabel(eMd.Description, lcid) : string.Empty;
                        // The description becomes element text, not an attribute, e.g. <entity
                        // metaDataId="…" logicalName="account" displayName="Account">description
                        // text</entity>.
                        entityList.Add(
                            new XElement("entity",
                                new XAttribute("metaDataId", metaDataId),
                                new XAttribute("logicalName", logicalName),
                                new XAttribute("displayName", displayName),
                                description
                            )
                        );
                    }
                }
            }

            // DisableFormatting writes the whole list as a single line without indentation.
            return entityList.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns all attributes of type Text of the given entity.
        /// </summary>
        public static string GetAttributeList(LocalPluginContext context, string entityLogicalName)
        {
            XElement attributes = new XElement("attributes");
            // The same entitylist/entity wrapper as GetEntityList is reused. Because the
            // attributes element is already part of this tree, items added to it later appear in
            // the returned string.
            XElement attributeList = new XElement("entitylist", new XElement("entity", new XAttribute("logicalName", entityLogicalName), attributes));

            // Only attribute metadata is requested for the one named entity.
            RetrieveEntityResponse response = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(new RetrieveEntityRequest()
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityLogicalName,
                RetrieveAsIfPublished = false
            });

            int lcid = Tools.GetUserLcid(context);
            foreach (AttributeMetadata attribute in response.EntityMetadata.Attributes)
            {
                // AttributeType is nullable; attributes without a type are skipped.
                if (attribute.AttributeType != null)
                {
                    // Only AttributeTypeCode.String passes; multi-line text has its own code
                    // (Memo) and is therefore left out.
                    if (attribute.AttributeType.Value == AttributeTypeCode.String)
                    {
                        string displayName = attribute.DisplayName != null ? Tools.GetLocalizedLabel(attribute.DisplayName, lcid) : string.Empty;
                        string description = attribute.Description != null ? Tools.GetLocalizedLabel(attribute.Description, lcid) : string.Empty;

                        attributes.Add(
                            new XElement("attribute",
                                new XAttribute("logicalName", attribute.LogicalName),
                                new XAttribute("displayName", displayName),
                                description
                            )
                        );
                    }
                }
            }

            return attributeList.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Validates and returns the license info block form the configuration record
        /// Not to be used for validation of data request such as GetFullXYZData, SaveData etc
        /// </summary>
        /// <param name="interfaceCode">Interface code specified in Data config</param>
        /// <param name="error">Error message returned in block-error XElement</param>
        /// <returns>success/fail. If success, returns the license XElement</returns>
        public static bool TryGetLicenseInfo(LocalPluginContext context, int interfaceCode, out XElement licenseInfo, out string error)
        {
            // The out values get defaults first, so they are never null even on failure; callers
            // ignore licenseInfo when false is returned.
            licenseInfo = new XElement("license");
            error = string.Empty;

            // interfaceCode is compared with the option set value in donau_application_opt,
            // together with the fixed name LicenceKey. Only the first matching record is used.
            EntityCollection licences = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(
$@"<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'>
<filter >
<condition value='{interfaceCode}' attribute='donau_application_opt' operator='eq' />
<condition value='LicenceKey' attribute='donau_name' operator='eq' />
</filter>
<attribute name='donau_value_str' />
</entity></fetch>"));

            // Both a missing record and a record without a stored value lead to LicenceKeyMissing,
            // because retrieved entities omit empty columns from their attribute collection.
            if (licences.Entities.Count < 1 || !licences.Entities[0].Contains("donau_value_str"))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }

            string licenceKey = (string) licences.Entities[0]["donau_value_str"];
            // A key made only of whitespace is treated the same as a missing key.
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }

            // ImportLicence builds its Licensing instance from the same literal, so both methods
            // check keys in the same way.
            const string publicKeyAndModulus = "<RSAKeyValue>LICENCE_RSA_KEY_PLACEHOLDER</RSAKeyValue>";
            var lk = new Licensing(publicKeyAndModulus);
            XmlDocument licensekeyResult;
            if (!string.IsNullOrEmpty(licenceKey) && lk.CheckLicenceSignatureOnly(licenceKey, out licensekeyResult))
            {
                // The XmlDocument result is reparsed through OuterXml, so callers receive a LINQ
                // to XML element that they can edit.
                licenseInfo = XElement.Parse(licensekeyResult.OuterXml);
                return true; 
            }

            error = "<error>LicenceKeyInvalid</error>";
            return false;
        }

        /// <summary>
        /// For use from external tools such as WorkFlows. Only verifies the signature of given licenceKey
        /// </summary>
        public static string GetLicenceInfo(LocalPluginContext context, int interfaceCode)
        {
            XElement licenseInfo;
            string error;
            // On failure the error tag string is returned unchanged. On success, ToString() uses
            // default indented formatting, unlike the list methods.
            if (!TryGetLicenseInfo(context, interfaceCode, out licenseInfo, out error))
                return error;

            return licenseInfo.ToString();
        }

        public static string ImportLicence(LocalPluginContext context, string licenceKey, int interfaceCode)
        {
            const string publicKeyAndModulus = "<RSAKeyValue>LICENCE_RSA_KEY_PLACEHOLDER</RSAKeyValue>";
            var lk = new Licensing(publicKeyAndModulus);

            // A null or empty key returns LicenceKeyMissing without reading or writing any record.
            if (!string.IsNullOrEmpty(licenceKey))
            {
                // Only the id is fetched; its presence decides whether the record is updated or
                // created.
                EntityCollection licences = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(
$@"<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'>
<filter >
<condition value='{interfaceCode}' attribute='donau_application_opt' operator='eq' />
<condition value='LicenceKey' operator='eq' attribute='donau_name'/>
</filter>
<attribute name='donau_configurationid' />
</entity></fetch>"));
                Entity configuration = new Entity("donau_configuration");
                configuration["donau_value_str"] = licenceKey;

                if (licences.Entities.Count > 0)
                {
                    // The update targets the first matching record and changes only
                    // donau_value_str.
                    configuration["donau_configurationid"] = licences.Entities[0]["donau_configurationid"];
                    context.OrganizationServiceSystem.Update(configuration);
                }
                else
                {
                    // A new record gets the option set value and the LicenceKey name, which are
                    // exactly the fields that TryGetLicenseInfo filters on.
                    configuration["donau_application_opt"] = new OptionSetValue(interfaceCode);
                    configuration["donau_name"] = "LicenceKey";
                    context.OrganizationServiceSystem.Create(configuration);
                }

                // The signature check runs after the save, so the key is stored whatever the
                // outcome. The result only decides what text is returned.
                XmlDocument licensekeyResult;
                if (lk.CheckLicenceSignatureOnly(licenceKey, out licensekeyResult))
                    return licensekeyResult.OuterXml;
                else
                    return "<error>LicenceKeyInvalid</error>";
            }
            return "<error>LicenceKeyMissing</error>";
        }

        public static XElement GetBaseLicenceRequest(LocalPluginContext context, string interfaceName, int interfaceCode, InterfaceVersion version = null)
        {
            // The name and id are taken from the first returned organization row.
            EntityCollection orgNameRequest = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(
@"<fetch mapping='logical' version='1.0' >
  <entity name='organization'>
    <attribute name='name'/>
    <attribute name='organizationid'/>
  </entity>
</fetch>"));

            string organizationUniqueName = (string) orgNameRequest.Entities[0]["name"];
            Guid organizationId = (Guid) orgNameRequest.Entities[0]["organizationid"];

            // When no version is passed, a default InterfaceVersion supplies the text for the
            // version element.
            if (version == null)
                version = new InterfaceVersion();

            XElement license;
            string errorTag;
            // For a valid licence, the orgname, version and organizationid elements are
            // overwritten with current values, but only where they already exist; missing elements
            // are not added.
            if (TryGetLicenseInfo(context, interfaceCode, out license, out errorTag))
            {
                var orgName = license.Element("orgname");
                if (orgName != null)
                    orgName.Value = organizationUniqueName;
                var versionEle = license.Element("version");
                if (versionEle != null)
                    versionEle.Value = version.ToString();
                var orgId = license.Element("organizationid");
                if (orgId != null)
                    orgId.Value = organizationId.ToString();
                return license;
            }

            // When no valid licence is found, a new element named after interfaceName is built and
            // the error tag is dropped. The expiration date is 30 days after the server's local
            // date; for example, a call made on 2024-01-10 writes 2024-02-09.
            license = new XElement(interfaceName,
                new XElement("orgname", organizationUniqueName),
                new XElement("organizationid", organizationId.ToString()),
                new XElement("version", version.ToString()),
                new XElement("expirationdate", DateTime.Now.AddDays(30).ToString("yyyy-MM-dd")));
            return license;
        }
    }
}
