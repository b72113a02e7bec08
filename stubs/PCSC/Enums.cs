// Stand-in for the PC/SC wrapper library (pcsc-sharp): the enums dpcc passes and reads.
namespace PCSC
{
    public enum SCardScope { User = 0, Terminal = 1, System = 2 }

    public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

    public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Raw = 4, Any = T0 | T1 }

    public enum SCardReaderDisposition { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }

    public enum SCardAttribute
    {
        VendorName = 0x00010100,
        VendorIfdType = 0x00010101,
        VendorIfdVersion = 0x00010102,
        VendorIfdSerialNo = 0x00010103,
    }

    /// <summary>
    /// Holds few codes, unlike pcsc-sharp; an unlisted status prints as its number.
    /// </summary>
    public enum SCardError : uint
    {
        Success = 0,
        InvalidHandle = 0x80100003,
        UnknownReader = 0x80100009,
        SharingViolation = 0x8010000B,
        ReaderUnavailable = 0x80100017,
        NotSupported = 0x8010001F,
        RemovedCard = 0x80100069,
    }
}
