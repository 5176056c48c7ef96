/*
 * Keeps workload-manager job and task descriptions in unmanaged memory from malloc, and reads and
 * writes each field by a byte offset scaled to the pointer size. wlm_JobInitState creates a zeroed
 * job block, wlm_TaskInitState adds task blocks to the job's linked task list, and the setters
 * copy caller strings into fresh heap buffers. wlm_JobSubmit validates the job and marks it
 * submitted; it hands the job to the scheduler unless the save flag is 1. wlm_JobFreeState
 * releases all strings, tasks and the shared static clusterName. Also holds socket send and
 * receive loops, SSPI package teardown, and small classifiers of numeric command codes.
 */
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// Return codes of the entry points. Zero is success and every failure is negative, which is
    /// why wlm_JobSubmit tests results with "&lt; 0".
    /// </summary>
    private const int Success = 0;
    private const int NotSupported = -2;
    private const int OutOfMemory = -10;
    private const int InvalidJob = -3;
    private const int SchedulerError = -4;
    /// <summary>
    /// The -1 that Winsock calls return on failure; send, recv and WSACleanup results are compared
    /// with it.
    /// </summary>
    private const int SOCKET_ERROR = -1;

    /// <summary>
    /// Values kept at JobStateOffset. wlm_JobInitState writes Pending and wlm_JobSubmit writes
    /// Submitted. wlm_JobGetStatus asks the scheduler again only while the job is in one of these
    /// two states.
    /// </summary>
    private const int JobStatePending = 1;
    private const int JobStateSubmitted = 2;

    /// <summary>
    /// Byte offsets into a job block, laid out for 4-byte slots. Every access goes through IntAt or
    /// PtrAt, which rescale them, so new fields must keep to multiples of 4 and stay below
    /// JobStateSize.
    /// </summary>
    private const int JobIdOffset = 4;
    private const int JobStateOffset = 8;
    private const int JobSaveOffset = 12;
    private const int JobWaitOffset = 16;
    private const int JobMpiRootOffset = 24;
    private const int JobNodeCountOffset = 28;
    private const int JobNodeListOffset = 32;
    private const int JobAuxString1Offset = 36;
    private const int JobAuxString2Offset = 40;
    private const int JobUnitTypeOffset = 44;
    private const int JobMinUnitsOffset = 48;
    private const int JobMaxUnitsOffset = 52;
    private const int JobExclusiveOffset = 56;
    private const int JobNameOffset = 60;
    private const int JobTemplateOffset = 64;
    private const int JobProjectNameOffset = 68;
    private const int JobProfileOffset = 72;
    private const int JobPriorityOffset = 76;
    private const int JobTotalTimeOffset = 80;
    private const int JobStatusOffset = 84;
    private const int JobResourceCountOffset = 88;
    private const int JobResourceListOffset = 92;
    private const int JobTaskListOffset = 96;
    /// <summary>
    /// Size of the job block before scaling: 100 bytes in a 32-bit process and 200 in a 64-bit one,
    /// once AllocZeroed has scaled it.
    /// </summary>
    private const int JobStateSize = 100;

    /// <summary>
    /// A task list node has two slots: the task pointer at offset 0 and the next node at offset 4.
    /// wlm_JobFreeState relies on slot 0 being the task pointer.
    /// </summary>
    private const int TaskListNextOffset = 4;
    private const int TaskListNodeSize = 8;

    /// <summary>
    /// Byte offsets into a task block, scaled the same way as the job offsets. TaskStateSize is the
    /// unscaled block size passed to AllocZeroed.
    /// </summary>
    private const int TaskIdOffset = 4;
    private const int TaskAuxString1Offset = 12;
    private const int TaskAuxString2Offset = 16;
    private const int TaskCommandOffset = 20;
    private const int TaskParamsOffset = 24;
    private const int TaskAuxString3Offset = 28;
    private const int TaskStdInOffset = 32;
    private const int TaskAuxString4Offset = 36;
    private const int TaskWorkDirOffset = 40;
    private const int TaskNameOffset = 44;
    private const int TaskMinUnitsOffset = 48;
    private const int TaskMaxUnitsOffset = 52;
    private const int TaskSocketPortOffset = 60;
    private const int TaskEnvListOffset = 64;
    private const int TaskResourceCountOffset = 68;
    private const int TaskResourceListOffset = 72;
    private const int TaskStateSize = 76;

    /// <summary>
    /// Each environment entry links to the next one through the slot at this offset, and
    /// wlm_TaskFreeState follows that chain.
    /// </summary>
    private const int TaskEnvNextOffset = 8;

    /// <summary>
    /// A login record holds three pointer slots: name, password and domain. Each slot points to a
    /// copy made by _strdup.
    /// </summary>
    private const int LoginNameOffset = 0;
    private const int LoginPasswordOffset = 4;
    private const int LoginDomainOffset = 8;
    private const int LoginInfoSize = 12;

    /// <summary>
    /// In the auth package layout, each SSPI handle takes 8 bytes in the 32-bit layout: credentials
    /// at 8 to 16 and context at 16 to 24. The two flags say which of those handles
    /// DeleteSecPackage must release.
    /// </summary>
    private const int AuthHaveCredentialsOffset = 0;
    private const int AuthHaveContextOffset = 4;
    private const int AuthCredentialsHandleOffset = 8;
    private const int AuthContextHandleOffset = 16;
    private const int AuthReserved1Offset = 24;
    private const int AuthReserved2Offset = 28;
    private const int AuthHandleOffset = 36;

    /// <summary>
    /// The C runtime imports below use the cdecl convention, as the runtime's exported functions
    /// require. Strings go in and out as null-terminated sbyte pointers.
    /// </summary>
    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* getenv(sbyte* name);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* strdup(sbyte* source);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* _strdup(sbyte* source);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* malloc(uint size);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(void* memory);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int atoi(sbyte* text);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strncpy_s(sbyte* destination, uint destinationSize, sbyte* source, uint count);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcat_s(sbyte* destination, uint destinationSize, sbyte* source);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcpy_s(sbyte* destination, uint destinationSize, sbyte* source);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strncat_s(sbyte* destination, uint destinationSize, sbyte* source, uint count);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strncmp(sbyte* first, sbyte* second, uint count);

    [DllImport("msvcr100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _itoa_s(int value, sbyte* buffer, uint bufferSize, int radix);

    /// <summary>
    /// kernel32 imports use StdCall, the Win32 API convention.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WideCharToMultiByte(uint codePage, uint flags, char* wideText, int wideLength, sbyte* multiByteText, int multiByteLength, sbyte* defaultChar, int* usedDefaultChar);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CloseHandle(void* handle);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetLastError();

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);

    /// <summary>
    /// SSPI imports from secur32 that work on _SecHandle and _SecBufferDesc structures in caller
    /// memory.
    /// </summary>
    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int QuerySecurityPackageInfoA(sbyte* packageName, _SecPkgInfoA** packageInfo);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int FreeContextBuffer(void* buffer);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int EncryptMessage(_SecHandle* context, uint qualityOfProtection, _SecBufferDesc* message, uint sequenceNumber);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int InitializeSecurityContextA(_SecHandle* credentials, _SecHandle* context, sbyte* targetName, uint contextRequirements, uint reserved1, uint targetDataRepresentation, _SecBufferDesc* input, uint reserved2, _SecHandle* newContext, _SecBufferDesc* output, uint* contextAttributes, _LARGE_INTEGER* expiry);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int FreeCredentialsHandle(_SecHandle* credentials);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CompleteAuthToken(_SecHandle* context, _SecBufferDesc* token);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int DecryptMessage(_SecHandle* context, _SecBufferDesc* message, uint sequenceNumber, uint* qualityOfProtection);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int AcceptSecurityContext(_SecHandle* credentials, _SecHandle* context, _SecBufferDesc* input, uint contextRequirements, uint targetDataRepresentation, _SecHandle* newContext, _SecBufferDesc* output, uint* contextAttributes, _LARGE_INTEGER* expiry);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int DeleteSecurityContext(_SecHandle* context);

    [DllImport("secur32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int QueryContextAttributesA(_SecHandle* context, uint attribute, void* buffer);

    /// <summary>
    /// Winsock imports. Sockets are passed as uint handles, and failures are reported as
    /// SOCKET_ERROR.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WSAStartup(ushort versionRequested, WSAData* data);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int WSACleanup();

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int WSAGetLastError();

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint socket(int addressFamily, int type, int protocol);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int connect(uint s, sockaddr* name, int nameLength);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int select(int nfds, fd_set* readSet, fd_set* writeSet, fd_set* exceptSet, timeval* timeout);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int send(uint s, sbyte* buffer, int length, int flags);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int recv(uint s, sbyte* buffer, int length, int flags);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int closesocket(uint s);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ushort htons(ushort hostShort);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint inet_addr(sbyte* address);

    [DllImport("ws2_32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe hostent* gethostbyname(sbyte* name);

    // The offsets are those of a 32-bit process: every 4-byte slot takes a pointer's size here.
    private static unsafe int Scaled(int offset)
    {
        // Multiplies before dividing so no precision is lost. For example, offset 36 stays 36 when
        // pointers are 4 bytes and becomes 36 * 8 / 4 = 72 when they are 8 bytes.
        return offset * sizeof(void*) / 4;
    }

    private static unsafe int* IntAt(void* structure, int offset)
    {
        // Only the first 4 bytes of the scaled slot are read or written as an int, even when the
        // slot is 8 bytes wide.
        return (int*)((byte*)structure + Scaled(offset));
    }

    private static unsafe void** PtrAt(void* structure, int offset)
    {
        // Returns the address of the pointer slot, so callers can both read the stored pointer and
        // replace it.
        return (void**)((byte*)structure + Scaled(offset));
    }

    private static unsafe void* AllocZeroed(int size)
    {
        // The size is scaled like the offsets, so the block is wide enough for the scaled last
        // field. Zero-filling leaves every pointer null and every count zero, and the free
        // routines depend on that.
        void* memory = malloc((uint)Scaled(size));
        if (memory != null)
        {
            NativeMemory.Clear(memory, (nuint)Scaled(size));
        }
        return memory;
    }

    private static unsafe void FreeAndClear(void* structure, int offset)
    {
        // Setting the slot to null after free means a second call on the same field frees nothing.
        void** field = PtrAt(structure, offset);
        if (*field != null)
        {
            free(*field);
            *field = null;
        }
    }

    /// <summary>
    /// A null value leaves the field as it was and counts as success. Otherwise the string is
    /// copied into a new malloc buffer whose address goes into the slot.
    /// </summary>
    private static unsafe int CopyStringInto(void* structure, int offset, sbyte* value)
    {
        if (value == null)
        {
            return Success;
        }

        // Counts the bytes up to the terminator, which is not included. For "ab", length is 2.
        uint length = 0;
        while (value[length] != 0)
        {
            length++;
        }

        // The slot is written before the null check, so after an allocation failure the field
        // reads as null and OutOfMemory is returned.
        sbyte* copy = (sbyte*)malloc(length + 1);
        *PtrAt(structure, offset) = copy;
        if (copy == null)
        {
            return OutOfMemory;
        }

        // The bound "i <= length" also copies the terminator. For "ab" that is three bytes into a
        // three-byte buffer.
        for (uint i = 0; i <= length; i++)
        {
            copy[i] = value[i];
        }
        return Success;
    }

    /// <summary>
    /// *jst is written even when allocation fails, so the caller sees null together with
    /// OutOfMemory.
    /// </summary>
    internal static unsafe int wlm_JobInitState(void** jst)
    {
        void* job = AllocZeroed(JobStateSize);
        *jst = job;
        if (job == null)
        {
            return OutOfMemory;
        }
        *IntAt(job, JobStateOffset) = JobStatePending;
        return Success;
    }

    /// <summary>
    /// Expects *jst to point to a job from wlm_JobInitState. Node and resource lists are released
    /// only when their counts are positive, so a job that was never filled in skips those calls.
    /// </summary>
    internal static unsafe int wlm_JobFreeState(void** jst)
    {
        void* job = *jst;
        if (*IntAt(job, JobNodeCountOffset) > 0)
        {
            FreeJobNodes((wlm_hpc_job_s*)job);
        }
        if (*IntAt(job, JobResourceCountOffset) > 0)
        {
            FreeJobResources((wlm_hpc_job_s*)job);
        }

        FreeAndClear(job, JobMpiRootOffset);
        FreeAndClear(job, JobAuxString1Offset);
        FreeAndClear(job, JobAuxString2Offset);
        FreeAndClear(job, JobNameOffset);
        FreeAndClear(job, JobTemplateOffset);
        FreeAndClear(job, JobProjectNameOffset);
        FreeAndClear(job, JobProfileOffset);

        // Each node is passed as the void** that wlm_TaskFreeState expects, because slot 0 of the
        // node holds the task pointer. That call frees the task and writes null into the node's
        // slot 0. The next link is read before the call.
        void* node = *PtrAt(job, JobTaskListOffset);
        while (node != null)
        {
            void* next = *PtrAt(node, TaskListNextOffset);
            wlm_TaskFreeState((void**)node);
            node = next;
        }

        // After the job, the static clusterName is also freed and set to null. Any pointer
        // obtained earlier from wlm_GetClusterName is no longer valid.
        free(job);
        *jst = null;
        free(clusterName);
        clusterName = null;
        return Success;
    }

    /// <summary>
    /// Allocates the task and its list node together. If either allocation fails, both are freed
    /// (free of null does nothing) and the job's list is left unchanged.
    /// </summary>
    internal static unsafe int wlm_TaskInitState(void* jst, void** tst)
    {
        void* task = AllocZeroed(TaskStateSize);
        void* node = AllocZeroed(TaskListNodeSize);
        if (task == null || node == null)
        {
            free(task);
            free(node);
            return OutOfMemory;
        }

        // Walks to the null link at the tail, counting as it goes, so IDs are 1-based positions in
        // the list. With two tasks already listed, the new task gets ID 3, and the new node is
        // linked in at the tail.
        int taskId = 1;
        void** last = PtrAt(jst, JobTaskListOffset);
        while (*last != null)
        {
            last = PtrAt(*last, TaskListNextOffset);
            taskId++;
        }
        *IntAt(task, TaskIdOffset) = taskId;
        *PtrAt(node, 0) = task;
        *last = node;
        *tst = task;
        return Success;
    }

    /// <summary>
    /// Frees the task's resources when the count is positive, then each string field, then the
    /// environment chain, and finally the block itself. *task_st is set to null so the caller's
    /// reference is cleared.
    /// </summary>
    internal static unsafe int wlm_TaskFreeState(void** task_st)
    {
        void* task = *task_st;
        if (*IntAt(task, TaskResourceCountOffset) > 0)
        {
            FreeTaskResources((wlm_hpc_task_s*)task);
        }

        FreeAndClear(task, TaskAuxString1Offset);
        FreeAndClear(task, TaskAuxString2Offset);
        FreeAndClear(task, TaskCommandOffset);
        FreeAndClear(task, TaskParamsOffset);
        FreeAndClear(task, TaskAuxString3Offset);
        FreeAndClear(task, TaskAuxString4Offset);
        FreeAndClear(task, TaskStdInOffset);
        FreeAndClear(task, TaskWorkDirOffset);
        FreeAndClear(task, TaskNameOffset);

        // The environment entries form a singly linked chain. Each entry's next link is read
        // before the entry is freed, and the list head is set to null afterwards.
        void* env = *PtrAt(task, TaskEnvListOffset);
        if (env != null)
        {
            do
            {
                void* current = env;
                env = *PtrAt(env, TaskEnvNextOffset);
                free(current);
            } while (env != null);
            *PtrAt(task, TaskEnvListOffset) = null;
        }

        free(task);
        *task_st = null;
        return Success;
    }

    /// <summary>
    /// Only node, socket and core units are stored. Any other value returns NotSupported and leaves
    /// the field unchanged.
    /// </summary>
    internal static unsafe int wlm_JobSetUnitType(void* jst, wlm_Unit_t unit)
    {
        switch (unit)
        {
            case wlm_Unit_t.WLM_UNIT_NODE:
            case wlm_Unit_t.WLM_UNIT_SOCKET:
            case wlm_Unit_t.WLM_UNIT_CORE:
                *IntAt(jst, JobUnitTypeOffset) = (int)unit;
                return Success;
        }
        return NotSupported;
    }

    /// <summary>
    /// Only a fixed count is accepted: (4, 4) stores both values, while (2, 4) returns NotSupported
    /// and writes nothing.
    /// </summary>
    internal static unsafe int wlm_JobSetNumUnits(void* jst, int minUnits, int maxUnits)
    {
        if (minUnits != maxUnits)
        {
            return NotSupported;
        }
        *IntAt(jst, JobMinUnitsOffset) = minUnits;
        *IntAt(jst, JobMaxUnitsOffset) = maxUnits;
        return Success;
    }

    internal static unsafe int wlm_JobSetExclusive(void* jst, int exclusive)
    {
        *IntAt(jst, JobExclusiveOffset) = exclusive;
        return Success;
    }

    /// <summary>
    /// A null name is a no-op that returns Success. Otherwise the string is copied by
    /// CopyStringInto.
    /// </summary>
    internal static unsafe int wlm_JobSetJobName(void* jst, sbyte* name)
    {
        return CopyStringInto(jst, JobNameOffset, name);
    }

    internal static unsafe int wlm_JobSetProjectName(void* jst, sbyte* projname)
    {
        return CopyStringInto(jst, JobProjectNameOffset, projname);
    }

    /// <summary>
    /// The profile is treated as a null-terminated byte string and copied like the other text
    /// fields.
    /// </summary>
    internal static unsafe int wlm_JobSetProfile(void* jst, void* profile)
    {
        return CopyStringInto(jst, JobProfileOffset, (sbyte*)profile);
    }

    /// <summary>
    /// Frees any earlier template before copying the new one. A null template returns before that,
    /// so an existing template is kept.
    /// </summary>
    internal static unsafe int wlm_JobSetTemplate(void* jst, sbyte* tplate)
    {
        if (tplate == null)
        {
            return Success;
        }
        void* previous = *PtrAt(jst, JobTemplateOffset);
        if (previous != null)
        {
            free(previous);
        }
        return CopyStringInto(jst, JobTemplateOffset, tplate);
    }

    internal static unsafe int wlm_JobSetPriority(void* jst, wlm_JobPriority_t jp)
    {
        *IntAt(jst, JobPriorityOffset) = (int)jp;
        return Success;
    }

    internal static unsafe int wlm_JobSetQueue(void* jst, sbyte* queue)
    {
        return NotSupported;
    }

    internal static unsafe int wlm_JobSetTotalTime(void* jst, int minutes)
    {
        *IntAt(jst, JobTotalTimeOffset) = minutes;
        return Success;
    }

    internal static unsafe int wlm_JobSetSendMail(void* jst, sbyte* email_list)
    {
        return NotSupported;
    }

    internal static unsafe int wlm_JobSetPreProcessTask(void* jst, sbyte* precmd)
    {
        return NotSupported;
    }

    internal static unsafe int wlm_JobSetPostProcessTask(void* jst, sbyte* postcmd)
    {
        return NotSupported;
    }

    /// <summary>
    /// Reads back the raw int stored by wlm_JobSetUnitType. On a fresh job this is 0, from the
    /// zero-filled block.
    /// </summary>
    internal static unsafe int wlm_JobGetUnitType(void* jst, wlm_Unit_t* unit)
    {
        *unit = (wlm_Unit_t)(*IntAt(jst, JobUnitTypeOffset));
        return Success;
    }

    internal static unsafe int wlm_JobGetNumUnits(void* jst, int* minUnits, int* maxUnits)
    {
        *minUnits = *IntAt(jst, JobMinUnitsOffset);
        *maxUnits = *IntAt(jst, JobMaxUnitsOffset);
        return Success;
    }

    /// <summary>
    /// Returns Success without writing to *nodes.
    /// </summary>
    internal static unsafe int wlm_JobGetNodeList(void* jst, sbyte** nodes)
    {
        return Success;
    }

    internal static unsafe int wlm_JobGetExclusive(void* jst, int* exclusive)
    {
        *exclusive = *IntAt(jst, JobExclusiveOffset);
        return Success;
    }

    /// <summary>
    /// When update is nonzero and the job is Pending or Submitted, asks wlm_hpc_job_status for the
    /// job ID's status and caches it at JobStatusOffset. In every other case the cached value is
    /// returned as it is.
    /// </summary>
    internal static unsafe int wlm_JobGetStatus(void* jst, int* status, int update)
    {
        if (update != 0)
        {
            int state = *IntAt(jst, JobStateOffset);
            if (state == JobStatePending || state == JobStateSubmitted)
            {
                *IntAt(jst, JobStatusOffset) = wlm_hpc_job_status(*IntAt(jst, JobIdOffset));
            }
        }
        *status = *IntAt(jst, JobStatusOffset);
        return Success;
    }

    internal static unsafe int wlm_GetJobNodeCount(void* jst)
    {
        return *IntAt(jst, JobNodeCountOffset);
    }

    internal static unsafe int wlm_GetJobID(void* jst)
    {
        return *IntAt(jst, JobIdOffset);
    }

    /// <summary>
    /// Returns the shared static clusterName no matter which job is passed in.
    /// </summary>
    internal static unsafe sbyte* wlm_GetClusterName(void* jst)
    {
        return clusterName;
    }

    /// <summary>
    /// A negative result from ValidateJob returns before any state changes. After that the job is
    /// marked Submitted before the save check. A save flag of 1 skips wlm_hpc_submit_job. If
    /// submission fails, its negative code is returned, but the state stays Submitted.
    /// </summary>
    internal static unsafe int wlm_JobSubmit(void* job_st)
    {
        int result = ValidateJob((wlm_hpc_job_s*)job_st);
        if (result < 0)
        {
            return result;
        }
        *IntAt(job_st, JobStateOffset) = JobStateSubmitted;
        if (*IntAt(job_st, JobSaveOffset) != 1)
        {
            result = wlm_hpc_submit_job((wlm_hpc_job_s*)job_st);
            if (result < 0)
            {
                return result;
            }
        }
        return Success;
    }

    internal static unsafe int wlm_JobKillTask(void* job_st, int task_id)
    {
        return NotSupported;
    }

    internal static unsafe int wlm_JobKillJob(void* job_st)
    {
        return NotSupported;
    }

    internal static unsafe int wlm_TaskSetCommand(void* tst, sbyte* cmd)
    {
        return CopyStringInto(tst, TaskCommandOffset, cmd);
    }

    internal static unsafe int wlm_TaskSetParamList(void* tst, sbyte* @params)
    {
        return CopyStringInto(tst, TaskParamsOffset, @params);
    }

    /// <summary>
    /// Same fixed-count rule as wlm_JobSetNumUnits: minimum and maximum must be equal.
    /// </summary>
    internal static unsafe int wlm_TaskSetUnits(void* tst, int MinUnits, int MaxUnits)
    {
        if (MinUnits != MaxUnits)
        {
            return NotSupported;
        }
        *IntAt(tst, TaskMinUnitsOffset) = MinUnits;
        *IntAt(tst, TaskMaxUnitsOffset) = MaxUnits;
        return Success;
    }

    internal static unsafe int wlm_TaskSetStdIn(void* tst, sbyte* sin)
    {
        return CopyStringInto(tst, TaskStdInOffset, sin);
    }

    internal static unsafe int wlm_TaskSetWrkDir(void* tst, sbyte* wrkdir)
    {
        return CopyStringInto(tst, TaskWorkDirOffset, wrkdir);
    }

    /// <summary>
    /// Copies with strdup rather than CopyStringInto. A null name still returns Success and leaves
    /// the field as it was. OutOfMemory means the stored pointer is null.
    /// </summary>
    internal static unsafe int wlm_TaskSetTaskName(void* tst, sbyte* name)
    {
        if (name == null)
        {
            return Success;
        }
        sbyte* copy = strdup(name);
        *PtrAt(tst, TaskNameOffset) = copy;
        return copy != null ? Success : OutOfMemory;
    }

    /// <summary>
    /// These cluster queries forward directly to the wlm_hpc_ routines and return their results
    /// unchanged.
    /// </summary>
    internal static unsafe int wlm_ClusQueryNumCores(sbyte* node)
    {
        return wlm_hpc_query_num_cores(node);
    }

    internal static unsafe int wlm_ClusQueryNumSockets(sbyte* node)
    {
        return wlm_hpc_query_num_sockets(node);
    }

    internal static unsafe int wlm_ClusQueryNumCoresPerSocket(sbyte* node)
    {
        return wlm_hpc_query_num_cores_per_socket(node);
    }

    internal static int wlm_ClusKillTask(int job_id, int tsk_id)
    {
        return wlm_hpc_kill_task(job_id, tsk_id);
    }

    internal static int wlm_ClusKillJob(int job_id)
    {
        return wlm_hpc_kill_job(job_id);
    }

    internal static int wlm_ClusGetJobStatus(int jobID)
    {
        return wlm_hpc_job_status(jobID);
    }

    internal static int wlm_ClusGetTaskStatus(int jobID, int taskID)
    {
        return wlm_hpc_task_status(jobID, taskID);
    }

    internal static int wlm_RelVers()
    {
        return 151061506;
    }

    /// <summary>
    /// Always reports 0.
    /// </summary>
    internal static unsafe int wlm_JobHavePasswd(void* jst)
    {
        return 0;
    }

    internal static unsafe int wlm_JobSetAuthenticationParams(void* jst, sbyte* username, sbyte* domain, sbyte* passwd, sbyte* secpackage, sbyte* token, int fl_nopass)
    {
        return NotSupported;
    }

    /// <summary>
    /// A null argument sets the slot to null. Otherwise the slot gets the strdup copy. Success is
    /// returned in both cases.
    /// </summary>
    internal static unsafe int wlm_JobSetMPIRoot(void* jst, sbyte* mpiroot)
    {
        if (mpiroot == null)
        {
            *PtrAt(jst, JobMpiRootOffset) = null;
            return Success;
        }
        *PtrAt(jst, JobMpiRootOffset) = strdup(mpiroot);
        return Success;
    }

    internal static unsafe int wlm_TaskGetID(void* tst)
    {
        return *IntAt(tst, TaskIdOffset);
    }

    /// <summary>
    /// The 16-bit port is widened into the int slot, so any value from 0 to 65535 fits.
    /// </summary>
    internal static unsafe int wlm_TaskSetSocketPort(void* tst, ushort port)
    {
        *IntAt(tst, TaskSocketPortOffset) = port;
        return Success;
    }

    /// <summary>
    /// Stores 1 for any nonzero argument, so a value of 5 becomes 1. This matches the "!= 1" test
    /// in wlm_JobSubmit.
    /// </summary>
    internal static unsafe int wlm_JobSetSave(void* jst, int save)
    {
        *IntAt(jst, JobSaveOffset) = save != 0 ? 1 : 0;
        return Success;
    }

    /// <summary>
    /// Stores 1 whatever the wait argument is.
    /// </summary>
    internal static unsafe int wlm_JobSetWait(void* jst, int wait)
    {
        *IntAt(jst, JobWaitOffset) = 1;
        return Success;
    }

    /// <summary>
    /// If the variable is unset, the default is returned. If it is set, the result is false only
    /// when its first character is '0': "0" and "01" give false, while "1" and "no" give true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HPC_GETENVBOOL(sbyte* env, [MarshalAs(UnmanagedType.U1)] bool defalt)
    {
        sbyte* value = getenv(env);
        if (value == null)
        {
            return defalt;
        }
        return *value != '0';
    }

    /// <summary>
    /// Clears the managed job cache: the ID is set to 0 and the cached job reference to null.
    /// </summary>
    internal static void wlm_hpc_clear_jobcache()
    {
        GlobalManaged._cachedJobID = 0;
        GlobalManaged._pJob = null;
    }

    /// <summary>
    /// This entry point and the ones that follow it return -1 without taking any action.
    /// </summary>
    internal static int ccpjobenv()
    {
        return -1;
    }

    internal static int ccptaskenv()
    {
        return -1;
    }

    internal static int wlm_addCcpTask()
    {
        return -1;
    }

    internal static int wlm_getCcpNodeProcs()
    {
        return -1;
    }

    internal static int wlm_addCcpTaskToJobID()
    {
        return -1;
    }

    internal static int wlm_addEnvVarToTask()
    {
        return -1;
    }

    internal static int wlm_createCcpJob()
    {
        return -1;
    }

    internal static int wlm_freeccpjobenv()
    {
        return -1;
    }

    internal static int wlm_freeccptaskenv()
    {
        return -1;
    }

    internal static int wlm_getccpjobresources()
    {
        return -1;
    }

    internal static int wlm_getccptaskresources()
    {
        return -1;
    }

    internal static int wlm_jobStatus()
    {
        return -1;
    }

    internal static int wlm_killCcpTask()
    {
        return -1;
    }

    internal static int wlm_setTaskExclusive()
    {
        return -1;
    }

    internal static int wlm_submitCcpJob()
    {
        return -1;
    }

    internal static int wlm_taskStatus()
    {
        return -1;
    }

    internal static int wlm_taskFailed()
    {
        return -1;
    }

    /// <summary>
    /// Allocates three pointer slots (12 bytes scaled, so 24 in a 64-bit process). Each of the
    /// name, password and domain strings is copied with _strdup.
    /// </summary>
    internal static unsafe _wlm_login_info* AllocLoginInfo(sbyte* name, sbyte* pass, sbyte* domain)
    {
        _wlm_login_info* info = (_wlm_login_info*)malloc((uint)Scaled(LoginInfoSize));
        *PtrAt(info, LoginNameOffset) = _strdup(name);
        *PtrAt(info, LoginPasswordOffset) = _strdup(pass);
        *PtrAt(info, LoginDomainOffset) = _strdup(domain);
        return info;
    }

    /// <summary>
    /// Clears both flags, the two reserved ints and the handle slot. The credential and context
    /// handle bytes are not touched, because the flags already mark them as absent.
    /// </summary>
    internal static unsafe void InitSecPackage(_wlm_auth_package* cpak)
    {
        *IntAt(cpak, AuthHaveCredentialsOffset) = 0;
        *IntAt(cpak, AuthHaveContextOffset) = 0;
        *IntAt(cpak, AuthReserved1Offset) = 0;
        *IntAt(cpak, AuthReserved2Offset) = 0;
        *PtrAt(cpak, AuthHandleOffset) = null;
    }

    /// <summary>
    /// The context is deleted before the credentials it was made from. Each handle is passed by the
    /// address of its slot in the package. Resetting the flags afterwards means a repeated call
    /// makes no more SSPI calls.
    /// </summary>
    internal static unsafe void DeleteSecPackage(_wlm_auth_package* cpak)
    {
        if (*IntAt(cpak, AuthHaveContextOffset) != 0)
        {
            DeleteSecurityContext((_SecHandle*)PtrAt(cpak, AuthContextHandleOffset));
        }
        if (*IntAt(cpak, AuthHaveCredentialsOffset) != 0)
        {
            FreeCredentialsHandle((_SecHandle*)PtrAt(cpak, AuthCredentialsHandleOffset));
        }
        void* handle = *PtrAt(cpak, AuthHandleOffset);
        if (handle != null)
        {
            CloseHandle(handle);
        }
        *IntAt(cpak, AuthHaveCredentialsOffset) = 0;
        *IntAt(cpak, AuthHaveContextOffset) = 0;
    }

    internal static int srvTermSock()
    {
        // Returns 1 when WSACleanup succeeds and 0 when it returns SOCKET_ERROR.
        return WSACleanup() != SOCKET_ERROR ? 1 : 0;
    }

    /// <summary>
    /// Loops until the whole buffer is sent, because send may accept only part of it. For example,
    /// with 100 bytes where the first send takes 60, the next call sends the remaining 40. Returns
    /// 1 on success, 0 on the first SOCKET_ERROR, and 1 at once when szBuf is 0.
    /// </summary>
    internal static unsafe int srvSendBytes(uint s, sbyte* msgBuf, int szBuf)
    {
        sbyte* position = msgBuf;
        int remaining = szBuf;
        while (remaining != 0)
        {
            int sent = send(s, position, remaining, 0);
            if (sent == SOCKET_ERROR)
            {
                return 0;
            }
            position += sent;
            remaining -= sent;
        }
        return 1;
    }

    /// <summary>
    /// Reads until szBuf bytes have arrived or recv returns 0 because the peer closed the
    /// connection. For example, if 70 of 100 bytes arrive before the close, *totalBytesRead is 70
    /// and the result is 1. A SOCKET_ERROR returns 0 without writing *totalBytesRead.
    /// </summary>
    internal static unsafe int srvReceiveBytes(uint s, sbyte* msgBuf, int szBuf, int* totalBytesRead)
    {
        sbyte* position = msgBuf;
        int remaining = szBuf;
        while (remaining != 0)
        {
            int received = recv(s, position, remaining, 0);
            if (received == 0)
            {
                break;
            }
            if (received == SOCKET_ERROR)
            {
                return 0;
            }
            remaining -= received;
            position += received;
        }
        *totalBytesRead = szBuf - remaining;
        return 1;
    }

    internal static unsafe int ParseMPIRoot(sbyte* mpiroot)
    {
        // Returns 1 for any input.
        return 1;
    }

    /// <summary>
    /// Returns 1 for command codes 2, 3, 4 and 12, and 0 for all others.
    /// </summary>
    internal static int RecvBackMsg(int cmd)
    {
        switch (cmd)
        {
            case 2:
            case 3:
            case 4:
            case 12:
                return 1;
        }
        return 0;
    }

    /// <summary>
    /// Returns 1 for command codes 1 and 13 only. No code is shared with RecvBackMsg or ReadIO.
    /// </summary>
    internal static int RecvBackPID(int cmd)
    {
        switch (cmd)
        {
            case 1:
            case 13:
                return 1;
        }
        return 0;
    }

    /// <summary>
    /// Returns 1 for command codes 5 through 11. Together with the two classifiers above this
    /// covers 1 to 13, while 0 and codes above 13 match none of them.
    /// </summary>
    internal static int ReadIO(int cmd)
    {
        switch (cmd)
        {
            case 5:
            case 6:
            case 7:
            case 8:
            case 9:
            case 10:
            case 11:
                return 1;
        }
        return 0;
    }
}
