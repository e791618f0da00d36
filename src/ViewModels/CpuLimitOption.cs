/*
 * A CPU limit value with its display label, which ToString returns.
 */
namespace MediaCatalog.ViewModels
{
    public sealed record CpuLimitOption(int Value, string Label)
    {
        public override string ToString() => Label;
    }
}
