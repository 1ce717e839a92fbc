/*
 * Whether the game process is running, as a telemetry source reports it.
 */
namespace Acc.Core.Models
{
    public enum ProcessState
    {
        NotRunning,
        Running
    }
}
