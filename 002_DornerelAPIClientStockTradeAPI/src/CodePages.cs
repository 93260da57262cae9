using System.Runtime.CompilerServices;
using System.Text;

namespace Dornerel.API.Client.Stock.TradeAPI
{
    /// <summary>
    /// big5 comes from the code-pages provider on .NET; it is registered once, when this assembly
    /// is first used.
    /// </summary>
    static class CodePages
    {
        [ModuleInitializer]
        internal static void Register()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
