/*
 * Declares the game-type and match-strength enums used by other code.
 */
namespace SavePoint.Core;

public enum GameKind { Game, Launcher, Emulator }
public enum MatchStrength { ExeName, ExeNameAndSigner, AmbiguousConfirmed }
