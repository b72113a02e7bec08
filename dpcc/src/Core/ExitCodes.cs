namespace driverPackageControlCenter.Core
{
    /// <summary>
    /// Process exit codes of the command-line modes and the single-instance check in App.
    /// </summary>
    public enum ExitCodes
    {
        OK = 0,
        sid_set = 1,
        internal_error_clean = 2,
        restart_calling_home = 3,
        instance_already_running = 4,
    }
}
