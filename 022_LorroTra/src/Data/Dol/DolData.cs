using System.Collections.Generic;
using System.Linq;
using melmelor;

namespace LorroTra.Data.Dol
{
    /// <summary>
    /// Lists of reader Parameter values for the data items requested at each transaction stage. The
    /// numbers are casts into the Parameter enumeration.
    /// </summary>
    public class DolData
    {
        public static List<Parameter> GetAmountDols()
        {
            // Order is kept as listed, which may matter to the reader request.
            return new List<Parameter>
            {
                (Parameter)8,
                (Parameter)18,
                (Parameter)21,
                (Parameter)123,
                (Parameter)22,
                (Parameter)23,
                (Parameter)24,
                (Parameter)103,
                (Parameter)104,
                (Parameter)28,
                (Parameter)38,
                (Parameter)52,
                (Parameter)72,
                (Parameter)168,
                (Parameter)76,
                (Parameter)88,
                (Parameter)19,
                (Parameter)126,
                (Parameter)128,
                (Parameter)152,
                (Parameter)136,
                (Parameter)14,
                (Parameter)13,
                (Parameter)148,
                (Parameter)25,
                (Parameter)17,
                (Parameter)27,
                (Parameter)298,
            };
        }

        public static List<Parameter> GetOnlineDols()
        {
            return new List<Parameter>
            {
                (Parameter)2,
                (Parameter)8,
                (Parameter)11,
                (Parameter)15,
                (Parameter)18,
                (Parameter)21,
                (Parameter)123,
                (Parameter)22,
                (Parameter)23,
                (Parameter)24,
                (Parameter)103,
                (Parameter)104,
                (Parameter)27,
                (Parameter)30,
                (Parameter)38,
                (Parameter)162,
                (Parameter)40,
                (Parameter)49,
                (Parameter)52,
                (Parameter)72,
                (Parameter)74,
                (Parameter)168,
                (Parameter)108,
                (Parameter)19,
                (Parameter)124,
                (Parameter)126,
                (Parameter)128,
                (Parameter)132,
                (Parameter)152,
                (Parameter)136,
                (Parameter)140,
                (Parameter)141,
                (Parameter)142,
                (Parameter)147,
                (Parameter)28,
                (Parameter)148,
                (Parameter)149,
                (Parameter)150,
                (Parameter)153,
                (Parameter)17,
                (Parameter)298,
                (Parameter)155,
            };
        }

        public static List<Parameter> GetContactlessOnlineDols()
        {
            // Union removes duplicates and keeps the online items first, followed by any new
            // contactless items in order.
            var result = GetOnlineDols().Union(new List <Parameter> 
            {
                (Parameter)46,
                (Parameter)135,
                (Parameter)62,
                (Parameter)156,
                (Parameter)50,
                (Parameter)200,
            }).ToList();
            return result;
        }

        public static List<Parameter> GetResponseDols()
        {
            return new List<Parameter>
            {
                (Parameter)103,
                (Parameter)2,
                (Parameter)8,
                (Parameter)11,
                (Parameter)15,
                (Parameter)21,
                (Parameter)123,
                (Parameter)22,
                (Parameter)23,
                (Parameter)24,
                (Parameter)104,
                (Parameter)27,
                (Parameter)28,
                (Parameter)29,
                (Parameter)30,
                (Parameter)32,
                (Parameter)39,
                (Parameter)40,
                (Parameter)49,
                (Parameter)52,
                (Parameter)72,
                (Parameter)165,
                (Parameter)166,
                (Parameter)167,
                (Parameter)74,
                (Parameter)168,
                (Parameter)76,
                (Parameter)108,
                (Parameter)124,
                (Parameter)126,
                (Parameter)128,
                (Parameter)132,
                (Parameter)152,
                (Parameter)136,
                (Parameter)140,
                (Parameter)142,
                (Parameter)147,
                (Parameter)148,
                (Parameter)149,
                (Parameter)150,
                (Parameter)153,
                (Parameter)127,
                (Parameter)51,
                (Parameter)85,
                (Parameter)18,
                (Parameter)17,
                (Parameter)298,
            };

        }

        public static List<Parameter> GetContactlessResponseDols()
        {
            // Same union pattern as the contactless online list; an item already in the response
            // list is not repeated.
            return GetResponseDols().Union(new List<Parameter>
            {
                (Parameter)46,
                (Parameter)135,
                (Parameter)156,
                (Parameter)200
            }).ToList();
        }
    }
}
