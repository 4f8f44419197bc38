namespace SynoNia.Core.Streaming;

/// <summary>
/// Abstract record base: derived message records get value equality and ToString.
/// </summary>
public abstract record EventSubMessage;
