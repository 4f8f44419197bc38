namespace SynoNia.Core.Checkup;

/// <summary>How a check's state reads.</summary>
public enum CheckState { Ok, Info, Tip, Attention, Unknown }

/// <summary>What the link on a check's row does.</summary>
public enum CheckAction { None, Fix, OpenLink, AdminCheck }
