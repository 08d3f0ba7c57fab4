namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Smallest unit of a document: a run of text, a hard break or a page break.</summary>
internal readonly record struct Piece(PieceKind Kind, string Text, InlineStyle Style);
