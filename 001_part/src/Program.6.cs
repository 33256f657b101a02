internal static partial class Program
{
}
