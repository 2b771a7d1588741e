using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Globalization;

namespace MsrLib.Rba
{
    /// <summary>
    /// Represents an override statement used when injecting a '.f3s' form file.
    /// </summary>
    public sealed class ScriptFormParameter
    {
        public string element;
        public string text;
        public int? index;
        public int? button;
        public FormButtonState? state;

        /// <summary>
        /// A null input gives null. Otherwise the override type follows the rules in the instance
        /// method.
        /// </summary>
        public static FormParameter ToFormParameter(ScriptFormParameter x)
        {
            if (x == null)
                return null;

            return x.ToFormParameter();
        }

        /// <summary>
        /// "element" takes priority over "button". For elements, "text" wins over "index". A button
        /// also needs "state". Anything missing throws.
        /// </summary>
        public FormParameter ToFormParameter()
        {
            if (element != null)
            {
                if (text != null)
                {
                    return new FormTextOverride(element, text);
                }

                if (index.HasValue)
                {
                    return new FormTextOverride(element, index.Value);
                }

                throw new InvalidOperationException("For text overrides, either the 'text' property or the 'index' property must be specified.");
            }
            if (button.HasValue)
            {
                if (state.HasValue)
                {
                    return new FormButtonOverride(button.Value, state.Value);
                }

                throw new InvalidOperationException("For button overrides, the 'state' property must be specified.");
            }

            throw new InvalidOperationException("Either 'element' property or 'button' property must be specified.");
        }
    }


    /// <summary>
    /// Represents an override statement used when injecting a '.f3s' form file.
    /// </summary>
    public abstract class FormParameter
    {
        protected FormParameter()
        {
        }
    }

    /// <summary>
    /// Represents a message to override the text of a form element by text element id.
    /// </summary>
    public sealed class FormTextOverride : FormParameter
    {
        /// <summary>
        /// Gets the id of the text element to be overridden.
        /// </summary>
        public string TextElementId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the index number in string form.
        /// </summary>
        public string PromptIndexNumber
        {
            get;
            private set;
        }

        internal int? PromptIndex
        {
            get;
            private set;
        }

        internal bool IsButton
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormTextOverride"/> from a text element id and prompt index number.
        /// </summary>
        public FormTextOverride(string textElementId, int indexNumber)
            : this(textElementId, indexNumber, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormTextOverride"/> from a text element id and prompt index number.
        /// </summary>
        public FormTextOverride(string textElementId, int indexNumber, bool isButton)
        {
            this.TextElementId = textElementId;
            this.IsButton = isButton;
            this.PromptIndex = indexNumber;
            // Button indexes are written as raw numbers. Text indexes are wrapped as a prompt
            // placeholder, such as "<?ivPROMPT12?>".
            if (this.IsButton)
            {
                // This uses the current culture, while the text branch below uses the invariant
                // culture.
                this.PromptIndexNumber = indexNumber.ToString();
            }
            else
            {
                this.PromptIndexNumber = string.Format("<?ivPROMPT{0}?>", indexNumber.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormTextOverride"/> from a text element id and prompt text.
        /// </summary>
        public FormTextOverride(string textElementId, string text)
            : this(textElementId, text, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormTextOverride"/> from a text element id and prompt text.
        /// </summary>
        public FormTextOverride(string textElementId, string text, bool literal)
            : this(textElementId, text, literal, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormTextOverride"/> from a text element id and prompt text.
        /// </summary>
        public FormTextOverride(string textElementId, string text, bool literal, bool isButton)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            // Non-literal text is kept exactly as given, so a leading digit would be read as a
            // prompt index.
            if (literal)
            {
                if (text.Length == 0)
                {
                    // a zero-length prompt isn't allowed, so a single space is used instead.
                    text = " ";
                }
                else if (text.Length > 0 && text[0] >= '0' && text[0] <= '9')
                {
                    // We add a leading space to the string, so the prompt gets treated
                    // as a literal instead of a prompt index number, since the leading space
                    // prompt is not a valid prompt index
                    text = " " + text;

                }
            }
            this.TextElementId = textElementId;
            this.PromptIndexNumber = text;
            this.IsButton = isButton;
        }

        /// <summary>
        /// Converts the current structure to its text representation.
        /// </summary>
        public override string ToString()
        {
            char marker = IsButton ? 'B' : 'T';
            return String.Format("{0}{1},{2}", marker, TextElementId, PromptIndexNumber);
        }
    }

    /// <summary>
    /// Represents a message to override the state of a form button.
    /// </summary>
    public sealed class FormButtonOverride : FormParameter
    {
        /// <summary>
        /// Gets the id of the button to be overridden.
        /// </summary>
        internal string ButtonId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the state to be overridden.
        /// </summary>
        internal FormButtonState ButtonState
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormButtonOverride"/> from a button id and state.
        /// </summary>
        public FormButtonOverride(int buttonId, FormButtonState state) :
            this(((char)(buttonId + (int)'0')).ToString(), state)
        {
            if (buttonId < 0 || buttonId > 9)
                throw new ArgumentOutOfRangeException("buttonId");
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormButtonOverride"/> from a button id and state.
        /// </summary>
        public FormButtonOverride(string buttonId, FormButtonState state)
        {
            this.ButtonId = buttonId;
            this.ButtonState = state;
        }

        /// <summary>
        /// Converts the current structure to its text representation.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("B");
            sb.Append(ButtonId).Append(',');
            switch (ButtonState)
            {
                case FormButtonState.Up: sb.Append('0'); break;
                case FormButtonState.Down: sb.Append('1'); break;
                case FormButtonState.Hide: sb.Append('H'); break;
                case FormButtonState.Show: sb.Append('S'); break;
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Represents a message to override the text of a form prompt element by prompt element id.
    /// </summary>
    public sealed class FormPromptTextOverride : FormParameter
    {
        /// <summary>
        /// Gets the id of the prompt element to be overridden.
        /// </summary>
        public string LabelId
        {
            get;
            private set;
        }


        public string Text
        {
            get;
            private set;
        }

        internal int? PromptId
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormPromptTextOverride"/> from a label element id.
        /// </summary>
        public FormPromptTextOverride(string labelId)
            : this(labelId, " ")
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormPromptTextOverride"/> from a label element id.
        /// </summary>
        public FormPromptTextOverride(string labelId, int promptId) :
            this(labelId, string.Format("<?ivPROMPT{0}?>", promptId))
        {
            this.PromptId = promptId;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormPromptTextOverride"/> from a label element id.
        /// </summary>
        public FormPromptTextOverride(string labelId, string text)
        {
            // Empty text becomes a single space, because a zero-length prompt is not allowed.
            if (string.IsNullOrEmpty(labelId))
                throw new ArgumentNullException("labelId");

            this.LabelId = labelId;
            if (String.IsNullOrEmpty(text))
            {
                this.Text = " ";
            }
            else
            {
                this.Text = text;
            }
        }

        /// <summary>
        /// Converts the current structure to its text representation.
        /// </summary>
        public override string ToString()
        {
            return String.Format("T{0},{1}", LabelId, Text);
        }
    }

    /// <summary>
    /// Represents a message to override the text of a form prompt element by button element id.
    /// </summary>
    public sealed class FormButtonTextOverride : FormParameter
    {
        /// <summary>
        /// Gets the button to be overridden.
        /// </summary>
        public string ButtonId
        {
            get;
            private set;
        }


        public string Text
        {
            get;
            private set;
        }

        internal int? PromptId
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormButtonTextOverride"/> from a label element id.
        /// </summary>
        public FormButtonTextOverride(string buttonId)
            : this(buttonId, " ")
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormButtonTextOverride"/> from a label element id.
        /// </summary>
        public FormButtonTextOverride(string buttonId, int promptId) :
            this(buttonId, string.Format("<?ivPROMPT{0}?>", promptId))
        {
            this.PromptId = promptId;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormButtonTextOverride"/> from a label element id.
        /// </summary>
        public FormButtonTextOverride(string buttonId, string promptText)
        {
            if (String.IsNullOrEmpty(buttonId))
                throw new ArgumentNullException("buttonId");

            this.ButtonId = buttonId;
            if (String.IsNullOrEmpty(promptText))
            {
                this.Text = " ";
            }
            else
            {
                this.Text = promptText;
            }
        }

        /// <summary>
        /// Converts the current structure to its text representation.
        /// </summary>
        public override string ToString()
        {
            return String.Format("B{0},{1}", ButtonId, Text);
        }
    }

    /// <summary>
    /// Represents a message to override the source of an image.
    /// </summary>
    public sealed class FormImageSourceOverride : FormParameter
    {
        /// <summary>
        /// Gets the id image to be overridden.
        /// </summary>
        public string ImageId
        {
            get;
            private set;
        }


        public string Source
        {
            get;
            private set;
        }
        /// <summary>
        /// Initializes a new instance of <see cref="FormImageSourceOverride"/> from an image element id and source image/path.
        /// </summary>
        public FormImageSourceOverride(string imageId, string source)
        {			
            if (String.IsNullOrEmpty(imageId))
                throw new ArgumentNullException("imageId");
            if (String.IsNullOrEmpty(source))
                throw new ArgumentNullException("source");

            this.ImageId = imageId;
            // Unreachable: an empty source has already thrown above.
            if (String.IsNullOrEmpty(source))
            {
                this.Source = " ";
            }
            else
            {
                this.Source = source;
            }
        }

        /// <summary>
        /// Converts the current structure to its text representation.
        /// </summary>
        public override string ToString()
        {
            return String.Format("I{0},{1}", ImageId, Source);
        }
    }

    /// <summary>
    /// Represents a message to override the image state of a form element by text element id.
    /// </summary>
    public sealed class FormImageStateOverride : FormParameter
    {
        /// <summary>
        /// Gets the ID of the text element of the image to be overridden.
        /// </summary>
        public string ImageId
        {
            get;
            private set;
        }
        
        public FormImageState ImageState
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FormImageStateOverride"/>.
        /// </summary>
        public FormImageStateOverride(string imageId, FormImageState imageState)
        {
            if (String.IsNullOrEmpty(imageId))
                throw new ArgumentNullException("imageId");
            // Undefined enum values are rejected, so ToString's fallback branch only applies to
            // defined states other than Show and Hide.
            if (!Enum.IsDefined(typeof(FormImageState), imageState))
                throw new InvalidEnumArgumentException("imageState", (int)imageState, typeof(FormImageState));

            this.ImageId = imageId;
            this.ImageState = imageState;
        }

        /// <summary>
        /// Converts the current structure to its text representation.
        /// </summary>
        public override string ToString()
        {
            switch (ImageState)
            {
                case FormImageState.Show: return String.Format("I{0},S", ImageId);
                case FormImageState.Hide: return String.Format("I{0},H", ImageId);
                default: return String.Format("I{0},", ImageId);
            }
        }
    }
}
