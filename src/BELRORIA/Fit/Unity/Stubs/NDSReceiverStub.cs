/*
 * Meets the receiver interface with start and stop calls that do nothing; its message event is
 * never raised, so subscribers receive nothing.
 */
namespace BELRORIA.Fit.Unity.Stubs
{
    using System;

    using BELRORIA.Fit.Core.Interfaces;
    using BELRORIA.Fit.Core.Models;

    public class NDSReceiverStub : INSDReceiver
    {
        public event EventHandler<NSDMessage>? MessageReceived;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
