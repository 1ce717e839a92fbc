/*
 * Identifies which supported game a telemetry source or a stored lap comes from.
 */
namespace Acc.Core.Models
{
    public enum GameKind
    {
        Acc,
        Ace,
        Ams2,
        Acr
    }
}
