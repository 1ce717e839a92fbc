namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Remembers where on the map (x, z) the player's car was at each normalised lap position, in 400
/// equal buckets over the lap; a later observation in a bucket replaces the earlier one.
/// </summary>
public sealed class NposWorldMap
{
    private const int BucketCount = 400;

    private readonly (float X, float Z)?[] _buckets = new (float X, float Z)?[BucketCount];

    public int PopulatedBucketCount { get; private set; }

    private static int Bucket(float npos) => Math.Clamp((int)(npos * BucketCount), 0, BucketCount - 1);

    public void Observe(float npos, float x, float z)
    {
        ref var bucket = ref _buckets[Bucket(npos)];
        if (bucket is null) PopulatedBucketCount++;
        bucket = (x, z);
    }

    public (float X, float Z)? TryGetWorldPosition(float npos) => _buckets[Bucket(npos)];
}
