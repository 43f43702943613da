namespace BELRORIA.ML.Core
{
    /// <summary>
    /// Marks a motion-based calculator.
    /// </summary>
    public interface ICalculatorBase
    {
    }
}
