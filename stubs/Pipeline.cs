// Stand-in for the Dynamics 365 plug-in pipeline: runs RetrieveMultiple with the two plug-ins
// registered on it, PreRetrieveMultiple at pre-operation and EditableGridSetting at post-operation.
using System.ComponentModel.Design;
using EditableGridSettings;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public static class Pipeline
    {
        public const int PreOperation = 20;
        public const int PostOperation = 40;

        // licensingServer, when given, is EditableGridSetting's unsecure configuration.
        public static EntityCollection RetrieveMultiple(Organization organization, QueryBase query, string licensingServer = null)
        {
            // Only the message, table, organization and stage are filled in. UserId and the other
            // fields stay empty, whereas Dynamics sets them for every call.
            var context = new PluginExecutionContext
            {
                MessageName = "RetrieveMultiple",
                PrimaryEntityName = Organization.ToQueryExpression(query).EntityName,
                OrganizationName = organization.Name,
                OrganizationId = organization.Id,
                Stage = PreOperation,
            };
            context.InputParameters["Query"] = query;
            var services = new ServiceContainer();
            services.AddService(typeof(IPluginExecutionContext), context);
            services.AddService(typeof(IOrganizationServiceFactory), organization);

            new PreRetrieveMultiple().Execute(services);
            context.OutputParameters["BusinessEntityCollection"] = organization.RetrieveMultiple((QueryBase)context.InputParameters["Query"]);
            context.Stage = PostOperation;
            new EditableGridSetting(licensingServer, null).Execute(services);
            return (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
        }
    }
}
