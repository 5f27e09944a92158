// Stand-in for the workflow host's job contract (the maker's library, not served by any
// registry): the types that a job execution engine and its host exchange. It holds only what
// ExtractAndSaveQC and its example host use.
using System;

namespace Zensaro.GeneChip.APT.Jobs
{
    public enum ExecutionStatus
    {
        Initializing,
        Started,
        Completed,
        Aborted,
        Failed
    }

    public class JobStatus
    {
        public ExecutionStatus StatusValue { get; set; }
        public string StatusDescription { get; set; }
    }

    public class Job
    {
        public string ID { get; set; }
        public string AppID { get; set; }
        public string WorkflowID { get; set; }
        public string ExecutableName { get; set; }
        public ExecutionStatus Status { get; set; }
        public string JobParams { get; set; }
        public string Description { get; set; }
    }

    public class JobEventArgs : EventArgs
    {
        public string AppID { get; set; }
        public string JobID { get; set; }
        public string WorkflowID { get; set; }
        public JobStatus Status { get; set; }
    }

    public class Message
    {
        public Message()
        {
        }

        public Message(string messageType, string content)
        {
            MessageType = messageType;
            Content = content;
        }

        public string MessageType { get; set; }
        public string Content { get; set; }
    }

    public delegate void JobStartedHandler(object sender, JobEventArgs args);
    public delegate void JobCompletedHandler(object sender, JobEventArgs args);
    public delegate void JobAbortedHandler(object sender, JobEventArgs args);
    public delegate void JobFailedHandler(object sender, JobEventArgs args);
    public delegate void JobNeedsResourcesHandler(object sender, JobEventArgs args);
    public delegate void StatusProgressMessageHandler(object sender, JobEventArgs args, Message message);

    /// <summary>
    /// A job engine that the host loads: it starts one job, reports it through the events and
    /// can be asked to abort it.
    /// </summary>
    public interface IJobExecutionEngine
    {
        event JobStartedHandler JobStarted;
        event JobCompletedHandler JobCompleted;
        event JobAbortedHandler JobAborted;
        event JobFailedHandler JobFailed;
        event StatusProgressMessageHandler StatusProgressMessage;
        event JobNeedsResourcesHandler JobNeedsResources;

        void StartJob(Job job);
        void AbortJob();
        void GetCurrentJob(out Job job);
    }
}

// Namespaces that the engine names but from which it calls no type.
namespace Zensaro.GeneChip.APT.Framework.Common
{
}

namespace Zensaro.GeneChip.APT.Utils
{
}

namespace Zensaro.GeneChip.DAT
{
}

namespace Zensaro.GeneChip.DM
{
}

namespace Zensaro.Calvin.Utilities
{
}
