/*
 * Splits raw serial text from a scale into frames. CR, LF, STX, ETX and EOT each end a frame, and
 * only clean, non-empty frames are yielded. The buffer persists across Push calls, so a frame may
 * span several chunks.
 */
using System.Collections.Generic;
using System.Text;

namespace BlazorApp1.Services
{
    public sealed class ScaleFrameDecoder
    {
        private readonly StringBuilder buffer = new();
        private bool invalid;
        /// <summary>
        /// Push is an iterator, so no characters are consumed until the caller enumerates the
        /// result.
        /// </summary>
        public IEnumerable<string> Push(string chunk)
        {
            foreach (var c in chunk)
            {
                if (c is '\r' or '\n' or '\x03' or '\x02' or '\x04')
                {
                    if (!invalid && buffer.Length > 0) { var frame = buffer.ToString(); buffer.Clear(); yield return frame; }
                    buffer.Clear(); invalid=false;
                    continue;
                }
                // A frame longer than 512 characters, or any other control character, marks it
                // invalid and drops text until the next terminator. For example, "12.5\x01kg\r"
                // yields nothing.
                if (c == '\t' || (c >= 32 && c <= 126)) { buffer.Append(c); if(buffer.Length>512){buffer.Clear();invalid=true;} }
                else { buffer.Clear(); invalid = true; }
            }
        }
    }
}
