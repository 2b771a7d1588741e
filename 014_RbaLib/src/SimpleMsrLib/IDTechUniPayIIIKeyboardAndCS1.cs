using System;
using System.Text;
using MsrLib;

namespace SimpleMsrLib
{
    /// <summary>
    /// This file contains field definitions for the memory configuration format used by the IDTECH UniPay III, SecureMag,
    /// and other SecureMag-derived readers.
    /// </summary>

    #region Setting and Value definitions
    /// <summary>
    /// Represents a single configuration memory field and its value
    /// </summary>
    [Serializable]
    public abstract class IDTechSetting
    {
        /// <summary>
        /// Set by the subclass constructors, or through Field when the parameterless constructor is
        /// used.
        /// </summary>
        protected IDTechFields _field;

        /// <summary>How many bytes does this property's value consume in the USB format?</summary>
        public abstract int GetByteCount();

        /// <summary>Encodes the value in a buffer, returns #bytes written</summary>
        public abstract int CopyTo(byte[] dest, int offset);

        public IDTechFields Field { get { return _field; } set { _field = value; } }
    }

    /// <summary>
    /// Field with a numeric 8-bit value
    /// </summary>
    class IDTechNumericSetting : IDTechSetting
    {
        private byte _value;

        public IDTechNumericSetting() : base() { }

        public IDTechNumericSetting(IDTechFields field, byte value)
        {
            _field = field;
            _value = value;
        }

        public byte Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Always one byte, so CopyTo writes exactly what is counted here.
        /// </summary>
        public override int GetByteCount()
        {
            return 1;
        }

        public override int CopyTo(byte[] dest, int offset)
        {
            dest[offset] = _value;
            return 1;
        }
    }

    /// <summary>
    /// Field composed of a length prefixed printable-ASCII string
    /// </summary>
    class IDTechStringSetting : IDTechSetting
    {
        private string _value;

        public IDTechStringSetting() : base() { }

        public IDTechStringSetting(IDTechFields field, string value)
        {
            _field = field;
            _value = value;
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public override int GetByteCount()
        {
            // One length byte plus one byte per character. A null value counts as 1 and is written
            // as length 0.
            return 1 + (_value == null ? 0 : _value.Length);
        }

        public override int CopyTo(byte[] dest, int offset)
        {
            if(_value == null)
            {
                dest[offset] = 0;
                return 1;
            }
            else
            {
                // The length is cast to a byte, so strings longer than 255 characters do not fit
                // in the prefix. ASCII encoding maps each character to one byte, which keeps the
                // count equal to Length.
                dest[offset++] = (byte)_value.Length;
                return 1 + Encoding.ASCII.GetBytes(_value, 0, _value.Length, dest, offset);
            }
        }
    }

    /// <summary>
    /// Field composed of a printable-ASCII string without a length prefix
    /// </summary>
    class IDTechStringNoLenSetting : IDTechSetting
    {
        private string _value;

        public IDTechStringNoLenSetting() : base() { }

        public IDTechStringNoLenSetting(IDTechFields field, string value)
        {
            _field = field;
            _value = value;
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public override int GetByteCount()
        {
            // Without a prefix, a null value writes nothing, so a null and an empty string encode
            // the same way.
            return _value == null ? 0 : _value.Length;
        }

        public override int CopyTo(byte[] dest, int offset)
        {
            if(_value == null)
                return 0;
            else
                return Encoding.ASCII.GetBytes(_value, 0, _value.Length, dest, offset);
        }
    }

    #endregion

}
