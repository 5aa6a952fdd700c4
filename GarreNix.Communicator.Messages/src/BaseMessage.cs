/*
 * Declares an abstract data-contract base class that only derived classes can construct.
 */
using System.Runtime.Serialization;

namespace GarreNix.Communicator.Messages
{
    [DataContract]
    public abstract class BaseMessage
    {
        protected BaseMessage()
        {
        }
    }
}
