namespace Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context
{
    /// <summary>
    /// Type of operation needed to find the info for a counter.
    /// </summary>
    public enum CounterFlag
    {
        Rate,
        Number,
        Number_Percentiles,
    }
}
