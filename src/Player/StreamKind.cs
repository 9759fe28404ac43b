/*
 * Kind of stream being played; PlaybackController ignores seeks while it is Live.
 */
namespace ValsaRix.Player;

public enum StreamKind { Live, Movie, Episode }
