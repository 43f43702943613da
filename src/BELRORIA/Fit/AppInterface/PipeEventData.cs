namespace BELRORIA.Fit.AppInterface
{
    /// <summary>
    /// One action on the wire: its pipe name and its JSON.
    /// </summary>
    public class PipeEventData
    {
        public PipeEventData(string action, string data)
        {
            Action = action;
            Data = data;
        }

        public string Action { get; set; }
        public string Data { get; set; }
    }
}
