namespace IxdeZa.Core.Content;

using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

/// <summary>One speaker's line of a conversation.</summary>
public readonly struct WorldDialogueLine
{
    public WorldDialogueLine(ContentKey speaker, string text)
    {
        if (!speaker.IsValid) throw new ArgumentException("Dialogue speaker key must be valid.", nameof(speaker));
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("A dialogue line needs text.", nameof(text));
        Speaker = speaker;
        Text = text;
    }

    public ContentKey Speaker { get; }
    public string Text { get; }
}

/// <summary>A conversation: an ordered sequence of addressed lines.</summary>
public sealed class WorldDialogueSequence
{
    private readonly WorldDialogueLine[] _lines;

    public WorldDialogueSequence(ContentKey key, params IEnumerable<WorldDialogueLine> lines)
    {
        if (!key.IsValid) throw new ArgumentException("Dialogue sequence key must be valid.", nameof(key));
        if (lines is null) throw new ArgumentNullException(nameof(lines));
        var collected = new List<WorldDialogueLine>();
        foreach (var line in lines)
        {
            // A default WorldDialogueLine skips its constructor, so each line's speaker and text
            // are checked again here.
            if (!line.Speaker.IsValid || string.IsNullOrWhiteSpace(line.Text))
                throw new ArgumentException("Dialogue lines must be initialized.", nameof(lines));
            collected.Add(line);
        }
        // Checked after the loop, so an empty enumerable is rejected, and the input is read only
        // once.
        if (collected.Count == 0) throw new ArgumentException("A dialogue sequence needs at least one line.", nameof(lines));
        Key = key;
        // The lines are copied into an array the sequence owns, so later changes to the source
        // leave it as built.
        _lines = collected.ToArray();
    }

    public ContentKey Key { get; }
    public IReadOnlyList<WorldDialogueLine> Lines => _lines;
    /// <summary>The number of lines.</summary>
    public int Count => _lines.Length;
}

/// <summary>
/// One reading of a sequence, advanced a line at a time.
/// </summary>
public sealed class WorldDialogueReading
{
    public WorldDialogueReading(WorldDialogueSequence sequence)
    {
        Sequence = sequence ?? throw new ArgumentNullException(nameof(sequence));
    }

    public WorldDialogueSequence Sequence { get; }
    /// <summary>Which line is spoken next.</summary>
    public int Index { get; private set; }
    /// <summary>
    /// Example: with 3 lines, Index runs 0, 1, 2 and the reading is finished at 3.
    /// </summary>
    public bool IsFinished => Index >= Sequence.Count;
    /// <summary>The current line.</summary>
    public WorldDialogueLine Current
        => IsFinished ? throw new InvalidOperationException("The dialogue has been read to its end.") : Sequence.Lines[Index];

    /// <summary>
    /// Moves on to the next line and answers whether there is one; once the reading
    /// is finished, it answers false.
    /// </summary>
    public bool Advance()
    {
        // Once finished, further calls leave Index at Count and keep answering false.
        if (IsFinished) return false;
        Index++;
        return !IsFinished;
    }
}
