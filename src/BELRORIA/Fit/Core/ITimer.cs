namespace BELRORIA.Fit.Core
{
    /// <summary>
    /// A repeating timer that ticks only between Start and Stop. Declared here so that it wins over
    /// System.Threading.ITimer in the Core namespaces.
    /// </summary>
    public interface ITimer
    {
        bool IsRunning { get; }
        void Start();
        void Stop();
    }
}
