/*
 * A studio message naming a preview, its frame size and a denoise flag that defaults to false.
 */
namespace SynoNia.Core.Studio;

public sealed record ReadyMessage(string PreviewName, int Width, int Height, bool Denoise = false)
    : StudioMessage;
