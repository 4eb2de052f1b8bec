/*
 * Writes an opening character when created and a closing character when disposed, so a using block
 * wraps whatever is written inside it, for example { and }.
 */
using System;
using System.IO;

namespace Universal.Common.Serialization.Json
{
    public class EnclosingWriter : DisposableBase
    {
        private readonly TextWriter _tr;
        private readonly char _enclosingCharacter;
        private readonly char? _enclosingCharacterEnd;

        public EnclosingWriter(TextWriter tr, char enclosingCharacter)
            : this(tr, enclosingCharacter, null)
        {
        }

        public EnclosingWriter(TextWriter tr, char enclosingCharacter, char? enclosingCharacterEnd)
        {
            if (tr == null)
            {
                throw new ArgumentNullException("tr");
            }
            _tr = tr;
            _enclosingCharacter = enclosingCharacter;
            _enclosingCharacterEnd = enclosingCharacterEnd;
            // The null check above runs first, so nothing is written for a null writer.
            _tr.Write(_enclosingCharacter);
        }

        protected override void DisposeManaged()
        {
            // When no end character was given, the opening character is written again, for example
            // a quote on both sides.
            _tr.Write(_enclosingCharacterEnd ?? _enclosingCharacter);
        }
    }
}
