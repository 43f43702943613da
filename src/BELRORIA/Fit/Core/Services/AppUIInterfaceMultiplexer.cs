/*
 * Joins several UI interfaces into one hub: the constructor subscribes MessageReceiver on each
 * listed interface, so a message from any of them is relayed to all the others and then to this
 * object's own handlers. SendMessage passes the multiplexer itself as sender, so every wrapped
 * interface gets the message.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class AppUIInterfaceMultiplexer : BasicAppUIInterface
    {
        private IList<IAppUIInterface> _appInterfaces;
        public AppUIInterfaceMultiplexer(IList<IAppUIInterface> appInterfaces)
        {
            _appInterfaces = appInterfaces;

            foreach (var appInterface in _appInterfaces)
            {
                appInterface.RegisterGlobalReceiver(MessageReceiver);
            }
        }

        private void MessageReceiver<T>(IAppUIInterface sender, T msg) where T : ActionBase
        {
            foreach (var appInterface in _appInterfaces)
            {
                if (sender != appInterface)
                {
                    appInterface.SendMessage(msg);
                }
            }
            SendMessageToHandlers(msg);
        }

        public override void SendMessage(ActionBase msg)
        {
            MessageReceiver(this, msg);
        }
    }
}
