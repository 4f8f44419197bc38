namespace LorsaLor.Media;

// The kind of packet a read from a media file gives.
public enum MfPacketKind { Video, Audio, End, Nothing }
