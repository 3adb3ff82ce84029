// Stand-in for TDLib's .NET Client (Telegram.Td.Client): Create, Send and Run with the binding's
// threading. Send only queues; Run answers the queue in order on the caller's thread, calling
// every handler there, and returns once the client is closed. The answers come from Server.
using System.Collections.Generic;
using System.Threading;
using Telegram.Td.Api;

namespace Telegram.Td
{
    public interface ClientResultHandler
    {
        void OnResult(BaseObject @object);
    }

    public class Client
    {
        private readonly Queue<KeyValuePair<Function, ClientResultHandler>> queue = new Queue<KeyValuePair<Function, ClientResultHandler>>();
        private readonly Queue<BaseObject> updates = new Queue<BaseObject>();
        internal readonly ClientResultHandler UpdateHandler;
        internal bool Closed;

        private Client(ClientResultHandler updateHandler)
        {
            UpdateHandler = updateHandler;
            Server.Attach(this);
        }

        public static Client Create(ClientResultHandler updateHandler)
        {
            return new Client(updateHandler);
        }

        public void Send(Function function, ClientResultHandler handler)
        {
            lock (queue)
            {
                queue.Enqueue(new KeyValuePair<Function, ClientResultHandler>(function, handler));
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>Queues an update for this client's Run thread; called by Server.</summary>
        internal void Post(BaseObject update)
        {
            lock (queue)
            {
                updates.Enqueue(update);
                Monitor.PulseAll(queue);
            }
        }

        public void Run()
        {
            while (true)
            {
                BaseObject update = null;
                KeyValuePair<Function, ClientResultHandler> request = default;
                lock (queue)
                {
                    while (updates.Count == 0 && queue.Count == 0)
                    {
                        if (Closed) return;
                        Monitor.Wait(queue);
                    }
                    if (updates.Count > 0) update = updates.Dequeue();
                    else request = queue.Dequeue();
                }
                if (update != null)
                {
                    UpdateHandler?.OnResult(update);
                    continue;
                }
                BaseObject result = Server.Execute(this, request.Key);
                request.Value?.OnResult(result);
            }
        }
    }
}
