/*
 * Result of one queue send attempt: success, or failure reaching the server.
 */
namespace FennoNo.AllaTia.Library.Service.Queues
{
    public enum QueueBaseOperationResult
    {
        Succeed,
        SendToServerFail
    }
}
