/*
 * Maps wire names to public properties of T so objects can be converted to and from key/value
 * pairs. Each registration method finds the property by reflection, binds its getter and setter as
 * delegates next to a parse and a format function, and stores the result under its wire name.
 * DecodePairs looks up each incoming key and sets the matching property. EncodePairs visits every
 * registered field and leaves out values that a ShouldSerialize method rejects, that equal a
 * DefaultValue, or that format to null. Fields must be registered before decoding, because an
 * unknown key throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Synolix.Codec.Standard
{
    public class StandardStructCodec<T> : StandardStructCodecBase where T : class
    {
        /// <summary>
        /// Keyed by wire name. Registering the same wire name twice throws from Dictionary.Add.
        /// </summary>
        private readonly Dictionary<string, FieldCodecBase> _decodeMap = new Dictionary<string, FieldCodecBase>();

        /// <summary>
        /// Tells a missing member apart from a public field of that name, since only properties can
        /// be bound.
        /// </summary>
        private static PropertyInfo FindProperty(string fieldName)
        {
            Type t = typeof(T);
            PropertyInfo prop = t.GetProperty(fieldName);
            if(prop == null)
            {
                if(t.GetField(fieldName) == null)
                    throw new InvalidOperationException("No public property named " + typeof(T).Name + "." + fieldName + " found!");
                else
                    throw new NotSupportedException("You need to convert " + typeof(T).Name + "." + fieldName + " from a field to a property.");
            }
            return prop;
        }

        private void MapField(string wireName, FieldCodecBase fcb)
        {
            // The wire name is stored on the codec as well, because EncodePairs iterates the
            // codecs, not the keys.
            fcb.WireName = wireName;
            _decodeMap.Add(wireName, fcb);
        }

        public void AddArrayField(string wireName, string fieldName)
        {
            PropertyInfo prop = FindProperty(fieldName);
            // GetElementType returns null for a property that is not an array, which also fails
            // the string check.
            var elementType = prop.PropertyType.GetElementType();
            if (elementType != typeof(string)) throw new NotSupportedException("Only string arrays are supported (" + typeof(T).Name + "." + fieldName + ")");
            var eltCodec = new ArrayCodec<string>(CodecUtil.StringCodec);
            AddField<string[]>(wireName, fieldName, eltCodec.Decode, eltCodec.Encode);
        }

        public void AddArrayField<TElement>(string wireName, string fieldName, StandardStructCodec<TElement> codec)
            where TElement : class, new()
        {
            // Each element is encoded through the nested struct codec passed in.
            ArrayCodec<TElement> eltCodec = new ArrayCodec<TElement>(new NestedStructureCodec<TElement>(codec));
            AddField<TElement[]>(wireName, fieldName, eltCodec.Decode, eltCodec.Encode);
        }

        public void AddField<TField>(string wireName, string fieldName, StandardStructCodec<TField> codec)
            where TField : class, new()
        {
            var nestedCodec = new NestedStructureCodec<TField>(codec);
            AddField<TField>(wireName, fieldName, nestedCodec.Decode, nestedCodec.Encode);
        }

        public void AddField<TField>(string wireName, string fieldName, TryParseFunc<TField> decodeFunction,
                                     Converter<TField, string> encodeFunction)
        {
            // This FieldCodec constructor resolves the property through FindProperty.
            FieldCodecBase fcb = new FieldCodec<TField>(fieldName, decodeFunction, encodeFunction);

            MapField(wireName, fcb);
        }
        
        public void AddField<TField>(string wireName, string fieldName, EnumCodec<TField> codec)
            where TField : struct
        {
            AddField<TField>(wireName, fieldName, codec.TryDecode, codec.Encode);
        }

        /// <summary>
        /// Picks the parse and format functions by the exact property type. Each nullable type
        /// reuses the same CodecUtil method name, with the overload chosen by the delegate type.
        /// Any other type, such as long or an enum, throws here at registration time, not during
        /// decoding.
        /// </summary>
        public void AddField(string wireName, string fieldName)
        {
            PropertyInfo prop = FindProperty(fieldName);
            Type propType = prop.PropertyType;
            FieldCodecBase fcb;
            if(propType == typeof(string))
                fcb = new FieldCodec<string>(prop, CodecUtil.ParseString, CodecUtil.EncodeString);
            else if(propType == typeof(int))
                fcb = new FieldCodec<int>(prop, CodecUtil.ParseInt, CodecUtil.EncodeInt);
            else if(propType == typeof(bool))
                fcb = new FieldCodec<bool>(prop, CodecUtil.ParseBool, CodecUtil.EncodeBool);
            else if(propType == typeof(char))
                fcb = new FieldCodec<char>(prop, CodecUtil.ParseChar, CodecUtil.EncodeChar);
            else if(propType == typeof(decimal))
                fcb = new FieldCodec<decimal>(prop, CodecUtil.ParseDecimal, CodecUtil.EncodeDecimal);
            else if(propType == typeof(Guid))
                fcb = new FieldCodec<Guid>(prop, CodecUtil.ParseGuid, CodecUtil.EncodeGuid);

            else if(propType == typeof(int?))
                fcb = new FieldCodec<int?>(prop, CodecUtil.ParseInt, CodecUtil.EncodeInt);
            else if(propType == typeof(bool?))
                fcb = new FieldCodec<bool?>(prop, CodecUtil.ParseBool, CodecUtil.EncodeBool);
            else if(propType == typeof(char?))
                fcb = new FieldCodec<char?>(prop, CodecUtil.ParseChar, CodecUtil.EncodeChar);
            else if(propType == typeof(decimal?))
                fcb = new FieldCodec<decimal?>(prop, CodecUtil.ParseDecimal, CodecUtil.EncodeDecimal);
            else if(propType == typeof(Guid?))
                fcb = new FieldCodec<Guid?>(prop, CodecUtil.ParseGuid, CodecUtil.EncodeGuid);
            else
                throw new NotSupportedException("Don't know how to encode/decode type " + propType.FullName + " (" + typeof(T).Name + "." + fieldName + ")");

            MapField(wireName, fcb);
        }

        /// <summary>
        /// This non-generic base lets fields of different types share one dictionary.
        /// </summary>
        private abstract class FieldCodecBase
        {
            public string WireName { get; set; }
            public abstract bool DecodeValue(T obj, string str);
            public abstract string EncodeValue(T obj);
        }

        private class FieldCodec<TField> : FieldCodecBase
        {
            protected readonly TryParseFunc<TField> _decodeFunction;
            protected readonly Converter<TField, string> _encodeFunction;
            protected readonly GetMethod _getMethod;
            protected readonly SetMethod _setMethod;
            protected readonly ShouldSerializeMethod _shouldSerializeMethod;
            protected readonly object _defaultValue;

            public FieldCodec(string fieldName, TryParseFunc<TField> decodeFunction, Converter<TField, string> encodeFunction)
                : this(FindProperty(fieldName), decodeFunction, encodeFunction)
            {
            }

            /// <summary>
            /// Both a public getter and a public setter are required, and a missing one throws at
            /// registration time.
            /// </summary>
            public FieldCodec(PropertyInfo prop, TryParseFunc<TField> decodeFunction, Converter<TField, string> encodeFunction)
            {
                string fieldName = prop.Name;
                
                MethodInfo getMeth = prop.GetGetMethod();
                if(getMeth == null)
                    throw new InvalidOperationException("The getter for " + typeof(T).Name + "." + fieldName + " is not public (or is missing)");

                MethodInfo setMeth = prop.GetSetMethod();
                if(setMeth == null)
                    throw new InvalidOperationException("The setter for " + typeof(T).Name + "." + fieldName + " is not public (or is missing)");

                // These are open-instance delegates that take T as their first argument.
                // CreateDelegate throws if the property type is not exactly TField.
                var gm = (GetMethod)Delegate.CreateDelegate(typeof(GetMethod), getMeth);
                var sm = (SetMethod)Delegate.CreateDelegate(typeof(SetMethod), setMeth);

                _getMethod = gm;
                _setMethod = sm;
                _decodeFunction = decodeFunction;
                _encodeFunction = encodeFunction;

                // Only a public, parameterless ShouldSerialize<Name> method is found. When one
                // exists, any DefaultValue attribute is ignored.
                MethodInfo shouldSerializeMeth = prop.ReflectedType.GetMethod("ShouldSerialize" + fieldName, Type.EmptyTypes);
                if(shouldSerializeMeth != null)
                    _shouldSerializeMethod = (ShouldSerializeMethod)Delegate.CreateDelegate(typeof(ShouldSerializeMethod), shouldSerializeMeth);
                else
                {
                    var attrList = (DefaultValueAttribute[]) prop.GetCustomAttributes(typeof(DefaultValueAttribute), true);
                    if(attrList.Length > 0)
                        _defaultValue = attrList[0].Value;
                }
            }

            protected delegate TField GetMethod(T obj);
            protected delegate void SetMethod(T obj, TField value);
            protected delegate bool ShouldSerializeMethod(T obj);

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Just being resilient-- this code is validated against bug reports.")]
            public override bool DecodeValue(T obj, string str)
            {
                TField value;
                // On a parse failure the property keeps its previous value, and DecodePairs turns
                // the false result into an error.
                if(!_decodeFunction(str, out value))
                    return false;

                _setMethod(obj, value);
                return true;
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Just being resilient-- this code is validated against bug reports.")]
            public override string EncodeValue(T obj)
            {
                // Returning null tells EncodePairs to leave this field out.
                if(_shouldSerializeMethod != null && !_shouldSerializeMethod(obj))
                    return null;

                TField value = _getMethod(obj);
                // Compares the boxed values with Equals, so a default of a different type never
                // matches. For example, DefaultValue(0) on a decimal property never matches, while
                // DefaultValue(false) on a bool leaves false values unsent.
                if(_defaultValue != null && _defaultValue.Equals(value))
                    return null;

                return _encodeFunction(_getMethod(obj));
            }
        }

        public List<KeyValuePair<string, string>> EncodePairs(T obj)
        {
            // The capacity is the number of registered fields, the most that can be emitted.
            var result = new List<KeyValuePair<string, string>>(_decodeMap.Count);
            foreach (var field in _decodeMap.Values)
            {
                string encoded = field.EncodeValue(obj);
                if (encoded != null)
                    result.Add(new KeyValuePair<string, string>(field.WireName, encoded));
            }
            return result;
        }

        public void DecodePairs(T obj, IEnumerable<KeyValuePair<string, string>> keyValues)
        {
            // Pairs are applied in order. An unknown or bad key throws, but properties set from
            // earlier pairs keep their new values.
            foreach (var pair in keyValues)
            {
                FieldCodecBase fcb;
                if(!_decodeMap.TryGetValue(pair.Key, out fcb))
                    throw new InvalidOperationException("Unknown argument '" + pair.Key + "'");
                try
                {
                    if(!fcb.DecodeValue(obj, pair.Value))
                        throw new Exception("Invalid value");
                }
                catch(Exception ex)
                {
                    // Both a false parse result and any exception from the setter or parser are
                    // rethrown with the key and value in the message.
                    throw new InvalidOperationException("Error decoding argument '" + pair.Key + "'='" + pair.Value + "'", ex);
                }
            }
        }

        public override List<KeyValuePair<string, string>> EncodePairs(object obj)
        {
            // A wrong object type throws InvalidCastException.
            return EncodePairs((T)obj);
        }

        public override void DecodePairs(object obj, IEnumerable<KeyValuePair<string, string>> keyValues)
        {
            DecodePairs((T)obj, keyValues);
        }


    }
}
