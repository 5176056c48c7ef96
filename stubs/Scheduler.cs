// Stand-in for Microsoft's HPC Pack scheduler API (Microsoft.Hpc.Scheduler) and its head node,
// which no registry serves. This machine is the cluster's one node: submitted jobs are kept in
// memory for the process and wait in the queue for the head node's scheduling pass, then each
// task's command line runs here under /bin/sh -c.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler.Properties
{
    /// <summary>
    /// HPC Pack's JobState has further states, such as Submitted, Validating, Finishing and
    /// Canceling, which this stub never reports.
    /// </summary>
    public enum JobState
    {
        Configuring,
        Queued,
        Running,
        Finished,
        Failed,
        Canceled,
    }

    /// <summary>
    /// HPC Pack's TaskState also has states such as Queued and Dispatching that this stub lacks.
    /// </summary>
    public enum TaskState
    {
        Configuring,
        Running,
        Finished,
        Failed,
        Canceled,
    }

    public enum JobPriority
    {
        Lowest,
        BelowNormal,
        Normal,
        AboveNormal,
        Highest,
    }

    public enum JobUnitType
    {
        Core,
        Socket,
        Node,
    }
}

namespace Microsoft.Hpc.Scheduler
{
    public interface IScheduler
    {
        void Connect(string cluster);
        ISchedulerJob CreateJob();
        void SubmitJob(ISchedulerJob job, string username, string password);
        ISchedulerJob OpenJob(int id);
        void CancelJob(int jobId, string message);
        ISchedulerNode OpenNodeByName(string nodeName);
        ITaskId CreateTaskId(int jobTaskId);
    }

    public interface ITaskId
    {
        int JobTaskId { get; }
    }

    public interface IStringCollection : IList<string>
    {
    }

    public interface ISchedulerJob
    {
        int Id { get; }
        JobState State { get; }
        IStringCollection AllocatedNodes { get; }
        string Name { get; set; }
        string Project { get; set; }
        string JobTemplate { get; }
        JobPriority Priority { get; set; }
        bool IsExclusive { get; set; }
        int Runtime { get; set; }
        JobUnitType UnitType { get; set; }
        int MinimumNumberOfCores { get; set; }
        int MaximumNumberOfCores { get; set; }
        int MinimumNumberOfSockets { get; set; }
        int MaximumNumberOfSockets { get; set; }
        int MinimumNumberOfNodes { get; set; }
        int MaximumNumberOfNodes { get; set; }
        void SetJobTemplate(string templateName);
        void Refresh();
        ISchedulerTask CreateTask();
        void AddTask(ISchedulerTask task);
        ISchedulerTask OpenTask(ITaskId taskId);
        void CancelTask(ITaskId taskId);
    }

    public interface ISchedulerTask
    {
        ITaskId TaskId { get; }
        TaskState State { get; }
        string Name { get; set; }
        string CommandLine { get; set; }
        string WorkDirectory { get; set; }
        string StdInFilePath { get; set; }
        int MinimumNumberOfCores { get; set; }
        int MaximumNumberOfCores { get; set; }
        int MinimumNumberOfSockets { get; set; }
        int MaximumNumberOfSockets { get; set; }
        int MinimumNumberOfNodes { get; set; }
        int MaximumNumberOfNodes { get; set; }
        void SetEnvironmentVariable(string name, string value);
    }

    public interface ISchedulerNode
    {
        int NumberOfCores { get; }
        int NumberOfSockets { get; }
    }

    public class Scheduler : IScheduler
    {
        private static readonly List<SchedulerJob> Jobs = new List<SchedulerJob>();

        /// <summary>
        /// Only this machine's name or localhost connects here, while HPC Pack connects to the
        /// named head node over the network.
        /// </summary>
        public void Connect(string cluster)
        {
            if (!IsThisMachine(cluster) && !string.Equals(cluster, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Cannot reach head node " + cluster);
            }
        }

        public ISchedulerJob CreateJob()
        {
            return new SchedulerJob();
        }

        /// <summary>
        /// The user name and password are ignored here, while HPC Pack uses them as the submitting
        /// user's credentials.
        /// </summary>
        public void SubmitJob(ISchedulerJob job, string username, string password)
        {
            Jobs.Add((SchedulerJob)job);
            ((SchedulerJob)job).Queue(Jobs.Count);
        }

        public ISchedulerJob OpenJob(int id)
        {
            if (id < 1 || id > Jobs.Count)
            {
                throw new ArgumentException("No job " + id);
            }
            Jobs[id - 1].Refresh();
            return Jobs[id - 1];
        }

        public void CancelJob(int jobId, string message)
        {
            ((SchedulerJob)OpenJob(jobId)).Cancel();
        }

        public ISchedulerNode OpenNodeByName(string nodeName)
        {
            if (!IsThisMachine(nodeName))
            {
                throw new ArgumentException("No node " + nodeName);
            }
            return new SchedulerNode();
        }

        public ITaskId CreateTaskId(int jobTaskId)
        {
            return new TaskId(jobTaskId);
        }

        private static bool IsThisMachine(string name)
        {
            return string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class TaskId : ITaskId
    {
        internal TaskId(int jobTaskId)
        {
            JobTaskId = jobTaskId;
        }

        public int JobTaskId { get; }
    }

    internal class StringCollection : List<string>, IStringCollection
    {
    }

    internal class SchedulerNode : ISchedulerNode
    {
        public int NumberOfCores => Environment.ProcessorCount;

        public int NumberOfSockets
        {
            get
            {
                // One socket for each physical package that the kernel reports.
                string[] cpus = Directory.Exists("/sys/devices/system/cpu")
                    ? Directory.GetDirectories("/sys/devices/system/cpu", "cpu*")
                    : new string[0];
                return Math.Max(1, cpus.Select(cpu => Path.Combine(cpu, "topology", "physical_package_id"))
                    .Where(File.Exists).Select(File.ReadAllText).Distinct().Count());
            }
        }
    }

    internal class SchedulerJob : ISchedulerJob
    {
        // The head node's scheduling pass, which starts the jobs that wait in its queue.
        private const int SchedulingPassMilliseconds = 100;

        private readonly List<SchedulerTask> tasks = new List<SchedulerTask>();
        private bool queued;
        private bool started;
        private bool canceled;

        public int Id { get; private set; }
        public JobState State { get; private set; }
        public IStringCollection AllocatedNodes { get; } = new StringCollection();
        public string Name { get; set; }
        public string Project { get; set; }
        public string JobTemplate { get; private set; }
        public JobPriority Priority { get; set; } = JobPriority.Normal;
        public bool IsExclusive { get; set; }
        public int Runtime { get; set; }
        public JobUnitType UnitType { get; set; }
        public int MinimumNumberOfCores { get; set; }
        public int MaximumNumberOfCores { get; set; }
        public int MinimumNumberOfSockets { get; set; }
        public int MaximumNumberOfSockets { get; set; }
        public int MinimumNumberOfNodes { get; set; }
        public int MaximumNumberOfNodes { get; set; }

        public void SetJobTemplate(string templateName)
        {
            JobTemplate = templateName;
        }

        // The state is read when the job is opened or refreshed, as from a head node.
        public void Refresh()
        {
            lock (tasks)
            {
                if (canceled)
                {
                    State = JobState.Canceled;
                }
                else if (!queued)
                {
                    State = JobState.Configuring;
                }
                else if (!started)
                {
                    State = JobState.Queued;
                }
                else if (tasks.Any(task => task.State == TaskState.Running))
                {
                    State = JobState.Running;
                }
                else
                {
                    State = tasks.Any(task => task.State == TaskState.Failed) ? JobState.Failed : JobState.Finished;
                }
            }
        }

        public ISchedulerTask CreateTask()
        {
            return new SchedulerTask();
        }

        public void AddTask(ISchedulerTask task)
        {
            tasks.Add((SchedulerTask)task);
            ((SchedulerTask)task).TaskId = new TaskId(tasks.Count);
        }

        public ISchedulerTask OpenTask(ITaskId taskId)
        {
            if (taskId.JobTaskId < 1 || taskId.JobTaskId > tasks.Count)
            {
                throw new ArgumentException("No task " + taskId.JobTaskId + " in job " + Id);
            }
            return tasks[taskId.JobTaskId - 1];
        }

        public void CancelTask(ITaskId taskId)
        {
            lock (tasks)
            {
                ((SchedulerTask)OpenTask(taskId)).Cancel();
            }
        }

        internal void Queue(int id)
        {
            Id = id;
            queued = true;
            Refresh();
            Task.Delay(SchedulingPassMilliseconds).ContinueWith(_ => Start());
        }

        /// <summary>
        /// Every task is started at once on this machine, whatever the unit counts, priority or
        /// exclusivity say, while HPC Pack uses them to place and schedule jobs.
        /// </summary>
        private void Start()
        {
            lock (tasks)
            {
                if (canceled)
                {
                    return;
                }
                AllocatedNodes.Add(Environment.MachineName);
                foreach (SchedulerTask task in tasks)
                {
                    task.Start();
                }
                started = true;
            }
        }

        internal void Cancel()
        {
            lock (tasks)
            {
                canceled = true;
                foreach (SchedulerTask task in tasks)
                {
                    task.Cancel();
                }
                Refresh();
            }
        }
    }

    internal class SchedulerTask : ISchedulerTask
    {
        private readonly Dictionary<string, string> environment = new Dictionary<string, string>();
        private Process process;
        private bool canceled;

        public ITaskId TaskId { get; internal set; }
        public string Name { get; set; }
        public string CommandLine { get; set; }
        public string WorkDirectory { get; set; }
        public string StdInFilePath { get; set; }
        public int MinimumNumberOfCores { get; set; }
        public int MaximumNumberOfCores { get; set; }
        public int MinimumNumberOfSockets { get; set; }
        public int MaximumNumberOfSockets { get; set; }
        public int MinimumNumberOfNodes { get; set; }
        public int MaximumNumberOfNodes { get; set; }

        public TaskState State
        {
            get
            {
                if (canceled)
                {
                    return TaskState.Canceled;
                }
                if (process == null)
                {
                    return TaskState.Configuring;
                }
                if (!process.HasExited)
                {
                    return TaskState.Running;
                }
                return process.ExitCode == 0 ? TaskState.Finished : TaskState.Failed;
            }
        }

        public void SetEnvironmentVariable(string name, string value)
        {
            environment[name] = value;
        }

        internal void Start()
        {
            if (canceled)
            {
                return;
            }
            var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            if (!string.IsNullOrEmpty(WorkDirectory))
            {
                start.WorkingDirectory = WorkDirectory;
            }
            start.ArgumentList.Add("-c");
            if (string.IsNullOrEmpty(StdInFilePath))
            {
                start.ArgumentList.Add(CommandLine);
            }
            else
            {
                // The shell opens the stdin file, relative to the work directory, as the command's input.
                start.ArgumentList.Add("exec <\"$0\" || exit 1\n" + CommandLine);
                start.ArgumentList.Add(StdInFilePath);
            }
            foreach (KeyValuePair<string, string> variable in environment)
            {
                start.Environment[variable.Key] = variable.Value;
            }
            process = Process.Start(start);
        }

        internal void Cancel()
        {
            if (State == TaskState.Running)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            canceled = true;
        }
    }
}
