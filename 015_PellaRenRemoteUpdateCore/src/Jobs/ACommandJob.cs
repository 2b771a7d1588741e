using System.Threading;
using PellaRen.RemoteUpdateCore.Models;

namespace PellaRen.RemoteUpdateCore.Jobs
{
  /// <summary>
  /// Defines a Job that is spawned from a Command
  /// </summary>
  public abstract class ACommandJob : JobBase
  {
    /// <summary>
    /// A friendly name for this job
    /// </summary>
    public override string FriendlyName => $"{GetType().Name} Command ({Command?.Id})";

    /// <summary>
    /// The JobType value represending the job
    /// </summary>
    public override JobType JobType => JobType.Command;

    /// <summary>
    /// Run the job
    /// </summary>
    /// <param name="tokenSource"></param>
    /// <returns>Run the job</returns>
    public abstract override IJob[] Run(CancellationToken tokenSource);

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="command"></param>
    public ACommandJob(Command command)
    {
      // A null command is accepted; FriendlyName then shows an empty id.
      Command = command;
    }

    /// <summary>
    /// The Command that triggered this job
    /// </summary>
    public Command Command { get; }

    /// <summary>
    /// Only reports started is for jobs that just reports being started but not reporting if it succeeded or failed.
    /// An example is the auto software update jobs because that could cause a reboot we dont expect the job to report
    /// success or failure
    /// </summary>
    public virtual bool ReportsStartedOnly { get { return false; } }
  }
}
