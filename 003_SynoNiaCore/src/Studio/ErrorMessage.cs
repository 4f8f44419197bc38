/*
 * A studio message whose only payload is an error's text.
 */
namespace SynoNia.Core.Studio;

public sealed record ErrorMessage(string Text) : StudioMessage;
