/*
 * Receives pipe events and dispatches them as typed actions. HandleMessage looks up the event's
 * wire name in the shared PipeActionDictionary, deserializes the payload into that type with the
 * injected serializer, and passes the result to the inherited handler dispatch. Subscribe only
 * forwards to the inherited global receiver list. Subclasses provide the transport and call
 * HandleMessage once for each event they receive.
 */
using System;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using Microsoft.Extensions.Logging;

namespace BELRORIA.Fit.AppInterface
{
    /// <summary>
    /// The transport-independent half of a pipe: turns received PipeEventData back into actions and
    /// hands them to the registered receivers.
    /// </summary>
    public abstract class BasicPipeMeta : BasicAppUIInterface
    {
        protected ILogger _logger;
        protected bool _isServer;
        private IJsonSerializer _serializer;

        protected BasicPipeMeta(ILogger logger, IJsonSerializer json, PipeActionDictionary actDict, bool isServer)
        {
            _logger = logger;
            _serializer = json;
            ActionDictionary = actDict;
            _isServer = isServer;
        }

        public PipeActionDictionary ActionDictionary { get; private set; }

        public void Subscribe(Action<IAppUIInterface, ActionBase> handler)
        {
            RegisterGlobalReceiver(handler);
        }

        protected void HandleMessage(PipeEventData pipeEvent)
        {
            // A null or unregistered action name returns null here, so the event is logged and
            // dropped and never reaches the deserializer.
            var type = ActionDictionary.GetTypeForAction(pipeEvent.Action);
            if (type == null)
            {
                _logger.LogWarning($"Unknown pipe action {pipeEvent.Action}");
                return;
            }
            SendMessageToHandlers((ActionBase)_serializer.DeserializeObject(pipeEvent.Data, type));
        }
    }
}
