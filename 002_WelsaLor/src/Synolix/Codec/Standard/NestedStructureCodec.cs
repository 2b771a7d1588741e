/*
 * Encodes an object as a nested structure: a StandardStructCodec turns its fields into key/value
 * pairs, which are written between SI and SO markers. Decode reverses this, creating a fresh
 * instance through the parameterless constructor before filling it from the parsed pairs.
 */
using System.Collections.Generic;
using System.IO;

namespace Synolix.Codec.Standard {
    internal class NestedStructureCodec<TField>
         : ICodec<TField>
     where TField : class, new() {
        private readonly StandardStructCodec<TField> codec ;

        public NestedStructureCodec( StandardStructCodec<TField> codec ) {
            this.codec = codec ;
        }

        public bool Decode( string s, out TField result ) {
            result = null ;
            if( s.Length == 0 ) {
                return false ;
            }
            // Both markers are required here, unlike ArrayCodec where they are optional; a missing
            // SI or SO returns false with a null result.
            if( s[0] != StandardCodecUtil.SI_char ) {
                return false ;
            }
            if( s[s.Length - 1] != StandardCodecUtil.SO_char ) {
                return false ;
            }
            List<KeyValuePair<string, string>> nvpList =
                StandardCodecUtil.SplitNvp( s, 1, s.Length - 1 ) ;

            result = new TField() ;
            codec.DecodePairs( result, nvpList ) ;
            return true ;
        }

        public string Encode( TField obj ) {
            // A null object encodes to null, not to an empty SI/SO pair.
            if( obj == null ) {
                return null ;
            }

            List<KeyValuePair<string, string>> fields = codec.EncodePairs( obj ) ;

            StringWriter object_text = new StringWriter() ;
            object_text.Write( StandardCodecUtil.SI_char ) ;
            StandardCodecUtil.WriteKeyValuePairs( object_text, fields ) ;
            object_text.Write( StandardCodecUtil.SO_char ) ;
            return object_text.ToString() ;
        }
    }
}
