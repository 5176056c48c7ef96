/*
 * Bridges the library's native job and task structs to the HPC Pack scheduler API.
 * wlm_hpc_submit_job connects to the head node that SchedulerName gives and reads the job's fields
 * by byte offset through StringAt, IntAt and PtrAt. It builds an ISchedulerJob holding one task
 * per node of the job's task list, through CreateTask, submits it and writes the id back. When the
 * wait field is set, it also polls until the job leaves the queue and stores a native list of the
 * allocated nodes. The status, kill and node-query functions connect anew on each call and turn
 * any exception into SchedulerError; the exception is wlm_hpc_job_status, which refreshes the job
 * it opened last when asked for the same id.
 */
using System;
using System.Text;
using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;

/// <summary>
/// Holds one cached job for wlm_hpc_job_status. A call for another id replaces it, so alternating
/// between two ids opens the job anew on each call.
/// </summary>
internal static class GlobalManaged
{
    // The scheduler job that wlm_hpc_job_status opened last, and its id.
    internal static int _cachedJobID;
    internal static ISchedulerJob _pJob;
}

internal partial class Module1
{
    /// <summary>
    /// Native copy of the head node's name. Each submit frees the previous copy before storing a
    /// new one, so a pointer read out earlier no longer holds the name afterwards.
    /// </summary>
    internal static unsafe sbyte* clusterName;

    internal static unsafe void FreeJobNodes(wlm_hpc_job_s* jst)
    {
        FreeStringArray(jst, JobNodeCountOffset, JobNodeListOffset);
    }

    internal static unsafe void FreeJobResources(wlm_hpc_job_s* jst)
    {
        FreeStringArray(jst, JobResourceCountOffset, JobResourceListOffset);
    }

    internal static unsafe void FreeTaskResources(wlm_hpc_task_s* tst)
    {
        FreeStringArray(tst, TaskResourceCountOffset, TaskResourceListOffset);
    }

    /// <summary>
    /// Frees each of the count strings, then hands the array slot to FreeAndClear and sets the
    /// count to 0, so a repeated call frees no strings. The count at countOffset must not exceed
    /// the array's length, since every index below it is freed.
    /// </summary>
    private static unsafe void FreeStringArray(void* structure, int countOffset, int arrayOffset)
    {
        sbyte** array = (sbyte**)*PtrAt(structure, arrayOffset);
        for (int i = 0; i < *IntAt(structure, countOffset); i++)
        {
            free(array[i]);
        }
        FreeAndClear(structure, arrayOffset);
        *IntAt(structure, countOffset) = 0;
    }

    /// <summary>
    /// Accepts a job only if its task list has at least one node and every task reached through
    /// that list has a command. An empty list, or any task whose command pointer is null, gives
    /// InvalidJob. Each list node holds its task pointer at offset 0 and the next node at
    /// TaskListNextOffset. For example, tasks "true" then one with no command fail on the second
    /// node.
    /// </summary>
    internal static unsafe int ValidateJob(wlm_hpc_job_s* jst)
    {
        void* node = *PtrAt(jst, JobTaskListOffset);
        if (node == null)
        {
            return InvalidJob;
        }
        for (; node != null; node = *PtrAt(node, TaskListNextOffset))
        {
            if (*PtrAt(*PtrAt(node, 0), TaskCommandOffset) == null)
            {
                return InvalidJob;
            }
        }
        return Success;
    }

    /// <summary>
    /// Returns Success or SchedulerError: any exception, from connecting, building, submitting or
    /// waiting, becomes SchedulerError. A throw during the wait comes after SubmitJob, so that job
    /// already exists and its id has already been written back.
    /// </summary>
    internal static unsafe int wlm_hpc_submit_job(wlm_hpc_job_s* jst)
    {
        try
        {
            IScheduler scheduler = ConnectScheduler();
            // Both steps run only after the connection succeeded, so a failed connection keeps the
            // previous name.
            free(clusterName);
            clusterName = NewString(SchedulerName());

            ISchedulerJob job = scheduler.CreateJob();
            job.Name = StringAt(jst, JobNameOffset);
            job.Project = StringAt(jst, JobProjectNameOffset);
            // A template set on the job wins over the profile, and the profile is used only when
            // no template is set; if both are null, SetJobTemplate gets null.
            job.SetJobTemplate(StringAt(jst, JobTemplateOffset) ?? StringAt(jst, JobProfileOffset));
            // Every value other than the four named ones, WLM_PRIORITY_NORMAL (0) and unknown
            // values alike, maps to Normal.
            job.Priority = (wlm_JobPriority_t)(*IntAt(jst, JobPriorityOffset)) switch
            {
                wlm_JobPriority_t.WLM_PRIORITY_LOWEST => JobPriority.Lowest,
                wlm_JobPriority_t.WLM_PRIORITY_BELOW_NORMAL => JobPriority.BelowNormal,
                wlm_JobPriority_t.WLM_PRIORITY_ABOVE_NORMAL => JobPriority.AboveNormal,
                wlm_JobPriority_t.WLM_PRIORITY_HIGHEST => JobPriority.Highest,
                _ => JobPriority.Normal,
            };
            job.IsExclusive = *IntAt(jst, JobExclusiveOffset) != 0;
            // The total time field is multiplied by 60 for Runtime, so 5 becomes 300, as the
            // submit test checks.
            job.Runtime = *IntAt(jst, JobTotalTimeOffset) * 60;
            wlm_Unit_t unit = (wlm_Unit_t)(*IntAt(jst, JobUnitTypeOffset));
            int minUnits = *IntAt(jst, JobMinUnitsOffset);
            int maxUnits = *IntAt(jst, JobMaxUnitsOffset);
            // The unit type decides which min/max pair receives the counts. Anything other than
            // node or socket, an unknown value included, falls back to cores. The same unit is
            // passed to every task, so the job's and the tasks' counts share one kind of unit.
            switch (unit)
            {
                case wlm_Unit_t.WLM_UNIT_NODE:
                    job.UnitType = JobUnitType.Node;
                    job.MinimumNumberOfNodes = minUnits;
                    job.MaximumNumberOfNodes = maxUnits;
                    break;
                case wlm_Unit_t.WLM_UNIT_SOCKET:
                    job.UnitType = JobUnitType.Socket;
                    job.MinimumNumberOfSockets = minUnits;
                    job.MaximumNumberOfSockets = maxUnits;
                    break;
                default:
                    job.UnitType = JobUnitType.Core;
                    job.MinimumNumberOfCores = minUnits;
                    job.MaximumNumberOfCores = maxUnits;
                    break;
            }

            string mpiRoot = StringAt(jst, JobMpiRootOffset);
            // Tasks are added in the order of the job's task list, and every one of them gets the
            // job's MPI root.
            for (void* node = *PtrAt(jst, JobTaskListOffset); node != null; node = *PtrAt(node, TaskListNextOffset))
            {
                job.AddTask(CreateTask(job, *PtrAt(node, 0), unit, mpiRoot));
            }

            scheduler.SubmitJob(job, null, null);
            *IntAt(jst, JobIdOffset) = job.Id;

            // With the wait field set, the job is polled every 100 ms, with no time limit, until
            // it is neither Configuring nor Queued; only then are the allocated node names copied.
            if (*IntAt(jst, JobWaitOffset) != 0)
            {
                job.Refresh();
                while (job.State == JobState.Configuring || job.State == JobState.Queued)
                {
                    Sleep(100);
                    job.Refresh();
                }
                // The array and every name are native allocations that FreeJobNodes releases
                // through the same count and list offsets. When the wait field is clear, both
                // fields are left as they were.
                int count = job.AllocatedNodes.Count;
                sbyte** nodes = (sbyte**)malloc((uint)(count * sizeof(sbyte*)));
                for (int i = 0; i < count; i++)
                {
                    nodes[i] = NewString(job.AllocatedNodes[i]);
                }
                *PtrAt(jst, JobNodeListOffset) = nodes;
                *IntAt(jst, JobNodeCountOffset) = count;
            }
            return Success;
        }
        catch (Exception)
        {
            return SchedulerError;
        }
    }

    /// <summary>
    /// Copies one native task into a new scheduler task. The unit counts go to the pair matching
    /// the job's unit, and the two MPI variables are set only when there is a value to set.
    /// </summary>
    private static unsafe ISchedulerTask CreateTask(ISchedulerJob job, void* tst, wlm_Unit_t unit, string mpiRoot)
    {
        ISchedulerTask task = job.CreateTask();
        string parameters = StringAt(tst, TaskParamsOffset);
        // The parameters are appended after a single space only when they are non-null: command
        // "cat" with parameters "> copy.txt" gives "cat > copy.txt".
        task.CommandLine = StringAt(tst, TaskCommandOffset) + (parameters != null ? " " + parameters : "");
        task.WorkDirectory = StringAt(tst, TaskWorkDirOffset);
        task.StdInFilePath = StringAt(tst, TaskStdInOffset);
        task.Name = StringAt(tst, TaskNameOffset);
        int minUnits = *IntAt(tst, TaskMinUnitsOffset);
        int maxUnits = *IntAt(tst, TaskMaxUnitsOffset);
        switch (unit)
        {
            case wlm_Unit_t.WLM_UNIT_NODE:
                task.MinimumNumberOfNodes = minUnits;
                task.MaximumNumberOfNodes = maxUnits;
                break;
            case wlm_Unit_t.WLM_UNIT_SOCKET:
                task.MinimumNumberOfSockets = minUnits;
                task.MaximumNumberOfSockets = maxUnits;
                break;
            default:
                task.MinimumNumberOfCores = minUnits;
                task.MaximumNumberOfCores = maxUnits;
                break;
        }
        if (mpiRoot != null)
        {
            task.SetEnvironmentVariable("MPI_ROOT", mpiRoot);
        }
        int port = *IntAt(tst, TaskSocketPortOffset);
        // A port of 0 counts as no port, so MPI_WLM_SOCKET_PORT is left unset.
        if (port != 0)
        {
            task.SetEnvironmentVariable("MPI_WLM_SOCKET_PORT", port.ToString());
        }
        return task;
    }

    /// <summary>
    /// Returns the job's state cast to int, or SchedulerError. The cache fields are assigned only
    /// after OpenJob returns, so a failed open leaves the previous cached job in place.
    /// </summary>
    internal static int wlm_hpc_job_status(int jobId)
    {
        try
        {
            if (GlobalManaged._pJob != null && GlobalManaged._cachedJobID == jobId)
            {
                GlobalManaged._pJob.Refresh();
            }
            else
            {
                GlobalManaged._pJob = ConnectScheduler().OpenJob(jobId);
                GlobalManaged._cachedJobID = jobId;
            }
            return (int)GlobalManaged._pJob.State;
        }
        catch (Exception)
        {
            return SchedulerError;
        }
    }

    /// <summary>
    /// Connects anew and opens the job first, since the plain task number is meaningful only within
    /// its job; an unknown job or task, or an unreachable head node, surfaces as an exception and
    /// so as SchedulerError.
    /// </summary>
    internal static int wlm_hpc_task_status(int jobId, int taskId)
    {
        try
        {
            IScheduler scheduler = ConnectScheduler();
            return (int)scheduler.OpenJob(jobId).OpenTask(scheduler.CreateTaskId(taskId)).State;
        }
        catch (Exception)
        {
            return SchedulerError;
        }
    }

    internal static int wlm_hpc_kill_job(int jobId)
    {
        try
        {
            // Cancels with a fixed message; a failure of any kind returns SchedulerError.
            ConnectScheduler().CancelJob(jobId, "Canceled by the workload manager");
            return Success;
        }
        catch (Exception)
        {
            return SchedulerError;
        }
    }

    internal static int wlm_hpc_kill_task(int jobId, int taskId)
    {
        try
        {
            IScheduler scheduler = ConnectScheduler();
            scheduler.OpenJob(jobId).CancelTask(scheduler.CreateTaskId(taskId));
            return Success;
        }
        catch (Exception)
        {
            return SchedulerError;
        }
    }

    internal static unsafe int wlm_hpc_query_num_cores(sbyte* node)
    {
        ISchedulerNode schedulerNode = OpenNode(node);
        return schedulerNode != null ? schedulerNode.NumberOfCores : SchedulerError;
    }

    internal static unsafe int wlm_hpc_query_num_sockets(sbyte* node)
    {
        ISchedulerNode schedulerNode = OpenNode(node);
        return schedulerNode != null ? schedulerNode.NumberOfSockets : SchedulerError;
    }

    internal static unsafe int wlm_hpc_query_num_cores_per_socket(sbyte* node)
    {
        ISchedulerNode schedulerNode = OpenNode(node);
        // Integer division: 6 cores on 4 sockets gives 1. A node that cannot be opened yields
        // SchedulerError before either count is read.
        return schedulerNode != null ? schedulerNode.NumberOfCores / schedulerNode.NumberOfSockets : SchedulerError;
    }

    /// <summary>
    /// Returns null instead of throwing when either the connection or the node lookup fails; the
    /// three query functions turn that null into SchedulerError.
    /// </summary>
    private static unsafe ISchedulerNode OpenNode(sbyte* node)
    {
        try
        {
            return ConnectScheduler().OpenNodeByName(new string(node));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The head node is the one that HPC Pack's CCP_SCHEDULER names, this machine where it is unset.
    private static unsafe string SchedulerName()
    {
        // The u8 literal is pinned so that its bytes can go to getenv; such literals carry a
        // trailing null byte beyond their length, which ends the C string.
        fixed (byte* variable = "CCP_SCHEDULER"u8)
        {
            sbyte* value = getenv((sbyte*)variable);
            // An unset variable gives "localhost", which is the cluster name the tests read back
            // after a submit.
            return value != null ? new string(value) : "localhost";
        }
    }

    private static IScheduler ConnectScheduler()
    {
        // A new Scheduler is created and connected on every call.
        IScheduler scheduler = new Scheduler();
        scheduler.Connect(SchedulerName());
        return scheduler;
    }

    private static unsafe string StringAt(void* structure, int offset)
    {
        sbyte* value = (sbyte*)*PtrAt(structure, offset);
        // A null field gives a null string rather than an empty one, so optional fields such as
        // the parameters or the MPI root read as unset.
        return value != null ? new string(value) : null;
    }

    private static unsafe sbyte* NewString(string value)
    {
        // GetBytes adds no terminator, so one is appended before strdup copies into native memory
        // that outlives the pinned buffer; a value with an embedded null is cut off at it.
        fixed (byte* bytes = Encoding.UTF8.GetBytes(value + "\0"))
        {
            return strdup((sbyte*)bytes);
        }
    }
}
