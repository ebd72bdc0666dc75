/*
 * Messenger message whose Value is the MessageDbContext passed in by the sender.
 */
using BusXplorer.Archive;

using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BusXplorer.Core.Messages
{
    public sealed class ArchiveChangedMessage : ValueChangedMessage<MessageDbContext>
    {
        public ArchiveChangedMessage(MessageDbContext dbContext) : base(dbContext)
        {
        }
    }
}
