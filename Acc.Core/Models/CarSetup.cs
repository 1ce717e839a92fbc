/*
 * Ten integer settings and four float tyre pressures, all init-only, so a setup cannot change
 * after its object initializer finishes; any value left unset stays zero.
 */
namespace Acc.Core.Models;

public sealed class CarSetup
{
    public int Abs { get; init; }
    public int TractionControl { get; init; }
    public int TractionControl2 { get; init; }
    public int EngineMap { get; init; }
    public int BrakeBias { get; init; }
    public int TurboBoost { get; init; }
    public float TyrePressureFL { get; init; }
    public float TyrePressureFR { get; init; }
    public float TyrePressureRL { get; init; }
    public float TyrePressureRR { get; init; }
    public int WingFront { get; init; }
    public int WingRear { get; init; }
    public int MguKDelivery { get; init; }
    public int MguKRecovery { get; init; }
}
