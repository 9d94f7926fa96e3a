/*
 * Records text edits against positions in a file's original text and applies them together. A
 * position is a 1-based line and column; a range runs from its Start to its End character, both
 * included. Every edit refers to the original text, so edits do not shift one another: two moves
 * that cross each other swap their texts.
 */
using System.Collections.Generic;
using System.Text;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core.Replacements
{
    public abstract class Document
    {
        public abstract string Text { get; }

        public abstract int GetOffset(int line, int column, bool mayFail);
    }

    public struct SourcePosition
    {
        public SourcePosition(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }

        public int Column { get; }
    }

    public struct SourceRange
    {
        public SourceRange(SourcePosition start, SourcePosition end)
        {
            Start = start;
            End = end;
        }

        public SourcePosition Start { get; }

        /// <summary>
        /// The last character of the range.
        /// </summary>
        public SourcePosition End { get; }
    }

    /// <summary>
    /// One edit: the range it removes, if any, and the text it inserts at InsertAt, if any. A
    /// move inserts the text of the range it removes, and leaves Text null.
    /// </summary>
    public class SourceUpdate
    {
        public SourceRange? Removed { get; set; }

        public SourcePosition? InsertAt { get; set; }

        public string Text { get; set; }
    }

    public abstract class UpdateCollectorBase<T>
    {
        protected UpdateCollectorBase(IAPIUpdaterListener listener)
        {
            Listener = listener;
        }

        protected IAPIUpdaterListener Listener { get; }

        protected abstract IList<SourceUpdate> UpdatesFor(T updateId);

        public void Replace(SourceRange replacementRange, string replacementString)
        {
            UpdatesFor(default).Add(new SourceUpdate { Removed = replacementRange, InsertAt = replacementRange.Start, Text = replacementString });
        }

        public void Insert(SourcePosition position, string text)
        {
            UpdatesFor(default).Add(new SourceUpdate { InsertAt = position, Text = text });
        }

        public void Move(SourceRange range, SourcePosition destination)
        {
            UpdatesFor(default).Add(new SourceUpdate { Removed = range, InsertAt = destination });
        }

        public void Remove(SourceRange range)
        {
            UpdatesFor(default).Add(new SourceUpdate { Removed = range });
        }

        /// <summary>
        /// Returns the document's text with the updates recorded for updateId applied. Texts
        /// inserted at the same place keep the order they were recorded in, and come before the
        /// original character there.
        /// </summary>
        public string ApplyOn(Document document, T updateId)
        {
            var text = document.Text;
            var removed = new bool[text.Length];
            var inserted = new Dictionary<int, StringBuilder>();
            var updates = UpdatesFor(updateId);

            foreach (var update in updates)
            {
                var insertion = update.Text;
                if (update.Removed is SourceRange range)
                {
                    var start = OffsetOf(document, range.Start);
                    var end = OffsetOf(document, range.End);
                    insertion ??= text.Substring(start, end - start + 1);
                    for (var i = start; i <= end; i++)
                        removed[i] = true;
                }

                if (update.InsertAt is SourcePosition at)
                {
                    var offset = OffsetOf(document, at);
                    if (!inserted.TryGetValue(offset, out var builder))
                        inserted[offset] = builder = new StringBuilder();
                    builder.Append(insertion);
                }
            }

            Listener?.Log(LogLevel.Debug, "Applying {0} source updates.", updates.Count);
            var result = new StringBuilder(text.Length);
            for (var i = 0; i <= text.Length; i++)
            {
                if (inserted.TryGetValue(i, out var builder))
                    result.Append(builder);
                if (i < text.Length && !removed[i])
                    result.Append(text[i]);
            }

            return result.ToString();
        }

        static int OffsetOf(Document document, SourcePosition position)
        {
            return document.GetOffset(position.Line, position.Column, false);
        }
    }
}
