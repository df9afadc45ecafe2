using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace UiPath.Shared
{
    /// <summary>
    /// Gives the client endpoints that the configuration holds for a contract.
    /// </summary>
    public class ServiceFactory
    {
        public static ServiceFactory Instance { get; } = new ServiceFactory();

        /// <summary>
        /// Without fallback, the endpoint named endpointName, or the contract's first one; with
        /// fallback, the contract's first endpoint of another name.
        /// </summary>
        public ServiceEndpoint RetrieveServiceEndpoint(bool fallback, Type contract, string endpointName, string serviceName)
        {
            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            var endpoints = client.Endpoints.Cast<ChannelEndpointElement>().Where(e => e.Contract == contract.FullName).ToList();
            var endpoint = fallback
                ? endpoints.First(e => e.Name != endpointName)
                : endpoints.FirstOrDefault(e => e.Name == endpointName) ?? endpoints.First();

            // The channel factory builds the binding and address from the configuration.
            var factory = (ChannelFactory)Activator.CreateInstance(typeof(ChannelFactory<>).MakeGenericType(contract), endpoint.Name);
            return factory.Endpoint;
        }
    }
}
