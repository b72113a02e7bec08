// Stand-in for the card reader service's COM type library (CPCSCCOMSERVICELib): only the
// interface that SystemAnalyzer's BCReaderManager and BCSystemConfigObj call. The service itself
// is a device driver component and is not rebuilt; where it is not registered, creating it fails
// and the callers report that failure in their data.
using System.Runtime.InteropServices;

namespace CPCSCCOMSERVICELib
{
    [ComImport, Guid("1F0B54D5-5A27-4F7E-9C6B-2E59D3A1B3C4"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface CtApiObj
    {
        void Info(ref string command, ref string response);
    }
}
