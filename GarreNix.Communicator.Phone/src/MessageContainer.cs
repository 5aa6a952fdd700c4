/*
 * Wraps one BaseMessage in a data contract so DataContractSerializer-style serializers can carry
 * it.
 */
using GarreNix.Communicator.Messages;
using System.Runtime.Serialization;

namespace GarreNix.Communicator
{
	[DataContract]
	public class MessageContainer
	{
		[DataMember]
		public BaseMessage Message
		{
			get;
			set;
		}
	}
}
