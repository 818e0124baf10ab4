namespace MissileCommand.Game.Entities;

/// <summary>
/// Top-level screens and states of a game session.
/// </summary>
public enum GamePhase
{
    Title,
    Playing,
    WaveBonus,
    GameOver
}
