/*
 * COM-visible contract with one Configure call. The fixed Guid and the IUnknown interface type
 * give COM clients a stable identity to bind to.
 */
using System.Runtime.InteropServices;

namespace Belnonia.Agent.Resolvers
{
    [ComVisible(true)]
    [Guid("90A461BB-2843-4A35-A7E3-EB6747EBF06E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyResolver
    {
        [ComVisible(true)]
        void Configure();
    }
}
