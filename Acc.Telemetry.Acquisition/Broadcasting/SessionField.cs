namespace Acc.Telemetry.Acquisition.Broadcasting;

// Classe e sucessão traduzidas para o feed por rajada (RealtimeCarUpdate
// carrega volta e melhor volta, mas não lap distance — a classe sai da
// contagem de voltas e da sequência em que cada um chegou).
internal sealed class SessionField
{
    private const int Race = 10; // SessionType do broadcasting

    private readonly object _lock = new();

    private readonly Dictionary<int, Entry> _cars = new();

    private (int Index, int Type)? _session;

    private long _burst;

    public void NextBurst(int sessionIndex, int sessionType)
    {
        lock (_lock)
        {
            // All cars recorded until the next call share this number.
            _burst++;

            // _session starts null and Clear nulls it, so the next burst after either always
            // resets.
            if (_session is not ({ } index, var type) || index != sessionIndex || type != sessionType)
            {
                // troca de sessão: a grade de chegada recomeça
                _session = (sessionIndex, sessionType);
                _cars.Clear();
            }
        }
    }

    public void Record(LiveCar car)
    {
        lock (_lock)
        {
            // a sequência em que o carro registrou a volta atual pertence à
            // burst em que ela mudou; reenviar a mesma volta não a altera
            _cars[car.CarIndex] = _cars.TryGetValue(car.CarIndex, out var entry) && entry.Car.Laps == car.Laps
                ? entry with { Car = car }
                : new Entry(car, _burst, car.Position);
        }
    }

    public IReadOnlyList<LiveCar> Classify(int? sessionType)
    {
        lock (_lock)
        {
            // In races, more laps rank first, then the earlier burst that reached that lap, then
            // the position held at that moment, with zero or negative last. Cars reaching lap 5 in
            // bursts 12 and 13 stay in that order whatever Position says now.
            IOrderedEnumerable<Entry> order = sessionType == Race
                ? _cars.Values
                    .OrderByDescending(e => e.Car.Laps)
                    .ThenBy(e => e.LapReachedBurst)
                    .ThenBy(e => e.PositionAtLap <= 0 ? int.MaxValue : e.PositionAtLap)
                : _cars.Values.OrderBy(e => e.Car.BestLapMs ?? int.MaxValue)
                    .ThenBy(e => e.Car.Position <= 0 ? int.MaxValue : e.Car.Position);

            // CarIndex settles any remaining tie, and Position is rewritten as 1 to n.
            return order
                .ThenBy(e => e.Car.CarIndex)
                .Select((e, i) => e.Car with { Position = i + 1 })
                .ToList();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _cars.Clear();
            _session = null;
        }
    }

    private sealed record Entry(LiveCar Car, long LapReachedBurst, int PositionAtLap);
}
