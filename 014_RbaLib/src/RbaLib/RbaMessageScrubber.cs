using System;

namespace RbaLib
{
    // this class is not re-use safe
    internal class RbaMessageScrubber
    {
        private bool _forked;
        private byte[] _msg;

        public RbaMessageScrubber(byte[] msg)
        {
            _msg = msg;
        }

        public int Length { get { return _msg.Length; } }

        public bool Forked { get { return _forked; } }

        public byte[] ScrubbedMessage { get { return _msg; } }

        private byte[] Fork()
        {
            if (!_forked)
            {
                _msg = (byte[])_msg.Clone();
                _forked = true;
            }
            return _msg;
        }

        const byte FS = 0x1C;

        public int GetFieldEnd(int start)
        {
            int fsAt = IndexOf(FS, start);
            if (fsAt < 0)
                fsAt = _msg.Length;
            return fsAt;
        }

        public int IndexOf(byte b, int start)
        {
            return Array.IndexOf(_msg, b, start);
        }

        // Scrubs from start to end non-inclusive.
        public void ScrubRange(int start, int end)
        {
            byte[] msg = this.Fork();
            for (int i = start; i < end; ++i)
                msg[i] = (byte)'*';
        }

        const byte T1_START = (byte)'B';
        const byte T1_FIELD_DELIM = (byte)'^';

        // Scrubs from between the pan start and pan end delimiters
        // until the end of the message. In other words, a track 1
        // starting at index start and ending at stop.
        public void ScrubTrack1(int start, int stop)
        {
            if (start == stop || _msg[start] != T1_START)
                return;
			// if track2-%DT?<%-track1-$<%, we only want the first track.
            int pan_start = start + 1;
            int pan_end = IndexOf(T1_FIELD_DELIM, pan_start);
			// Limits the PAN end to this track when the next '^' falls beyond stop or belongs to a
			// following track.
			if (pan_end > stop) pan_end = stop;
            ScrubRange(pan_start + 6, pan_end - 4);

            int name_start = pan_end + 1;
            int name_end = IndexOf(T1_FIELD_DELIM, name_start);
            ScrubRange(name_end + 1 + 7, stop);	// scrub beyond to end
        }

        const byte T2_FIELD_DELIM = (byte)'=';

        public void ScrubTrack2(int start, int stop)
        {
            ScrubTrack2(start, stop, T2_FIELD_DELIM);
        }

        // scrubs from the start of the Track 2 data to the
        // delimiter, and everything after the delimiter
        // to the stop value (including the delim)
        public void ScrubTrack2(int start, int stop, byte separator)
        {
            if (start == stop)
                return;
            int pan_end = IndexOf(separator, start);
            // in case we do some nefarious, non-routing, track2,
            // where the separator is missing
            // like array entry 23 or 87, %TP?<%
            if (pan_end < 0)
                pan_end = start - 8;
            if (pan_end > stop)
                pan_end = stop;
            ScrubRange(start + 6, pan_end - 4);
            ScrubRange(pan_end + 1 + 7, stop);
        }

        public void ScrubPan(int start, int stop)
        {
            // PANs of 10 characters or fewer are not masked. Otherwise the first 6 and last 4
            // characters are kept.
            if (stop >= start && stop - start <= 10) // arbitrary
                return;
            ScrubRange(start + 6, stop -4);
        }
    }
}
