/*
 * Supplies the multi-CA implementation through IProvideMulTiCA by returning the result of
 * MulTiCA.CreateInstance on each GetMulTiCA call.
 */
using RendaTia.MulTiCACore;
using System.Windows.Forms;

namespace RendaTia.MulTiCATools
{
    public class ProvideMulTiCA : IProvideMulTiCA
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IMulTiCA GetMulTiCA()
        {
            return RendaTia.MulTiCATools.MulTiCA.CreateInstance();
        }
    }
}
