/*
 * Declare the request and response of the authorization exchange as data contracts derived from
 * BaseMessage; the response repeats UserName so receivers can pick out the answer to the name they
 * asked about.
 */
using System.Runtime.Serialization;
using GarreNix.Communicator.Messages;

namespace UdpAuthorizationService.Core
{
    [DataContract]
    public class AuthorizationRequest : BaseMessage
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    [DataContract]
    public class AuthorizationResponse : BaseMessage
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public bool Granted { get; set; }
    }
}
