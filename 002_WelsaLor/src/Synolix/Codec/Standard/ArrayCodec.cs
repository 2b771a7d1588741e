/*
 * Converts arrays of a reference element type to and from text by handing each element to one
 * element codec. Decode drops an optional leading SI and trailing SO marker, splits what lies
 * between with StandardCodecUtil.SplitArray and decodes each piece in order. Encode writes every
 * encoded element followed by a GS separator, so non-empty output ends in GS and is never wrapped
 * in SI/SO.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Synolix.Codec.Standard{
    internal class ArrayCodec<TElement> : ICodec<TElement[]>
         where TElement : class {
        private readonly ICodec<TElement> _elementCodec;

        public ArrayCodec( ICodec<TElement> elementCodec ) {
            _elementCodec = elementCodec ;
        }

        public bool Decode( string s, out TElement[] result ) {
            result = null ;
            // An empty string is the only case that returns false; result stays null.
            if( s.Length == 0 ) {
                return false ;
            }
            int start = 0, end = s.Length - 1 ;
            if( s[0] == StandardCodecUtil.SI_char ) {
                ++start ;
            }
            if( s[s.Length - 1] == StandardCodecUtil.SO_char ) {
                --end ;
            }
            List<string> textArrayElements = StandardCodecUtil.SplitArray( s, start, end ) ;
            int nLength = textArrayElements.Count;
            result = new TElement[nLength];

            for (int i = 0; i < nLength; i++) {
                if( !_elementCodec.Decode( textArrayElements[i], out result[i] ) ) {
                    // A bad element throws instead of returning false and names its index, e.g.
                    // "Failed to decode array index 2".
                    throw new Exception("Failed to decode array index "+i) ;
                }

            }
            return true ;
        }

        public string Encode( TElement[] obj ) {
            StringBuilder sb = new StringBuilder();
            for( int i = 0 ; i < obj.Length ; i++ ) {
                sb.Append( _elementCodec.Encode(obj[i]) ).Append( StandardCodecUtil.GS_char ) ;
            }
            return sb.ToString();
        }
    }
}
