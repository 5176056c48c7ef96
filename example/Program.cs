// Stands in for the MPI launcher that loads the library: describes one job of one task,
// submits it to the scheduler and follows it until it ends.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Hpc.Scheduler.Properties;

/// <summary>
/// Builds one job through the library's wlm_ calls, submits it and polls it until it ends, printing
/// the job, the node and the final states. Main describes the job first: unit type, unit count,
/// name and wait flag. It then creates the job's single task from the job handle and sets its
/// command, optional parameters and working directory. Every call result goes through Check, which
/// ends the process on a negative code. After the submit, Main reads the job id, the cluster name
/// and the node facts, polls wlm_JobGetStatus every 100 ms until a terminal state, then asks for
/// the task's status and frees the job.
/// </summary>
internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        // A core count and a command are both required; exit code 2 marks bad usage, which keeps
        // it apart from the 1 that Check uses for a failing call.
        if (args.Length < 2 || !int.TryParse(args[0], out int cores))
        {
            Console.Error.WriteLine("usage: example CORES COMMAND [PARAMS...]");
            return 2;
        }

        void* job;
        void* task;
        Check("wlm_JobInitState", Module1.wlm_JobInitState(&job));
        Check("wlm_JobSetUnitType", Module1.wlm_JobSetUnitType(job, wlm_Unit_t.WLM_UNIT_CORE));
        // Min and max both get the given count, so `example 4 hostname` asks for exactly 4 cores.
        Check("wlm_JobSetNumUnits", Module1.wlm_JobSetNumUnits(job, cores, cores));
        Check("wlm_JobSetJobName", Module1.wlm_JobSetJobName(job, Native("example")));
        Check("wlm_JobSetWait", Module1.wlm_JobSetWait(job, 1));
        Check("wlm_TaskInitState", Module1.wlm_TaskInitState(job, &task));
        Check("wlm_TaskSetCommand", Module1.wlm_TaskSetCommand(task, Native(args[1])));
        if (args.Length > 2)
        {
            // The extra arguments are joined with single spaces into one parameter string, so
            // `example 2 echo "a b" c` passes the parameters `a b c` and the grouping of "a b" is
            // not kept.
            Check("wlm_TaskSetParamList", Module1.wlm_TaskSetParamList(task, Native(string.Join(" ", args[2..]))));
        }
        Check("wlm_TaskSetWrkDir", Module1.wlm_TaskSetWrkDir(task, Native(Environment.CurrentDirectory)));
        Check("wlm_JobSubmit", Module1.wlm_JobSubmit(job));

        int jobId = Module1.wlm_GetJobID(job);
        Console.WriteLine($"job {jobId} on cluster {new string(Module1.wlm_GetClusterName(job))}, {Module1.wlm_GetJobNodeCount(job)} node(s)");
        // The node queries go by this machine's name; if the scheduler cannot open that node, the
        // negative result makes Check end the run.
        sbyte* node = Native(Environment.MachineName);
        Console.WriteLine($"node {Environment.MachineName}: {Check("wlm_ClusQueryNumCores", Module1.wlm_ClusQueryNumCores(node))} cores, "
            + $"{Check("wlm_ClusQueryNumSockets", Module1.wlm_ClusQueryNumSockets(node))} sockets, "
            + $"{Check("wlm_ClusQueryNumCoresPerSocket", Module1.wlm_ClusQueryNumCoresPerSocket(node))} cores per socket");

        int status;
        // The loop stops only on Finished, Failed or Canceled, so a job that stays queued or
        // running keeps it polling every 100 ms with no time limit.
        Check("wlm_JobGetStatus", Module1.wlm_JobGetStatus(job, &status, 1));
        while (status != (int)JobState.Finished && status != (int)JobState.Failed && status != (int)JobState.Canceled)
        {
            Thread.Sleep(100);
            Check("wlm_JobGetStatus", Module1.wlm_JobGetStatus(job, &status, 1));
        }
        // The task's status is looked up by the job id together with the task's own id within that
        // job.
        int taskStatus = Check("wlm_ClusGetTaskStatus", Module1.wlm_ClusGetTaskStatus(jobId, Module1.wlm_TaskGetID(task)));
        Console.WriteLine($"job status {status} ({(JobState)status}), task status {taskStatus} ({(TaskState)taskStatus})");
        // The handle's address is passed so that the call can clear the caller's pointer, which
        // the tests check ends up null.
        Check("wlm_JobFreeState", Module1.wlm_JobFreeState(&job));
        return 0;
    }

    /// <summary>
    /// A non-negative result is returned unchanged, so calls can sit inside expressions. A negative
    /// one prints the call's name and code and exits with 1, so nothing after a failing call runs.
    /// </summary>
    private static int Check(string call, int result)
    {
        if (result < 0)
        {
            Console.Error.WriteLine($"{call} failed: {result}");
            Environment.Exit(1);
        }
        return result;
    }

    /// <summary>
    /// Gives a null-terminated UTF-8 copy in COM task memory, in the form the native calls take as
    /// a char pointer.
    /// </summary>
    private static sbyte* Native(string value)
    {
        return (sbyte*)Marshal.StringToCoTaskMemUTF8(value);
    }
}
