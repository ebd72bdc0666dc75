/*
 * Request message whose reply is an IParamModel; DeviceService sends it before starting.
 */
using BusXplorer.Model.Cmd;

using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BusXplorer.Core.Messages
{
    public sealed class ParamRequestMessage : RequestMessage<IParamModel>;
}
