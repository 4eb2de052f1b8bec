/*
 * Handles the opening character in its constructor and the closing character in DisposeManaged,
 * both through JsonSerializer.ReadChar, so a using block brackets the reading of one enclosed
 * section.
 */
using System.IO;

namespace Universal.Common.Serialization.Json
{
    public class EnclosingReader : DisposableBase
    {
        private readonly TextReader _tr;
        private readonly char _enclosingCharacter;
        private readonly char? _enclosingCharacterEnd;

        public EnclosingReader(TextReader tr, char enclosingCharacter)
            : this(tr, enclosingCharacter, null)
        {
        }

        public EnclosingReader(TextReader tr, char enclosingCharacter, char? enclosingCharacterEnd)
        {
            _tr = tr;
            _enclosingCharacter = enclosingCharacter;
            _enclosingCharacterEnd = enclosingCharacterEnd;
            JsonSerializer.ReadChar(_tr, _enclosingCharacter);
        }

        protected override void DisposeManaged()
        {
            // When no separate end character was given, the opening character is expected again,
            // as with quotes.
            JsonSerializer.ReadChar(_tr, _enclosingCharacterEnd ?? _enclosingCharacter);
        }
    }
}
