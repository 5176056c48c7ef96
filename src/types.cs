// Windows SDK structs that appear only in the DllImport signatures, and the library's own native
// structs, which the code reads through its offset constants: each is opaque here.
internal struct _SecHandle
{
}

internal struct _SecBufferDesc
{
}

internal struct _SecPkgInfoA
{
}

internal struct _LARGE_INTEGER
{
}

internal struct WSAData
{
}

internal struct sockaddr
{
}

internal struct fd_set
{
}

internal struct timeval
{
}

internal struct hostent
{
}

internal struct wlm_hpc_job_s
{
}

internal struct wlm_hpc_task_s
{
}

internal struct _wlm_login_info
{
}

internal struct _wlm_auth_package
{
}

/// <summary>
/// Any value outside these three is submitted as cores.
/// </summary>
internal enum wlm_Unit_t
{
    WLM_UNIT_CORE,
    WLM_UNIT_SOCKET,
    WLM_UNIT_NODE,
}

/// <summary>
/// Ordered differently from JobPriority, so wlm_hpc_submit_job maps the values by name.
/// </summary>
internal enum wlm_JobPriority_t
{
    WLM_PRIORITY_NORMAL,
    WLM_PRIORITY_LOWEST,
    WLM_PRIORITY_BELOW_NORMAL,
    WLM_PRIORITY_ABOVE_NORMAL,
    WLM_PRIORITY_HIGHEST,
}
