/*
 * Contract for a handler bound to one message type, taking raw JSON.
 */
using Summon3D.Core;

namespace Summon3D.Socket.Handlers
{
    public interface IMessageHandler
    {
        string MessageType { get; }
        void Handle(string json);
    }
}
