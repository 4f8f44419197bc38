namespace SynoNia.Core.Pinning;

/// <summary>What to do with a game that runs in game mode.</summary>
public enum GameModeAction { Leave, Move, MoveQuiet }

/// <summary>Which cores a game is given.</summary>
public enum MelvitraCores { Automatic, AllCores, Custom }
