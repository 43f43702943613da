/*
 * Sends Start and Stop to each wrapped receiver in list order, so a group of receivers acts as one
 * IWebSocketReceiver.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Interfaces;

namespace BELRORIA.Fit.Core.Services
{
    public class WebSocketStartStopWrapper : IWebSocketReceiver
    {
        List<IWebSocketReceiver> _receivers;
        public WebSocketStartStopWrapper(List<IWebSocketReceiver> receivers)
        {
            _receivers = receivers;
        }
        public void Start()
        {
            // An exception from one receiver ends the loop, leaving later receivers unstarted.
            _receivers.ForEach(x => x.Start());
        }

        public void Stop()
        {
            _receivers.ForEach(x => x.Stop());
        }
    }
}
