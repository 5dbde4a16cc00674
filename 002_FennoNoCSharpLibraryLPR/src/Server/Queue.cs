using FennoNo.CSharp.Library.LPR.Shared;
using FennoNo.CSharp.Library.LPR.Shared.Commands;

namespace FennoNo.CSharp.Library.LPR.Server
{
    /// <summary>
    /// A print queue of the server; it gets each received job once both its files are stored.
    /// </summary>
    public class Queue
    {
        public enum QueueStates
        {
            AcceptingJobs,
            NotAcceptingJobs
        }

        public Queue(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public QueueStates QueueState { get; set; } = QueueStates.AcceptingJobs;

        /// <summary>
        /// Handles a received command and returns the bytes written back to the client.
        /// </summary>
        public virtual byte[] ParseCommand(DaemonCommand cmd)
        {
            return new[] { (byte)(QueueState == QueueStates.AcceptingJobs ? Responses.Accepted : Responses.QueueNotAcceptingJobs) };
        }
    }

    /// <summary>
    /// The queue that gets every job sent to a queue name the server does not hold.
    /// </summary>
    public class DefaultQueue : Queue
    {
        public DefaultQueue() : base("default") { }
    }
}
