using System;

namespace RbaLib.Upp.Configuration.Audio
{

    /// <summary>
    /// The definition of a single audio cue on a UPP device.
    /// </summary>
    internal class AudioCue
    {

        /// <summary>
        /// Gets the name of the .wav file played when the cue is triggered.
        /// </summary>
        /// <remarks>
        /// File is case-sensitive!
        /// </remarks>
        public string File { get; }

        /// <summary>
        /// Gets a value indicating whether the cue will be played or not.
        /// </summary>
        public bool Enabled { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioCue"/> class.
        /// </summary>
        /// <param name="file">File name of the .wav file to play</param>
        /// <param name="enabled">True if the audio cue is enabled</param>
        /// <exception cref="ArgumentNullException"/>
        public AudioCue(string file, bool enabled)
        {
            // An empty name is rejected the same as null, so File is never empty; both cases throw
            // ArgumentNullException rather than ArgumentException.
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentNullException(nameof(file));
            }

            // The name is stored exactly as given, with no case change, because the device matches
            // file names case-sensitively.
            File = file;
            Enabled = enabled;
        }
    }
}
