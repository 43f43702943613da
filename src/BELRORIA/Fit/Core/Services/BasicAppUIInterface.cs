/*
 * Routes UI action messages to handlers registered for a message's exact runtime type, then to
 * global handlers that receive every message. Type handlers are stored per message type, keyed by
 * the caller's own delegate, so a later unregister with an equal delegate finds the same entry.
 * Dispatch copies the relevant handler lists under their locks and invokes them outside the locks.
 * A handler can therefore register or unregister during a send without affecting the pass already
 * in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class BasicAppUIInterface : IAppUIInterface
    {
        /// <summary>
        /// Outer key is the exact message type; the inner key is the delegate passed to
        /// RegisterTypeReceiver, and the wrapper holds the ActionBase-typed adapter that actually
        /// gets called.
        /// </summary>
        private Dictionary<Type, Dictionary<Object, HandlerWrapper>> _handlers = new Dictionary<Type, Dictionary<object, HandlerWrapper>>();
        private List<Action<IAppUIInterface, ActionBase>> _globalHandlers = new List<Action<IAppUIInterface, ActionBase>>();

        public void RegisterTypeReceiver<T>(Action<IAppUIInterface, T> handler) where T : ActionBase
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(typeof(T), out var handlerDict))
                {
                    handlerDict = new Dictionary<object, HandlerWrapper>();
                    _handlers.Add(typeof(T), handlerDict);
                }
                // Delegates compare equal by target and method, so registering the same method
                // twice for one type adds it only once.
                if (!handlerDict.ContainsKey(handler))
                {
                    // The `as T` cast cannot produce null here because dispatch looks handlers up
                    // by the message's exact runtime type, which equals T for this dictionary.
                    handlerDict.Add(handler, new HandlerWrapper((IAppUIInterface sender, ActionBase msg) => handler(sender, msg as T)));
                }
            }
        }

        protected void SendMessageToHandlers(ActionBase msg)
        {
            List<HandlerWrapper> callList = null;
            lock (_handlers)
            {
                // Lookup is by exact type, so a handler registered for a base type does not
                // receive derived messages; only global handlers see every message.
                if (_handlers.TryGetValue(msg.GetType(), out var handlerDict)){
                    // Snapshot taken under the lock so handlers run without holding it, letting
                    // them register or unregister without deadlocking or changing this pass.
                    callList = handlerDict.Values.ToList();
                }
            }
            if ((callList?.Count??0) > 0)
            {
                foreach (var caller in callList)
                {
                    try
                    {
                        // An exception from one handler is caught so the remaining handlers still
                        // run.
                        caller.Invoker(this, msg);
                    }catch(Exception e){

                    }
                }
            }
            // Global handlers always run after the type handlers, from their own snapshot, even
            // when no type handler matched.
            List<Action<IAppUIInterface, ActionBase>> globalCallList = null;
            lock (_globalHandlers)
            {
                globalCallList = _globalHandlers.ToList();
            }
            foreach (var caller in globalCallList)
            {
                try
                {
                    caller(this, msg);
                }catch(Exception e)
                {

                }
            }
        }

        public void UnregisterTypeReceiver<T>(Action<IAppUIInterface, T> handler) where T : ActionBase
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(typeof(T), out var handlerDict))
                {
                    if (handlerDict.ContainsKey(handler))
                    {
                        handlerDict.Remove(handler);
                    }
                }
            }
        }
        public void RegisterGlobalReceiver(Action<IAppUIInterface, ActionBase> handler)
        {
            lock (_globalHandlers)
            {
                if (!_globalHandlers.Contains(handler))
                {
                    _globalHandlers.Add(handler);
                }
            }
        }
        public void UnregisterGlobalReceiver(Action<IAppUIInterface, ActionBase> handler)
        {
            lock (_globalHandlers)
            {
                if (_globalHandlers.Contains(handler))
                {
                    _globalHandlers.Remove(handler);
                }
            }
        }
        /// <summary>
        /// Send a message to all handlers registered, sent sequentially on the calling thread.
        /// </summary>
        /// <param name="msg"></param>
        public virtual void SendMessage(ActionBase msg)
        {
            SendMessageToHandlers(msg);
        }

        private class HandlerWrapper
        {
            public HandlerWrapper(Action<IAppUIInterface, ActionBase> invoker)
            {
                Invoker = invoker;
            }
            public Action<IAppUIInterface, ActionBase> Invoker { get; private set; }
        }
    }
}
