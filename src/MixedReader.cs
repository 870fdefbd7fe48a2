/*
 * Wraps a non-seekable input stream so that it can be read as raw blocks or as text lines. A
 * pushback list holds bytes that were read ahead, and Read, ReadByte and ReadLine hand those out
 * before touching the input. ReadToDelimiter scans ahead in 1024-byte blocks for an ASCII
 * delimiter, returns the bytes before it and pushes the delimiter and everything after it back.
 * ReadLine also pushes back the byte that follows a lone carriage return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvvaRo.Utilities
{


	internal class MixedReader:Stream, IDisposable
	{
		Stream input;
        /// <summary>
        /// Bytes taken from the input but not yet returned; index 0 is the next byte any read hands
        /// out.
        /// </summary>
        List<byte> pushback = new List<byte>();

        public MixedReader(Stream input)
        {
            this.input = input;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// Besides flushing the input, this drops every pushed-back byte.
        /// </summary>
        public override void Flush() { input.Flush(); pushback.Clear(); }
        public override long Length { get { throw new NotSupportedException("Can't take the length of a MixedReader Stream."); } }
        public override long Position
        {
            get { throw new NotSupportedException("Can't get Position of a MixedReader Stream."); }
            set { throw new NotSupportedException("Can't set Position of a MixedReader Stream."); }
        }
        /// <summary>
        /// Keeps calling Read until count bytes arrive or Read returns 0, so a result smaller than
        /// count means the input ended. For example, reads of 600 and then 424 fill a 1024-byte
        /// request.
        /// </summary>
        public int BlockingRead(byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                int r = Read(buffer, offset + read, count - read);
                if (r == 0)
                    break;//no more bytes left to read? Just return.
                read += r;
            }
            return read;
        }
        /// <summary>
        /// Serves from pushback first. When pushback is shorter than count, it makes one input read
        /// for the rest, so the result can still be short before the end of the stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int read;
            if (pushback.Count == 0) read = input.Read(buffer, offset, count);
            else if (pushback.Count >= count)
            {
                Array.Copy(pushback.ToArray(), 0, buffer, offset, count);
                pushback.RemoveRange(0, count);
                read = count;
            }
            else
            {
                Array.Copy(pushback.ToArray(), 0, buffer, offset, pushback.Count);
                read = pushback.Count;
                pushback.Clear();
                read += input.Read(buffer, offset + read, count - read);
            }
            return read;
        }
        /// <summary>
        /// Returns the bytes before the first occurrence of the delimiter and leaves the delimiter
        /// in pushback for the next read. It throws EndOfStreamException if the input ends first.
        /// </summary>
        public byte[] ReadToDelimiter(string delimiter)
        {
            List<byte> ret = new List<byte>(102400);
            byte[] searcharray = System.Text.Encoding.ASCII.GetBytes(delimiter);
            byte[] read = new byte[1024];
            List<byte> search = null;
            int index = -1;
            // Highest window index at which a candidate still leaves room to compare the whole
            // delimiter. With a 7-byte delimiter this is 1024 - 7 - 4 = 1013.
            int searchlimit = read.Length - searcharray.Length - 4;
            int readcount;
            while (true)
            {
                // An index of -1 means the window holds no candidate, so the whole window moves to
                // ret and a fresh block is read.
                if (index == -1)
                {
                    if (search != null) ret.AddRange(search);
                    readcount = this.BlockingRead(read, 0, read.Length);
                    if (readcount == 0) throw new EndOfStreamException("The stream ended before " + delimiter + ".");
                    search = new List<byte>(new ArraySegment<byte>(read, 0, readcount));
                }
                else if (index > searchlimit)
                {
                    // Slides the window forward by searchlimit bytes and refills it, so a
                    // delimiter split across two blocks can still be matched whole.
                    ret.AddRange(search.GetRange(0, searchlimit));
                    search.RemoveRange(0, searchlimit);
                    readcount = this.BlockingRead(read, 0, searchlimit);
                    if (readcount == 0) throw new EndOfStreamException("The stream ended before " + delimiter + ".");
                    search.AddRange(new ArraySegment<byte>(read, 0, readcount));
                    index = 0;
                }
                else
                {
                    // On a mismatch, the scan below moves on to the next occurrence of the
                    // delimiter's first byte.
                    if (match(search.GetRange(index, searcharray.Length), searcharray))
                    {//We found the searchstring!
                        pushback.AddRange(search.GetRange(index, search.Count - index));
                        ret.AddRange(search.GetRange(0, index));
                        break;
                    }
                }
                // Returns -1 when no further candidate exists in the window.
                index = search.FindIndex(index + 1, search.Count - index - 1, what => what == searcharray[0]); //+1 to not look in the same spot twice. -1 because the index is zero-based
            }
            //check if there's a trailing \n and \r
            if (ret[ret.Count - 1] == 10/*\n*/)
            {
                // A trailing \n, or \r\n, before the delimiter goes back to pushback rather than
                // into the data. Inserting at index 0 keeps \r ahead of \n.
                ret.RemoveAt(ret.Count - 1);
                pushback.Insert(0, 10);
                if (ret[ret.Count - 1] == 13/*\r*/)
                {
                    ret.RemoveAt(ret.Count - 1);
                    pushback.Insert(0, 13);
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Expects search to hold at least match.Length bytes.
        /// </summary>
        private bool match(List<byte> search, byte[] match)
        {
            for (int i = 0; i < match.Length; i++) if (search[i] != match[i]) return false;
            return true;
        }
        public override int ReadByte()
        {
            int ret;
            if (pushback.Count > 0)
            {
                ret = pushback[0];
                pushback.RemoveAt(0);
            }
            else ret = input.ReadByte();
            return ret;
        }

        /// <summary>
        /// Reads up to \n, \r or \r\n and returns the text without the terminator, mapping each
        /// byte straight to a char. A zero byte or the end of the stream also stops the line, and
        /// at the end of the stream the result is empty.
        /// </summary>
        public virtual string ReadLine()
        {
            StringBuilder ret = new StringBuilder();
            int val = ReadByte();
            bool done = false;
            while (!done && val > 0)
            {
                switch (val)
                {
                    case '\n':
                        done = true;
                        break;
                    case '\r':
                        done = true;
                        val = ReadByte();
                        // Peeks past the \r; any byte other than \n is put back to start the next
                        // line, so "a\rb" yields "a" and then "b".
                        if (val != -1 && val != '\n') pushback.Insert(0, (byte)val);
                        break;
                    default:
                        ret.Append(Convert.ToChar(val));
                        val = ReadByte();
                        break;
                }
            }
            return ret.ToString();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SetLength(long value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Only a call made through the IDisposable interface reaches this method, and it closes
        /// the wrapped input.
        /// </summary>
        void IDisposable.Dispose()
        {
            input.Close();
        }
    }
}
