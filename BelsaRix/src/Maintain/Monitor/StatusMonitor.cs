namespace BelsaRix.Maintain.Monitor
{
    /// <summary>
    /// A background module that the system monitor can report on and switch on or off (UdpServer,
    /// Manage, the log servers, RuleServer, MailService...). SystemMonitor.GetSystemStatus collects
    /// ReportStatus of each; HomeController.ControlModule stops a running module or starts a
    /// stopped one; TransferHelper stops all before a system transfer and starts all after it.
    /// </summary>
    /// <remarks>
    /// An interface: every module implements these as plain public methods, so calls through a
    /// StatusMonitor reference reach the module's own code.
    /// </remarks>
    public interface StatusMonitor
    {
        /// <summary>
        /// The module's current state: class name, display name, enabled flag, pending work.
        /// </summary>
        ModuleStatus ReportStatus();

        /// <summary>
        /// True while the module's work is running.
        /// </summary>
        bool InRunning();

        /// <summary>
        /// Starts (or restarts) the module; true when it is running afterwards.
        /// </summary>
        bool ForceStart();

        /// <summary>
        /// Stops the module; true when it is stopped afterwards.
        /// </summary>
        bool ForceStop();
    }
}
