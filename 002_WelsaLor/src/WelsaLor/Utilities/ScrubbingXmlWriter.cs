/*
 * Wraps another XmlWriter and forwards every call to it, replacing marked element and attribute
 * contents with asterisks of the same length. Starting an element pushes the parent's policy and
 * mode onto a stack and looks up the element's own policy; ending the element pops them back.
 * Starting an attribute switches the mode for that attribute only, and ending it restores the
 * element's mode. Each text-bearing write first goes through a Scrub overload, which writes the
 * mask to the inner writer and tells the caller to skip the real data.
 */
using System.Xml;
using System;
using System.Collections.Generic;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Wrapper for XmlWriter which applies a set of rules for masking particular XML elements, attributes and values
    /// </summary>
    public class ScrubbingXmlWriter : XmlWriter
    {
        private readonly XmlWriter _inner;
        private readonly ScrubPolicy _rules;
        /// <summary>
        /// Policy of the innermost open element. While it is null, attributes keep the element's
        /// mode.
        /// </summary>
        private ElementScrubPolicy _currentElementPolicy;
        enum ScrubMode
        {
            MustScrub = -1,
            NoScrub = 0,
            Scrubbed = 1
        }
        /// <summary>
        /// The element's mode, saved while an attribute's own mode is in force so that
        /// EndScrubbingForAttribute can restore it.
        /// </summary>
        private ScrubMode _scrubMode_save;
        private ScrubMode _scrubMode;
        private bool _inAttribute;
        /// <summary>
        /// Holds one entry per open element, with the parent's policy and mode. An entry is pushed
        /// when an element starts and popped when it ends.
        /// </summary>
        private readonly Stack<KeyValuePair<ElementScrubPolicy, ScrubMode>> _elementStack = new Stack<KeyValuePair<ElementScrubPolicy, ScrubMode>>();

        public ScrubbingXmlWriter(XmlWriter inner, ScrubPolicy rules)
        {
            _inner = inner;
            _rules = rules;
        }
        private void SetupScrubbingForElement(String elementNs, String elementName)
        {
            // The push happens even when there are no rules, so every end element has a matching
            // pop.
            _elementStack.Push(new KeyValuePair<ElementScrubPolicy, ScrubMode>(_currentElementPolicy, _scrubMode));
            if (_rules == null)
            {
                return;
            }

            _currentElementPolicy = _rules.GetEffectivePolicy(elementNs, elementName);

            // An element with no policy, or with a policy that does not scrub contents, has its
            // text written as is.
            _scrubMode = _currentElementPolicy != null && _currentElementPolicy.ScrubContents ? ScrubMode.MustScrub : ScrubMode.NoScrub;
            _scrubMode_save = _scrubMode;
        }

        private void SetupScrubbingForAttribute(String attributeNs, String attributeName)
        {
            // Without an element policy, the attribute keeps the element's current mode.
            if (_currentElementPolicy == null)
            {
                return;
            }

            _scrubMode_save = _scrubMode;
            _inAttribute = true;
            _scrubMode = _currentElementPolicy.IsAttributeScrubbed(attributeNs, attributeName) ? ScrubMode.MustScrub : ScrubMode.NoScrub;
        }

        private void EndScrubbingForAttribute()
        {
            _inAttribute = false;
            _scrubMode = _scrubMode_save;
        }

        /// <summary>
        /// Closing an element restores the parent's policy and mode, so a parent's text that
        /// follows a child element is scrubbed by the parent's rules.
        /// </summary>
        private void EndScrubbingForElement()
        {
            if (_elementStack.Count > 0)
            {
                KeyValuePair<ElementScrubPolicy, ScrubMode> parent = _elementStack.Pop();
                _currentElementPolicy = parent.Key;
                _scrubMode = parent.Value;
            }
            else
            {
                // An end element with nothing on the stack resets to no policy and no scrubbing.
                _currentElementPolicy = null;
                _scrubMode = ScrubMode.NoScrub;
            }
            _scrubMode_save = _scrubMode;
        }

        private bool ScrubActive
        {
            // True for any mode other than NoScrub.
            get { return _scrubMode != ScrubMode.NoScrub; }
        }

        /// <summary>
        /// A buffer of 4096 asterisks, built once and shared by all instances. WriteMasked only
        /// reads from it.
        /// </summary>
        static readonly char[] _maskchars;
        static ScrubbingXmlWriter()
        {
            char[] maskChars = new char[4096];
            for (int i = 0; i < maskChars.Length; i++)
            {
                maskChars[i] = '*';
            }
            _maskchars = maskChars;
        }

        private void WriteMasked(int count)
        {
            char[] mc = _maskchars;
            // Data longer than the mask buffer becomes the fixed text "[redacted]". For example,
            // 5000 characters give "[redacted]", while 12 characters give twelve asterisks.
            if (count > mc.Length)
            {
                _inner.WriteString("[redacted]");
            }
            else
            {
                _inner.WriteChars(mc, 0, count);
            }
        }

        /// <summary>
        /// If scrubbing data is in progress, write a redacted replacement and return true.
        /// The original data should be not be written, otherwise return false.
        /// </summary>
        private bool Scrub(byte[] buffer, int offset, int count)
        {
            if (ScrubActive)
            {
                WriteMasked(count);
                return true;
            }
            return false;
        }

        /// <summary>
        /// If scrubbing data is in progress, write a redacted replacement and return true.
        /// The original data should be not be written, otherwise return false.
        /// </summary>
        private bool Scrub(char[] buffer, int offset, int count)
        {
            if (ScrubActive)
            {
                WriteMasked(count);
                return true;
            }
            return false;
        }

        /// <summary>
        /// If scrubbing data is in progress, write a redacted replacement and return true.
        /// The original data should be not be written, otherwise return false.
        /// </summary>
        private bool Scrub(string text)
        {
            if (text == null)
            {
                return false;
            }

            if (ScrubActive)
            {
                WriteMasked(text.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// If scrubbing data is in progress, write a redacted replacement and return true.
        /// The original data should be not be written, otherwise return false.
        /// </summary>
        private bool Scrub(char ch)
        {
            if (ScrubActive)
            {
                // Goes through this class's own WriteChars, whose Scrub check passes again while
                // scrubbing, so one asterisk reaches the inner writer.
                WriteChars(_maskchars, 0, 1);
                return true;
            }
            return false;
        }

        public override WriteState WriteState
        {
            get { return _inner.WriteState; }
        }

        public override void Close()
        {
            _inner.Close();
        }

        public override void Flush()
        {
            _inner.Flush();
        }

        public override string LookupPrefix(string ns)
        {
            return _inner.LookupPrefix(ns);
        }

        public override void WriteBase64(byte[] buffer, int index, int count)
        {
            // The mask length equals the byte count, not the length of the Base64 text.
            if (Scrub(buffer, index, count))
            {
                return;
            }
            _inner.WriteBase64(buffer, index, count);
        }

        public override void WriteCData(string text)
        {
            if (Scrub(text))
            {
                return;
            }
            _inner.WriteCData(text);
        }

        public override void WriteCharEntity(char ch)
        {
            if (Scrub(ch))
            {
                return;
            }
            _inner.WriteCharEntity(ch);
        }

        public override void WriteChars(char[] buffer, int index, int count)
        {
            if (Scrub(buffer, index, count))
            {
                return;
            }
            _inner.WriteChars(buffer, index, count);
        }

        public override void WriteComment(string text)
        {
            _inner.WriteComment(text);
        }

        public override void WriteDocType(string name, string pubid, string sysid, string subset)
        {
            _inner.WriteDocType(name, pubid, sysid, subset);
        }

        public override void WriteEndAttribute()
        {
            EndScrubbingForAttribute();
            _inner.WriteEndAttribute();
        }

        public override void WriteEndDocument()
        {
            _inner.WriteEndDocument();
        }

        public override void WriteEndElement()
        {
            // The policy state is popped before the inner end element is written;
            // WriteFullEndElement follows the same order.
            EndScrubbingForElement();
            _inner.WriteEndElement();
        }

        public override void WriteEntityRef(string name)
        {
            // An entity reference inside scrubbed content becomes as many asterisks as its name
            // has characters.
            if (Scrub(name))
            {
                return;
            }
            _inner.WriteEntityRef(name);
        }

        public override void WriteFullEndElement()
        {
            EndScrubbingForElement();
            _inner.WriteFullEndElement();
        }

        public override void WriteProcessingInstruction(string name, string text)
        {
            _inner.WriteProcessingInstruction(name, text);
        }

        public override void WriteRaw(string data)
        {
            if (Scrub(data))
            {
                return;
            }
            _inner.WriteRaw(data);
        }

        public override void WriteRaw(char[] buffer, int index, int count)
        {
            if (Scrub(buffer, index, count))
            {
                return;
            }
            _inner.WriteRaw(buffer, index,count);
        }

        public override void WriteStartAttribute(string prefix, string localName, string ns)
        {
            // The inner writer receives the name before the mode switches, so names are never
            // masked and only the value written afterwards can be.
            _inner.WriteStartAttribute(prefix, localName, ns);
            SetupScrubbingForAttribute(ns, localName);
        }

        public override void WriteStartDocument()
        {
            _inner.WriteStartDocument();
        }

        public override void WriteStartDocument(bool standalone)
        {
            _inner.WriteStartDocument(standalone);
        }

        public override void WriteStartElement(string prefix, string localName, string ns)
        {
            _inner.WriteStartElement(prefix, localName, ns);
            SetupScrubbingForElement(ns, localName);
        }

        public override void WriteString(string text)
        {
            if (Scrub(text))
            {
                return;
            }
            _inner.WriteString(text);
        }

        public override void WriteSurrogateCharEntity(char lowChar, char highChar)
        {
            // A surrogate pair is masked as two characters.
            if (Scrub("??"))
            {
                return;
            }
            _inner.WriteSurrogateCharEntity(lowChar, highChar);
        }

        public override void WriteWhitespace(string ws)
        {
            // Whitespace is masked like any other text, so it shows only as asterisks.
            if (Scrub(ws))
            {
                return;
            }
            _inner.WriteWhitespace(ws);
        }
    }
}
