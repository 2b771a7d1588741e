/*
 * Plain data holders: PlaceholderValue pairs a placeholder with its replacement value, and
 * FormControl bundles a sequence of such pairs with an SfeEncodeCallback delegate.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;

namespace MsrLib.Garlerix
{
    public class PlaceholderValue
    {
        public string Placeholder;
        public string Value;

        public PlaceholderValue()
        {
        }

        public PlaceholderValue(string placeholder, string value)
        {
            Placeholder = placeholder;
            Value = value;
        }
    }

    public class FormControl
    {
        public IEnumerable<PlaceholderValue> PlaceholderValues;

        public SfeEncodeCallback SfeEncoder;
    }
}
