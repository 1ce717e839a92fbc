/*
 * Byte-sized codes for the broadcasting UDP protocol: a car location enum backed by byte, plus
 * separate constant sets for message types received and message types sent.
 */
namespace Acc.Telemetry.Acquisition.Broadcasting;

// Mensagens e enums do protocolo UDP de broadcasting do ACC.
internal enum CarLocation : byte
{
    None = 0,
    Track = 1,
    Pitlane = 2,
    PitEntry = 3,
    PitExit = 4,
}

internal static class InboundMessageType
{
    public const byte RegistrationResult = 1;
    public const byte RealtimeUpdate = 2;
    public const byte RealtimeCarUpdate = 3;
    public const byte EntryList = 4;
    public const byte TrackData = 5;
    public const byte EntryListCar = 6;
    public const byte BroadcastingEvent = 7;
}

internal static class OutboundMessageType
{
    public const byte RegisterCommandApplication = 1;
    /// <summary>
    /// Outbound codes are not contiguous (9 follows 1), and the inbound and outbound tables reuse
    /// the same byte values independently.
    /// </summary>
    public const byte UnregisterCommandApplication = 9;
    public const byte RequestEntryList = 10;
    public const byte RequestTrackData = 11;
}
