/*
 * Masks sensitive parts of a raw message, such as card track data, without changing the caller's
 * array. Segments are offset and count views into the message, and reads always go through the
 * current array. Any scrub first calls Fork, which clones the array once, so all later writes land
 * in the private copy. GetScrubbedMessage returns whichever array is current, which is the
 * caller's own array if nothing was forked. The track methods keep the first six and last four
 * account digits plus seven bytes after the following separator, and replace the rest with '*'.
 */
using System;

namespace MsrLib {
    internal class ScrubbedMessage
    {
        /// <summary>
        /// Only callers set this, through IsFullyScrubbed; no scrub method reads or changes it.
        /// </summary>
        private bool _scrubbed;
        private bool _forked;
        private byte[] _msg;

        public ScrubbedMessage(byte[] message)
        {
            _msg = message;
        }

        public bool IsFullyScrubbed
        {
            get
            {
                return _scrubbed;
            }
            set
            {
                _scrubbed = value;
            }
        }

        public int Length
        {
            get
            {
                return _msg.Length;
            }
        }

        /// <summary>
        /// True once any scrub or GetContentsForScrubbing has forked the array, even if the range
        /// written was empty.
        /// </summary>
        public bool Scrubbed
        {
            get
            {
                return _forked;
            }
        }

        public byte[] GetScrubbedMessage()
        {
            return _msg;
        }

        public Segment FullMessage
        {
            get
            {
                return new Segment(this);
            }
        }

        // copy the original message before the first change so the caller's buffer stays untouched
        private byte[] Fork()
        {
            // Cloning only once keeps earlier scrubs in place. Segments hold the ScrubbedMessage
            // rather than the array, so they all see the copy after the fork.
            if (!_forked)
            {
                _msg = (byte[]) _msg.Clone();
                _forked = true;
            }

            return _msg;
        }

        public struct Segment
        {
            private readonly ScrubbedMessage msg;
            private readonly int Offset;
            public readonly int Count;

            private const byte DEFAULT_SCRUB_VALUE = (byte) '*';
            private const byte T1_NAME_DELIM = (byte) '^';

            /// <summary>
            /// Covers the whole message, from offset 0 for its full length.
            /// </summary>
            public Segment(ScrubbedMessage message)
                : this(message, 0, message.Length)
            {
            }

            private Segment(ScrubbedMessage message, int offset, int count)
            {
                msg = message;
                Offset = offset;
                Count = count;
            }

            public Segment GetSubsegment(int offset, int count)
            {
                if (offset < 0)
                    throw new ArgumentOutOfRangeException("offset", offset, "Offset may not be negative");
                if (count < 0)
                    throw new ArgumentOutOfRangeException("count", count, "Count may not be negative");
                // Comparing by subtraction keeps offset + count from overflowing, and an offset
                // past the end makes Count - offset negative, so the call throws. With Count 10
                // and offset 4, count may be at most 6.
                if (Count - offset < count)
                    throw new ArgumentException("Offset and count must refer to a subsegment entirely contained within this segment");

                return new Segment(msg, Offset + offset, count);
            }

            public Segment GetFieldSubsegment(int field_start, byte delimiter, out int next_field_start)
            {
                if (field_start < 0)
                    throw new ArgumentOutOfRangeException("field_start", field_start, "Offset may not be negative");
                if (field_start > Count)
                    throw new ArgumentOutOfRangeException("field_start", field_start, "Offset must lie within the segment.");

                // next_field_start skips the delimiter when one was found and equals Count at the
                // end of the segment. For "ab^cd" with '^' from 0, the field is "ab" and the next
                // start is 3.
                int field_end = GetFieldEnd(field_start, delimiter);
                next_field_start = field_end + (field_end == Count ? 0 : 1);
                return new Segment(msg, Offset + field_start, field_end - field_start);
            }

            public Segment this[int offset, int count]
            {
                get
                {
                    return GetSubsegment(offset, count);
                }
            }

            public Segment Skip(int count)
            {
                // Drops the first count bytes; a count larger than Count throws from
                // GetSubsegment.
                return GetSubsegment(count, Count - count);
            }

            public ArraySegment<byte> Contents
            {
                get
                {
                    // The current array is read on each call, so the view reflects a fork that
                    // happened earlier. An ArraySegment taken before the fork keeps pointing at
                    // the caller's array.
                    return new ArraySegment<byte>(msg._msg, Offset, Count);
                }
            }

            public ArraySegment<byte> GetContentsForScrubbing()
            {
                // Forks first, so writes into the returned bytes never reach the caller's original
                // array.
                return new ArraySegment<byte>(msg.Fork(), Offset, Count);
            }

            public int GetFieldEnd(int start, byte delimiter)
            {
                // Searches only inside this segment and returns a position relative to its start,
                // or Count when the delimiter is absent.
                int index = Array.IndexOf<byte>(msg._msg, delimiter, Offset + start, Count - start);
                if (index >= 0)
                    return index - Offset;

                return Count;
            }

            public int IndexOf(byte b, int start)
            {
                int index = Array.IndexOf<byte>(msg._msg, b, Offset + start, Count - start);
                if (index >= 0)
                    return index - Offset;

                // Unlike GetFieldEnd, a miss returns -1 here.
                return index;
            }

            public void Scrub()
            {
                Scrub(DEFAULT_SCRUB_VALUE);
            }

            /// <summary>
            /// Forks even when Count is 0.
            /// </summary>
            public void Scrub(byte b)
            {
                byte[] data = msg.Fork();
                for (int i = Offset; i < Offset + Count; ++i)
                    data[i] = b;
            }

            public void Scrub(Converter<byte, byte> scrubMethod)
            {
                byte[] data = msg.Fork();
                for (int i = Offset; i < Offset + Count; ++i)
                    data[i] = scrubMethod(data[i]);
            }

            /// <summary>
            /// start and end are relative to the segment; an end at or before start writes nothing.
            /// </summary>
            private void ScrubRange(int start, int end)
            {
                byte[] data = msg.Fork();
                for (int i = Offset + start; i < Offset + end; ++i)
                    data[i] = DEFAULT_SCRUB_VALUE;
            }

            /// <summary>
            /// Acts only on segments that start with 'B'. The account number runs from 1 to the
            /// first '^'. For "B1234567890123456^NAME^..." it keeps "B123456" and the last four
            /// digits, masks the six in between, leaves the name, keeps the seven bytes after the
            /// second '^' and masks everything after them.
            /// </summary>
            public void ScrubTrack1()
            {
                int length = Count;
                if (length == 0)
                    return;

                if (msg._msg[Offset] != (byte) 'B')
                    return;

                int pan_start = 1;
                int pan_end = IndexOf(T1_NAME_DELIM, pan_start);
                if (pan_end > length)
                    pan_end = length;

                // keep the first six and last four digits of the account number
                ScrubRange(pan_start + 6, pan_end - 4);

                int name_start = pan_end + 1;
                int name_end = IndexOf(T1_NAME_DELIM, name_start);

                // keep expiration date and service code
                ScrubRange(name_end + 1 + 7, length);
            }

            /// <summary>
            /// '=' is the default separator between the account number and the rest.
            /// </summary>
            public void ScrubTrack2()
            {
                ScrubTrack2((byte) '=');
            }

            /// <summary>
            /// With "1234567890123456=" followed by data, pan_end is 16. Bytes 6-11 are masked,
            /// bytes 0-5, 12-15 and 17-23 are kept, and every byte from 24 on is masked.
            /// </summary>
            public void ScrubTrack2(byte separator)
            {
                int length = Count;
                if (length == 0)
                    return;

                int pan_end = IndexOf(separator, 0);
                // With no separator, pan_end becomes -8. The first range is then empty and the
                // second starts at -8 + 1 + 7 = 0, so the whole segment is masked.
                if (pan_end < 0)
                    pan_end = -8;
                if (pan_end > length)
                    pan_end = length;

                ScrubRange(6, pan_end - 4);
                ScrubRange(pan_end + 1 + 7, length);
            }

            public void ScrubPan()
            {
                // Segments of ten bytes or fewer stay as they are. Longer ones keep six leading
                // and four trailing bytes; with 16 bytes, positions 6-11 are masked.
                if (Count > 10)
                    ScrubRange(6, Count - 4);
            }
        }
    }
}
