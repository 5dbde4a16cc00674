/*
 * Bit flags for denied device actions; each is a distinct power of two, so they combine with OR.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    internal enum EDenyAccess
    {
        DENY_NONE = 0,
        DENY_PRINT = 1,
        DENY_COPY = 2,
        DENY_SCAN = 4,
        DENY_PRINT_COLOR = 8,
        DENY_COPY_COLOR = 16,
        DENY_PRINT_MONO = 32,
        DENY_COPY_MONO = 64
    }
}
