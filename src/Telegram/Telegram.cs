/*
 * The result handlers through which the client library reports back to ClassClient. WaiterHandler
 * turns one answer into a signalled event for SendWaiter. UpdateHandler routes updates to
 * ClassClient. AuthorizationRequestHandler repeats the current sign-in step after an error, and
 * SendMessageRequestHandler logs failed file sends.
 */
using System.Threading;

using Telegram.Td;
using Telegram.Td.Api;
using SimpleLogger;

namespace Telegram
{
    public class WaiterHandler : ClientResultHandler
    {
        public ManualResetEvent Event = null;
        public BaseObject Result = null;

        public WaiterHandler()
        {
            Event = new ManualResetEvent(false);
        }

        void ClientResultHandler.OnResult(BaseObject @object)
        {
            // The result is stored before the event is set, so the thread woken in SendWaiter
            // always reads it.
            Result = @object;
            Event.Set();
        }
    }

    public class UpdateHandler : ClientResultHandler
    {
        private ClassClient Client = null;

        public UpdateHandler(ClassClient classClient)
        {
            Client = classClient;
        }

        void ClientResultHandler.OnResult(BaseObject @object)
        {
            // Sign-in updates are handled on the library's own thread, where the dialogs open.
            // Messages and chats each get a new thread, so their blocking SendWaiter calls never
            // hold up the thread that delivers the answers.
            if (@object is UpdateAuthorizationState)
            {
                Client.OnAuthorizationStateUpdated((@object as UpdateAuthorizationState).AuthorizationState);
            }
            else if (@object is UpdateNewMessage)
            {
                new Thread(() => Client.OnUpdateNewMessage((@object as UpdateNewMessage).Message)).Start();
            }
            else if (@object is UpdateNewChat)
            {
                new Thread(() => Client.OnUpdateNewChat((@object as UpdateNewChat).Chat)).Start();
            }
        }
    }

    public class AuthorizationRequestHandler : ClientResultHandler
    {
        private ClassClient Client = null;

        public AuthorizationRequestHandler(ClassClient classClient)
        {
            Client = classClient;
        }

        void ClientResultHandler.OnResult(BaseObject @object)
        {
            // Any Error answer is sent back as a null state, and ClassClient then repeats the last
            // step.
            if (@object is Error)
            {
                Client.OnAuthorizationStateUpdated(null);
            }
        }
    }

    public class SendMessageRequestHandler : ClientResultHandler
    {
        private ClassClient Client = null;
        public SendMessageRequestHandler(ClassClient classClient)
        {
            Client = classClient;
        }

        void ClientResultHandler.OnResult(BaseObject @object)
        {
            if (@object is Error)
            {
                Logger.Log(string.Format("Receive an error: {0}", @object));
            }
        }
    }
}
