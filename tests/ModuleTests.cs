/*
 * xUnit tests that drive Module1 through the same wlm_ calls a launcher makes, then check the
 * returned codes, the job the scheduler stored and the files the tasks write. Helpers build jobs
 * and tasks, make native UTF-8 strings with S, and poll a job's status every 50 ms for up to 200
 * rounds. Libc's setenv, unsetenv, open and fcntl reach the native environment and file
 * descriptors directly, since SchedulerName reads CCP_SCHEDULER through getenv. Tests run one at a
 * time because they share that environment, the scheduler's static job list and the cached job in
 * GlobalManaged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
    /// <summary>
    /// The codes the library is expected to return: 0 for success and -2 for a value it does not
    /// support.
    /// </summary>
    private const int Success = 0;
    private const int NotSupported = -2;

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetNativeEnv(string name);

    [DllImport("libc", EntryPoint = "open")]
    private static extern int OpenFile(string path, int flags);

    [DllImport("libc", EntryPoint = "fcntl")]
    private static extern int Fcntl(int fd, int command);

    /// <summary>
    /// Null-terminated UTF-8 copy, for passing where the library takes a char pointer.
    /// </summary>
    private static sbyte* S(string value)
    {
        return (sbyte*)Marshal.StringToCoTaskMemUTF8(value);
    }

    private static void* NewJob()
    {
        void* job;
        Assert.Equal(Success, Module1.wlm_JobInitState(&job));
        return job;
    }

    /// <summary>
    /// A null command leaves the task's command pointer null, which lets a test build a job whose
    /// submit is expected to fail.
    /// </summary>
    private static void* AddTask(void* job, string command)
    {
        void* task;
        Assert.Equal(Success, Module1.wlm_TaskInitState(job, &task));
        Module1.wlm_TaskSetCommand(task, command != null ? S(command) : null);
        return task;
    }

    /// <summary>
    /// Polls at most 200 times, 50 ms apart (about 10 seconds), and returns the last status even if
    /// it is not terminal, so a stuck job fails the assertion instead of hanging the run.
    /// </summary>
    private static int WaitForEnd(int jobId)
    {
        int status = Module1.wlm_ClusGetJobStatus(jobId);
        for (int i = 0; i < 200 && status != (int)JobState.Finished && status != (int)JobState.Failed && status != (int)JobState.Canceled; i++)
        {
            Thread.Sleep(50);
            status = Module1.wlm_ClusGetJobStatus(jobId);
        }
        return status;
    }

    [Fact]
    public void JobAndTasksAreDescribedReadBackAndFreed()
    {
        void* job = NewJob();
        Assert.Equal(Success, Module1.wlm_JobSetUnitType(job, wlm_Unit_t.WLM_UNIT_SOCKET));
        // An undefined unit type and a min that differs from max are both refused with
        // NotSupported, and the earlier values stay: the read-back still shows socket and 3 units.
        Assert.Equal(NotSupported, Module1.wlm_JobSetUnitType(job, (wlm_Unit_t)99));
        Assert.Equal(Success, Module1.wlm_JobSetNumUnits(job, 3, 3));
        Assert.Equal(NotSupported, Module1.wlm_JobSetNumUnits(job, 1, 2));
        Module1.wlm_JobSetExclusive(job, 1);
        Module1.wlm_JobSetMPIRoot(job, S("/opt/mpi"));
        Module1.wlm_JobSetJobName(job, S("name"));
        Module1.wlm_JobSetTemplate(job, S("first"));
        Module1.wlm_JobSetTemplate(job, S("second"));
        Module1.wlm_JobSetProjectName(job, S("project"));
        Module1.wlm_JobSetProfile(job, S("profile"));

        void* first = AddTask(job, "hostname");
        void* second = AddTask(job, "date");
        // Task ids count from 1 in creation order.
        Assert.Equal(1, Module1.wlm_TaskGetID(first));
        Assert.Equal(2, Module1.wlm_TaskGetID(second));
        // Differing min and max for a task are refused in the same way.
        Assert.Equal(NotSupported, Module1.wlm_TaskSetUnits(first, 1, 2));
        Module1.wlm_TaskSetParamList(first, S("-s"));
        Module1.wlm_TaskSetStdIn(first, S("in"));
        Module1.wlm_TaskSetWrkDir(first, S("/tmp"));
        Module1.wlm_TaskSetTaskName(second, S("second"));

        wlm_Unit_t unit;
        int min, max, exclusive, status;
        Module1.wlm_JobGetUnitType(job, &unit);
        Module1.wlm_JobGetNumUnits(job, &min, &max);
        Module1.wlm_JobGetExclusive(job, &exclusive);
        // Read with 0 before any submit, the status is 0.
        Module1.wlm_JobGetStatus(job, &status, 0);
        Assert.Equal(wlm_Unit_t.WLM_UNIT_SOCKET, unit);
        Assert.Equal((3, 3, 1, 0), (min, max, exclusive, status));

        // Freeing takes the handle's address and sets the handle to null.
        Assert.Equal(Success, Module1.wlm_JobFreeState(&job));
        Assert.True(job == null);
    }

    [Fact]
    public void SubmitRunsEachTaskThroughTheScheduler()
    {
        string first = Directory.CreateTempSubdirectory().FullName;
        string second = Directory.CreateTempSubdirectory().FullName;
        // The first task reads this file through its stdin path, which is relative to its work
        // directory, and writes copy.txt. The second task echoes MPI_ROOT and the socket port into
        // env.txt.
        File.WriteAllText(Path.Combine(first, "input.txt"), "from stdin\n");
        void* job = NewJob();
        void* task1 = AddTask(job, "cat");
        void* task2 = AddTask(job, "echo");
        Module1.wlm_JobSetJobName(job, S("two tasks"));
        Module1.wlm_JobSetProjectName(job, S("project"));
        Module1.wlm_JobSetProfile(job, S("profile"));
        Module1.wlm_JobSetPriority(job, wlm_JobPriority_t.WLM_PRIORITY_HIGHEST);
        Module1.wlm_JobSetTotalTime(job, 5);
        Module1.wlm_JobSetUnitType(job, wlm_Unit_t.WLM_UNIT_CORE);
        Module1.wlm_JobSetNumUnits(job, 2, 2);
        Module1.wlm_JobSetMPIRoot(job, S("/opt/mpi"));
        Module1.wlm_JobSetWait(job, 1);
        // The parameters reach the shell unquoted, so the shell carries out the redirection.
        Module1.wlm_TaskSetParamList(task1, S("> copy.txt"));
        Module1.wlm_TaskSetStdIn(task1, S("input.txt"));
        Module1.wlm_TaskSetWrkDir(task1, S(first));
        Module1.wlm_TaskSetUnits(task1, 1, 1);
        // The shell expands both variables from the environment the task got at submit, giving
        // "/opt/mpi 4242".
        Module1.wlm_TaskSetParamList(task2, S("$MPI_ROOT $MPI_WLM_SOCKET_PORT > env.txt"));
        Module1.wlm_TaskSetWrkDir(task2, S(second));
        Module1.wlm_TaskSetSocketPort(task2, 4242);

        Assert.Equal(Success, Module1.wlm_JobSubmit(job));
        int id = Module1.wlm_GetJobID(job);
        // Finished is expected because both commands exit with status 0.
        Assert.Equal((int)JobState.Finished, WaitForEnd(id));
        int status;
        Module1.wlm_JobGetStatus(job, &status, 1);
        Assert.Equal((int)JobState.Finished, status);
        Assert.Equal((int)TaskState.Finished, Module1.wlm_ClusGetTaskStatus(id, 1));
        Assert.Equal((int)TaskState.Finished, Module1.wlm_ClusGetTaskStatus(id, 2));
        Assert.Equal("from stdin\n", File.ReadAllText(Path.Combine(first, "copy.txt")));
        Assert.Equal("/opt/mpi 4242\n", File.ReadAllText(Path.Combine(second, "env.txt")));
        Assert.Equal(1, Module1.wlm_GetJobNodeCount(job));
        // With CCP_SCHEDULER unset, the cluster name is localhost.
        Assert.Equal("localhost", new string(Module1.wlm_GetClusterName(job)));

        // A second Scheduler sees the job because the stub keeps jobs in a static list, which lets
        // the test check exactly what was passed to the scheduler API.
        IScheduler scheduler = new Scheduler();
        scheduler.Connect("localhost");
        ISchedulerJob submitted = scheduler.OpenJob(id);
        Assert.Equal(("two tasks", "project", "profile"), (submitted.Name, submitted.Project, submitted.JobTemplate));
        // A total time of 5 is stored as a Runtime of 300.
        Assert.Equal((JobPriority.Highest, 300, JobUnitType.Core), (submitted.Priority, submitted.Runtime, submitted.UnitType));
        Assert.Equal((2, 2), (submitted.MinimumNumberOfCores, submitted.MaximumNumberOfCores));
        Assert.Equal(Environment.MachineName, submitted.AllocatedNodes[0]);
        ISchedulerTask task = submitted.OpenTask(scheduler.CreateTaskId(1));
        // The command and parameters are joined with one space, and the stdin path stays relative.
        Assert.Equal(("cat > copy.txt", first, "input.txt"), (task.CommandLine, task.WorkDirectory, task.StdInFilePath));
        Assert.Equal(1, task.MinimumNumberOfCores);
        Module1.wlm_JobFreeState(&job);
    }

    [Fact]
    public void BadJobsAndSavedJobsAreNotSubmitted()
    {
        void* empty = NewJob();
        void* noCommand = NewJob();
        AddTask(noCommand, "true");
        AddTask(noCommand, null);
        void* saved = NewJob();
        AddTask(saved, "true");
        Module1.wlm_JobSetSave(saved, 1);

        // A job with no tasks, or with any task lacking a command, makes submit return a negative
        // code.
        Assert.True(Module1.wlm_JobSubmit(empty) < 0);
        Assert.True(Module1.wlm_JobSubmit(noCommand) < 0);
        // A job with the save flag set returns Success, yet like the two rejected jobs it has job
        // id 0; the zero sum is read as all three ids being 0.
        Assert.Equal(Success, Module1.wlm_JobSubmit(saved));
        Assert.Equal(0, Module1.wlm_GetJobID(empty) + Module1.wlm_GetJobID(noCommand) + Module1.wlm_GetJobID(saved));
        Module1.wlm_JobFreeState(&empty);
        Module1.wlm_JobFreeState(&noCommand);
        Module1.wlm_JobFreeState(&saved);
    }

    [Fact]
    public void KilledJobsAndTasksEndCanceled()
    {
        void* job = NewJob();
        AddTask(job, "sleep 30");
        AddTask(job, "sleep 30");
        Module1.wlm_JobSetWait(job, 1);
        Assert.Equal(Success, Module1.wlm_JobSubmit(job));
        int id = Module1.wlm_GetJobID(job);
        // With the wait flag set, submit returns after the tasks have been started, so both sleep
        // 30 commands are still running.
        Assert.Equal((int)JobState.Running, Module1.wlm_ClusGetJobStatus(id));

        // Killing task 2 cancels only that task, and task 1 keeps running.
        Assert.Equal(Success, Module1.wlm_ClusKillTask(id, 2));
        Assert.Equal((int)TaskState.Canceled, Module1.wlm_ClusGetTaskStatus(id, 2));
        Assert.Equal((int)TaskState.Running, Module1.wlm_ClusGetTaskStatus(id, 1));
        // Killing the job cancels the remaining task, so the job reads Canceled and the test does
        // not wait the full 30 seconds.
        Assert.Equal(Success, Module1.wlm_ClusKillJob(id));
        Assert.Equal((int)JobState.Canceled, Module1.wlm_ClusGetJobStatus(id));
        Assert.Equal((int)TaskState.Canceled, Module1.wlm_ClusGetTaskStatus(id, 1));
        Module1.wlm_JobFreeState(&job);
    }

    [Fact]
    public void SchedulerFailuresGiveNegativeCodes()
    {
        // Job 99999 was never submitted, so its status query and both kills fail.
        Assert.True(Module1.wlm_ClusGetJobStatus(99999) < 0);
        Assert.True(Module1.wlm_ClusKillJob(99999) < 0);
        Assert.True(Module1.wlm_ClusKillTask(99999, 1) < 0);
        // Any name other than this machine is not a node.
        Assert.True(Module1.wlm_ClusQueryNumCores(S("no-such-node")) < 0);

        void* job = NewJob();
        AddTask(job, "true");
        // The variable goes into the native environment, where getenv reads it. An unknown head
        // node makes the connection throw, so the submit and even the status of job 1 fail; the
        // finally unsets the variable again for later tests.
        SetNativeEnv("CCP_SCHEDULER", "no-such-head-node", 1);
        try
        {
            Assert.True(Module1.wlm_JobSubmit(job) < 0);
            Assert.True(Module1.wlm_ClusGetTaskStatus(1, 1) < 0);
        }
        finally
        {
            UnsetNativeEnv("CCP_SCHEDULER");
        }
        Module1.wlm_JobFreeState(&job);
    }

    [Fact]
    public void NodeReportsCoresAndSockets()
    {
        sbyte* node = S(Environment.MachineName);
        int cores = Module1.wlm_ClusQueryNumCores(node);
        int sockets = Module1.wlm_ClusQueryNumSockets(node);
        Assert.Equal(Environment.ProcessorCount, cores);
        Assert.True(sockets >= 1);
        // Cores per socket is checked against the same integer division the library uses.
        Assert.Equal(cores / sockets, Module1.wlm_ClusQueryNumCoresPerSocket(node));
    }

    [Fact]
    public void BytesCrossALoopbackConnection()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(listener.LocalEndPoint);
        using Socket server = listener.Accept();

        byte[] message = "hello"u8.ToArray();
        byte[] received = new byte[16];
        int count;
        fixed (byte* send = message)
        fixed (byte* receive = received)
        {
            // Both calls return 1 on success, and the receive reports the number of bytes read
            // through the count pointer.
            Assert.Equal(1, Module1.srvSendBytes((uint)server.Handle, (sbyte*)send, message.Length));
            Assert.Equal(1, Module1.srvReceiveBytes((uint)client.Handle, (sbyte*)receive, message.Length, &count));
            Assert.Equal(message.Length, count);
            Assert.Equal(message, received[..count]);

            // After 3 bytes and a shutdown, a receive asking for 16 bytes still returns 1, with a
            // count of 3, so a closed peer ends the read short rather than making it fail.
            Module1.srvSendBytes((uint)server.Handle, (sbyte*)send, 3);
            server.Shutdown(SocketShutdown.Both);
            Assert.Equal(1, Module1.srvReceiveBytes((uint)client.Handle, (sbyte*)receive, received.Length, &count));
            Assert.Equal(3, count);
        }
        Assert.Equal(1, Module1.srvTermSock());
    }

    [Fact]
    public void RemoteServiceCommandsFallIntoTheirClasses()
    {
        // Commands 0 to 14 each fall into at most one class: messages for 2, 3, 4 and 12, process
        // ids for 1 and 13, I/O for 5 to 11; 0 and 14 belong to none.
        for (int cmd = 0; cmd <= 14; cmd++)
        {
            Assert.Equal(cmd is 2 or 3 or 4 or 12 ? 1 : 0, Module1.RecvBackMsg(cmd));
            Assert.Equal(cmd is 1 or 13 ? 1 : 0, Module1.RecvBackPID(cmd));
            Assert.Equal(cmd >= 5 && cmd <= 11 ? 1 : 0, Module1.ReadIO(cmd));
        }
    }

    [Fact]
    public void EnvironmentFlagsReadTheNativeEnvironment()
    {
        sbyte* name = S("WLM_TEST_FLAG");
        // While the flag is unset, the default passed in is returned; once it is set, "0" reads
        // false and "1" reads true whatever the default.
        UnsetNativeEnv("WLM_TEST_FLAG");
        Assert.True(Module1.HPC_GETENVBOOL(name, true));
        Assert.False(Module1.HPC_GETENVBOOL(name, false));
        SetNativeEnv("WLM_TEST_FLAG", "0", 1);
        Assert.False(Module1.HPC_GETENVBOOL(name, true));
        SetNativeEnv("WLM_TEST_FLAG", "1", 1);
        Assert.True(Module1.HPC_GETENVBOOL(name, false));
        UnsetNativeEnv("WLM_TEST_FLAG");
    }

    [Fact]
    public void LoginInfoAndSecurityPackageHoldPointerSizedSlots()
    {
        sbyte* name = S("user");
        // The slots hold copies of the strings rather than the pointers passed in, as the first
        // slot's differing from name shows.
        IntPtr* info = (IntPtr*)Module1.AllocLoginInfo(name, S("secret"), S("domain"));
        Assert.NotEqual((IntPtr)name, info[0]);
        Assert.Equal(("user", "secret", "domain"), (Marshal.PtrToStringUTF8(info[0]), Marshal.PtrToStringUTF8(info[1]), Marshal.PtrToStringUTF8(info[2])));

        // Slots of the 32-bit layout: flags at 0 and 4, handles at 8 and 16, the handle at 36.
        IntPtr* package = stackalloc IntPtr[10];
        // Every slot starts at -1, so the check that slot 9, the handle, is 0 shows InitSecPackage
        // cleared it.
        new Span<IntPtr>(package, 10).Fill(-1);
        Module1.InitSecPackage((_wlm_auth_package*)package);
        Assert.Equal(IntPtr.Zero, package[9]);
        // Opened read-only and put in the handle slot, so that DeleteSecPackage has a real
        // descriptor to close.
        int fd = OpenFile("/dev/null", 0);
        package[0] = 1;
        package[1] = 1;
        package[9] = fd;
        Module1.DeleteSecPackage((_wlm_auth_package*)package);
        // Delete resets both flag slots to 0.
        Assert.Equal((0, 0), ((int)package[0], (int)package[1]));
        // fcntl command 1 is F_GETFD, and -1 means the descriptor is no longer open.
        Assert.Equal(-1, Fcntl(fd, 1));
    }
}
