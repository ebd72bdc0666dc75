/*
 * Messenger message whose Value is a protocol record of a type derived from BaseProto.
 */
using BusXplorer.Model.Protocol;

using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BusXplorer.Core.Messages
{
    public class ProtoDataMessage<T> : ValueChangedMessage<T> where T : BaseProto
    {
        public ProtoDataMessage(T value) : base(value)
        {
        }
    }
}
