/*
 * Declares the data and service contracts of the activation SOAP call and a client that forwards
 * Activate over the channel that ClientBase opens.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace LicenseAgreement.CMSLicenseActivationService
{
    /// <summary>
    /// Client of the activation SOAP service (ActivationSoap); the endpoint is in App.config.
    /// </summary>
    [DataContract(Namespace = "http://tempuri.org/")]
    public class AuthEntity
    {
        [DataMember]
        public string EntityID { get; set; }

        [DataMember]
        public string EntityKey { get; set; }
    }

    [DataContract(Namespace = "http://tempuri.org/")]
    public class ActivationResponse
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// ConfigurationName must match the contract named by a client endpoint in configuration, or
    /// the parameterless client finds no endpoint.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "CMSLicenseActivationService.ActivationSoap")]
    public interface ActivationSoap
    {
        [OperationContract(Action = "http://tempuri.org/Activate")]
        ActivationResponse Activate(AuthEntity entity, string code, string macAddress, string licenseCode);
    }

    public class ActivationSoapClient : ClientBase<ActivationSoap>, ActivationSoap
    {
        /// <summary>
        /// With no arguments, ClientBase reads the endpoint for this contract from configuration.
        /// </summary>
        public ActivationSoapClient()
        {
        }

        public ActivationResponse Activate(AuthEntity entity, string code, string macAddress, string licenseCode)
        {
            // Nothing is caught here, so faults and communication errors reach the caller.
            return Channel.Activate(entity, code, macAddress, licenseCode);
        }
    }
}
