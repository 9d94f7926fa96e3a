/*
 * Wraps a file's text for the replacement framework and turns 1-based line and column positions
 * into character offsets.
 */
using APIUpdater.Framework.Core.Replacements;

namespace CSharpUpdater {
    class RoslynCSharpDocument : Document {
        readonly string _text;

        public RoslynCSharpDocument(string text) {
            _text = text;
        }

        public override string Text {
            get { return _text; }
        }

        public override int GetOffset(int targetLine, int targetColumn, bool mayFail) {
            int line = 1;
            int column = 1;

            var index = 0;
            while (index < _text.Length) {
                var c = _text[index];

                if (line == targetLine && column == targetColumn) return index;

                index++;

                // In a "\r\n" pair the '\r' adds no column and the '\n' ends the line, so the pair
                // counts as one break; a final '\r' is not counted.
                bool loneCarriageReturn = c == '\r' && index < _text.Length && _text[index] != '\n';

                if (c == '\n' || loneCarriageReturn) {
                    line++;
                    column = 1;
                    continue;
                }

                if (c != '\r') column++;
            }

            return -1;
        }
    }
}
