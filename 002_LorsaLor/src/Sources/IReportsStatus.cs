namespace LorsaLor.Sources;

/// <summary>
/// Status is read as a property, so a source reports its current state when asked.
/// </summary>
public interface IReportsStatus { SourceStatus Status { get; } }

// A source that is told when it is shown and when it is hidden.
public interface IShowAware { void Shown(); void Hidden(); }
