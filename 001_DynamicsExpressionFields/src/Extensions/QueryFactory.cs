using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Browser;
using SL.Crm2013Sdk.CrmOrganizationService;

namespace DynamicsExpressionFields.Extensions
{
    /// <summary>
    /// Sends queries and requests to the organization service of the CRM server whose page hosts
    /// the XAP. Each callback gets, as AsyncState, a list of the service that ran the request and
    /// the state given here, so that it can call EndExecute.
    /// </summary>
    public static class QueryFactory
    {
        private const string OrganizationServicePath = "/XRMServices/2011/Organization.svc/web";

        /// <summary>
        /// A query runs as a RetrieveMultiple, whose first result is the EntityCollection.
        /// </summary>
        public static void ExecuteQuery(QueryExpression query, AsyncCallback callback, object state = null)
        {
            var request = new OrganizationRequest { RequestName = "RetrieveMultiple" };
            request["Query"] = query;
            ExecuteQuery(request, callback, state);
        }

        public static void ExecuteQuery(OrganizationRequest request, AsyncCallback callback, object state = null)
        {
            IOrganizationService service = CreateService();
            service.BeginExecute(request, callback, new List<object> { service, state });
        }

        /// <summary>
        /// Every entity's metadata, without attributes: the first result is the collection.
        /// </summary>
        public static OrganizationRequest GetAllEntities()
        {
            var request = new OrganizationRequest { RequestName = "RetrieveAllEntities" };
            request["EntityFilters"] = EntityFilters.Entity;
            request["RetrieveAsIfPublished"] = true;
            return request;
        }

        /// <summary>
        /// One entity's metadata with its attributes.
        /// </summary>
        public static OrganizationRequest GetAllAttributes(string entityLogicalName)
        {
            return GetEntity(entityLogicalName, EntityFilters.Attributes);
        }

        /// <summary>
        /// One entity's metadata with its relationships.
        /// </summary>
        public static OrganizationRequest GetAllRelationships(string entityLogicalName)
        {
            return GetEntity(entityLogicalName, EntityFilters.Relationships);
        }

        private static OrganizationRequest GetEntity(string entityLogicalName, EntityFilters filters)
        {
            var request = new OrganizationRequest { RequestName = "RetrieveEntity" };
            request["EntityFilters"] = filters;
            request["LogicalName"] = entityLogicalName;
            request["MetadataId"] = Guid.Empty;
            request["RetrieveAsIfPublished"] = true;
            return request;
        }

        /// <summary>
        /// The SOAP client of the server that serves the page: its address comes from the CRM
        /// page's context (Xrm.Page.context, in this window or its parent).
        /// </summary>
        private static OrganizationServiceClient CreateService()
        {
            var serverUrl = GetServerUrl();
            var address = new Uri(serverUrl + OrganizationServicePath);
            var binding = new BasicHttpBinding(address.Scheme == "https" ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue
            };
            return new OrganizationServiceClient(binding, new EndpointAddress(address));
        }

        private static string GetServerUrl()
        {
            var xrm = (ScriptObject)HtmlPage.Window.GetProperty("Xrm");
            if (xrm == null)
            {
                var parent = (ScriptObject)HtmlPage.Window.GetProperty("parent");
                xrm = (ScriptObject)parent.GetProperty("Xrm");
            }
            var page = (ScriptObject)xrm.GetProperty("Page");
            var context = (ScriptObject)page.GetProperty("context");
            return ((string)context.Invoke("getClientUrl")).TrimEnd('/');
        }
    }
}
