/*
 * Reads and writes JSON documents as JSONNode trees. Saving goes through Serialize, which renders
 * the tree into a randomly suffixed temp file beside the target via SerializeToWriter. It then
 * moves that file into place with File.Replace or File.Move, retrying each stage with short
 * sleeps. Loading wraps a StreamReader in a JSONTextReader that keeps a circular char buffer
 * borrowed from a shared pool, then descends recursively from ReadNode, which dispatches on the
 * first non-whitespace character to the object, array, string, literal and number readers. Each
 * reader consumes exactly its own token and leaves the cursor on the next character, so the caller
 * can keep peeking from there.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Threading;

namespace Welremex.JSON
{
    public static class JSON
    {
        /// <summary>
        /// Writes the json to the file; false (after logging why, with no temp file left) when it could not.
        /// </summary>
        public static bool Serialize(string filePath, JSONNode rootNode, int prettyprint = 2)
        {
            // Bad arguments are checked before the try block, so they throw to the caller instead
            // of being logged and turned into a false result.
            if (rootNode == null) throw new ArgumentNullException("rootNode", "is null");

            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("is null or empty", "filePath");
            }
            // The suffix check is exact and case-sensitive: "data.JSON" or "data.json.bak" throws.
            if (!filePath.EndsWith(".json"))
            {
                throw new ArgumentException("Path does not end in .json: " + filePath);
            }
            // Both side files reuse the full target path plus a random number drawn by
            // Random.Next, e.g. "a.json.new.123" and "a.json.old.456", so they sit in the target's
            // directory as File.Replace needs.
            string tempPath = string.Format("{0}.new.{1}", filePath, Random.Next(0, 2000000000));
            string deletePath = string.Format("{0}.old.{1}", filePath, Random.Next(0, 2000000000));
            // Any exception escaping the stages below, including the IOExceptions thrown once
            // retries run out, ends in the catch at the bottom and becomes a false result.
            try
            {
                // actual write
                bool written = false;
                // Up to seven write attempts. A failed attempt can leave a partly written temp
                // file, which the next attempt overwrites because the StreamWriter path
                // constructor creates or truncates the file.
                for (int i = 0; i < 7 && !written; i++)
                {
                    try
                    {
                        // A failure to create the directory is only logged; if the directory
                        // really is missing, the write below fails and counts as a failed attempt.
                        Welremex.Helpers.IOHelper.CreateDirectoryFromFile(tempPath);
                    }
                    catch (Exception exc)
                    {
                        Log.WriteException("Error trying to make directory;", exc);
                    }

                    try
                    {
                        // The writer reports InvariantCulture as its FormatProvider, so any
                        // formatting done through the writer does not depend on the machine's
                        // culture.
                        using (JSONStreamWriter stream = new JSONStreamWriter(tempPath, CultureInfo.InvariantCulture))
                        {
                            SerializeToWriter(rootNode, stream, prettyprint);
                        }
                        // Set only after the using block has disposed the writer, so an exception
                        // while flushing on dispose also counts as a failed attempt.
                        written = true;
                    }
                    catch (Exception exc)
                    {
                        Log.WriteException("Error serializing json, retrying (try {0}):", exc, i);
                    }

                    // wait for the stream to flush. The flush within settings don't seem to work, we get corrupt JSON's if we don't wait.
                    Thread.Sleep(10);
                }
                if (!written) throw new IOException("Could not write json file: " + tempPath);
                // Checked once to choose between swapping over an existing target, which keeps its
                // old content at deletePath, and simply moving the temp file into place.
                bool fileExists = File.Exists(filePath);
                bool replaced = false;
                for(int i = 0; i < 7; i++)
                {
                    try
                    {
                        if (fileExists)
                            File.Replace(tempPath, filePath, deletePath);
                        else
                            File.Move(tempPath, filePath);
                        replaced = true;
                        break;
                    }
                    catch (Exception exc)
                    {
                        Log.WriteException("Exception replacing json file: ", exc);
                    }
                    // Reached only after a failure, since success breaks out first; seven tries
                    // give at most about 350 ms of sleeping before the IOException below.
                    Thread.Sleep(50);
                }
                if (!replaced) throw new IOException("Could not replace json file: " + filePath);
                // The backup exists only when Replace was used. Delete failures are logged and
                // never make the save fail, so a ".old." file can remain beside the target.
                if (fileExists)
                {
                    // cleanup attempts to delete the old file
                    for(int i = 0; i < 7; i++)
                    {
                        try
                        {
                            File.Delete(deletePath);
                            break;
                        }
                        catch (Exception exc)
                        {
                            Log.WriteException("Exception removing old json file: ", exc);
                        }
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                // Removes the temp file if writing or the swap failed, so a failed save does not
                // leave a ".new." file behind.
                Log.WriteException("Error serializing json (@{0}): ", ex, filePath);
                if (File.Exists(tempPath)) File.Delete(tempPath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes to any TextWriter with no temp file and no retries; the writer is handed straight
        /// to the node's own Serialize together with 1 and the prettyprint value.
        /// </summary>
        public static void SerializeToWriter(JSONNode rootNode, TextWriter writer, int prettyprint = 2)
        {
            if (rootNode == null) throw new ArgumentNullException("rootNode", "is null");
            if (writer == null) throw new ArgumentNullException("writer", "is null");


            rootNode.Serialize(writer, 1, prettyprint);
        }

        /// <summary>
        /// Try-style read that returns true with node set on success. It returns false with node
        /// null when the file is missing and errorIfNonExistent is false, when the file is empty,
        /// or when all ten parse attempts fail. A missing file with errorIfNonExistent true throws
        /// instead.
        /// </summary>
        public static bool Deserialize(string filePath, out JSONNode node, bool errorIfNonExistent = true, bool stringInterning = true)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("is null or empty", "filePath");
            if (!filePath.EndsWith(".json")) throw new ArgumentException("filePath does not end in .json: " + filePath);
            node = null;

            if (!File.Exists(filePath))
            {
                if (errorIfNonExistent) throw new ArgumentException("File does not exist: " + filePath, filePath);
                else return false;
            }

            // not all systems give out error for gibberish files, check here
            if (new System.IO.FileInfo(filePath).Length == 0) return false;

            // An empty file returns false above because ReadNode would otherwise throw on it at
            // once. Here, any exception, whether from a locked file or malformed text, causes a
            // retry after 10 ms, so malformed JSON is parsed ten times before false is returned.
            for (int j = 0; j < 10; j++)
            {
                try
                {
                    using (StreamReader stream = File.OpenText(filePath))
                    {
                        node = DeserializeFromReader(stream, stringInterning);
                        // Returning inside the using still disposes the StreamReader, and
                        // DeserializeFromReader has already given the pooled buffer back.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error deserializing JSON; retrying (try {0});", ex, j);
                }
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// Has no existence or empty-file check, unlike the overload above: a missing file fails
        /// all ten attempts, each one logged, and the method returns null instead of throwing.
        /// </summary>
        public static JSONNode Deserialize(string filePath, bool stringInterning = true)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("is null or empty", "filePath");
            if (!filePath.EndsWith(".json")) throw new ArgumentException("filePath does not end in .json: " + filePath);

            for (int j = 0; j < 10; j++)
            {
                try
                {
                    using (StreamReader stream = File.OpenText(filePath))
                    {
                        return DeserializeFromReader(stream, stringInterning);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error deserializing JSON (non-try version); retrying (try {0});", ex, j);
                }
                Thread.Sleep(10);
            }
            return null;
        }

        /// <summary>
        /// Parses one value from the start of the stream; any text after that value is neither read
        /// nor checked. Disposing the JSONTextReader only returns its pooled buffer, so the caller
        /// still owns and must close the StreamReader.
        /// </summary>
        public static JSONNode DeserializeFromReader(StreamReader jsonText, bool stringInterning = true)
        {
            using (JSONTextReader reader = new JSONTextReader(jsonText)) { return ReadNode(reader, stringInterning); }
        }


        /// <summary>
        /// StreamWriter whose only change is to report the format provider it was given, which lets
        /// Serialize write with InvariantCulture whatever the thread's culture.
        /// </summary>
        private class JSONStreamWriter : StreamWriter
        {
            private IFormatProvider format;

            public JSONStreamWriter(string path, IFormatProvider format) : base(path) { this.format = format; }

            public override IFormatProvider FormatProvider { get { return format; } }
        }

        /// <summary>
        /// Lookahead reader over a circular buffer: bufferIndex is the slot of the next unread
        /// char, and bufferLength counts valid chars from there, wrapping at buffer.Length. With a
        /// 4096 buffer, index 4090 and length 10, the data sits in slots 4090..4095 and then 0..3.
        /// </summary>
        private class JSONTextReader : IDisposable
        {
            /// <summary>
            /// Pooled buffers start at 4096 chars and are cleared when returned. Dispose returns
            /// whatever array the reader ends up holding, so an array enlarged by EnlargeBuffer is
            /// what goes back to the pool.
            /// </summary>
            private static ThreadedObjectPool<char[]> charBufferPool = new ThreadedObjectPool<char[]>(() => new char[4096], 3, obj => { Array.Clear(obj, 0, obj.Length); });
            private char[] buffer;
            private StreamReader reader;
            private int bufferIndex;
            private int bufferLength;

            public JSONTextReader(StreamReader reader)
            {
                if (reader == null) throw new ArgumentNullException("reader");
                this.reader = reader;
                this.buffer = charBufferPool.Get();
            }

            public bool IsEmpty
            {
                // Buffered chars alone make the reader non-empty; only with nothing buffered is
                // the underlying reader asked whether more input remains.
                get { return bufferLength == 0 && reader.Peek() < 0; }
            }

            public string ErrorString
            {
                // Builds a snapshot of the buffered, unconsumed text for error messages, with
                // control characters written as escapes so the message stays on one line. It
                // covers only what is already buffered, not the rest of the file.
                get
                {
                    string o;
                    int end = bufferIndex + bufferLength;
                    if (end >= buffer.Length)
                    {
                        o = new string(buffer, bufferIndex, buffer.Length - bufferIndex) + new string(buffer, 0, end % buffer.Length);
                    }
                    else
                    {
                        o = new string(buffer, bufferIndex, end - bufferIndex);
                    }
                    o = o.Replace("\r", "\\r");
                    o = o.Replace("\n", "\\n");
                    o = o.Replace("\t", "\\t");
                    o = o.Replace("\b", "\\b");
                    o = o.Replace("\f", "\\f");
                    return o;
                }
            }

            /// <summary>
            /// Skips only space, tab, CR and LF. At end of input it stops without error, and the
            /// caller's next Peek throws.
            /// </summary>
            public void SkipWhitespace()
            {
                while (!IsEmpty)
                {
                    switch (Peek())
                    {
                        case ' ':
                        case '\t':
                        case '\r':
                        case '\n':
                            Increment();
                            break;
                        default:
                            return;
                    }
                }
            }

            /// <summary>
            /// Returns the current char without consuming it, refilling the buffer first when it is
            /// empty; at end of input it throws InvalidOperationException instead of returning a
            /// marker value.
            /// </summary>
            public char Peek()
            {
                if (bufferLength == 0)
                {
                    if (reader.Peek() < 0) throw new InvalidOperationException("Reached end of reader");
                    ReadBuffer();
                }
                return buffer[bufferIndex];
            }

            /// <summary>
            /// Looks index chars ahead without consuming anything. EnsureBufferSize makes sure more
            /// than index chars are buffered, and the modulo maps that offset onto the circular
            /// array.
            /// </summary>
            public char PeekAt(int index)
            {
                EnsureBufferSize(index);
                return buffer[(bufferIndex + index) % buffer.Length];
            }

            /// <summary>
            /// Copies the next length chars into a string and consumes them, joining the array's
            /// tail and head when the run wraps. With a 4096 buffer, index 4094 and length 5, end
            /// is 4099, so 2 chars come from the tail and 3 from slots 0..2. Callers must already
            /// have that many chars buffered.
            /// </summary>
            public string GetString(int length)
            {
                int end = bufferIndex + length;
                string o;
                if (end >= buffer.Length)
                {
                    o = new string(buffer, bufferIndex, buffer.Length - bufferIndex) + new string(buffer, 0, end % buffer.Length);
                }
                else
                {
                    o = new string(buffer, bufferIndex, end - bufferIndex);
                }
                Increment(length);
                return o;
            }

            /// <summary>
            /// Consuming more than is buffered throws, which is why the token readers peek far
            /// enough ahead before calling this.
            /// </summary>
            public void Increment(int amount = 1)
            {
                if (amount > bufferLength) throw new Exception("Can't process [" + amount + "] of buffer as the buffer does not contain that much data.");
                bufferIndex = (bufferIndex + amount) % buffer.Length;
                bufferLength -= amount;
            }

            /// <summary>
            /// Loops until more than size chars are buffered, so PeekAt(size) can read its slot.
            /// Each pass doubles the array before refilling, even if the current array is not full,
            /// and it throws once the stream is exhausted.
            /// </summary>
            private void EnsureBufferSize(int size)
            {
                while (size >= this.bufferLength)
                {
                    if (reader.EndOfStream)
                    {
                        throw new Exception("Unexpected end of stream while ensuring buffer is sufficient for peeking");
                    }
                    EnlargeBuffer();
                    ReadBuffer();
                }
            }

            /// <summary>
            /// Array.Resize keeps every slot where it was, so a run that wrapped past the old end
            /// would be split. The chars that sat at the start of the old array are therefore
            /// copied just past the old end to make the run contiguous again: with an old size of
            /// 4096, index 4090 and length 10, slots 0..3 are copied to 4096..4099.
            /// </summary>
            private void EnlargeBuffer()
            {
                int oldLength = buffer.Length;
                Array.Resize(ref buffer, oldLength * 2);
                // This is to copy the part of the buffer that wasn't resized yet into the second part of the buffer.
                if (bufferIndex + bufferLength >= oldLength)
                {
                    Array.Copy(buffer, 0, buffer, oldLength, (bufferIndex + bufferLength) % oldLength);
                }
            }

            private void ReadBuffer()
            {
                // A full ring has no free space to fill; EnsureBufferSize makes room by enlarging
                // the array before it calls this.
                if (bufferLength == buffer.Length) { return; } // Buffer is full
                int end = bufferLength + bufferIndex;
                // When the data does not wrap, free space lies after the data and before
                // bufferIndex, so it is filled in that order. ReadBlock reads short only at end of
                // stream, so the second read adds nothing once the first has come up short.
                if (end < buffer.Length)
                {
                    bufferLength += reader.ReadBlock(buffer, end, buffer.Length - end);
                    bufferLength += reader.ReadBlock(buffer, 0, bufferIndex);
                    if (bufferLength > buffer.Length)
                    {
                        throw new Exception("Invalid state; somehow fitting more in buffer than possible");
                    }
                }
                else
                {
                    end = end % buffer.Length;
                    bufferLength += reader.ReadBlock(buffer, bufferIndex, buffer.Length - bufferIndex);
                    bufferLength += reader.ReadBlock(buffer, end, bufferIndex - end);
                    if (bufferLength > buffer.Length)
                    {
                        throw new Exception("Invalid state; somehow fitting more in buffer than possible");
                    }
                }
            }

            /// <summary>
            /// Gives the buffer back to the pool, which clears it; the reader must not be used
            /// after this call.
            /// </summary>
            public void Dispose()
            {
                charBufferPool.Return(buffer);
                buffer = null;
            }
        }

        /// <summary>
        /// Either case is accepted for the first letter of true, false and null, but the literal
        /// readers then require the remaining letters in lowercase, so "True" parses and "TRUE"
        /// throws.
        /// </summary>
        private static JSONNode ReadNode(JSONTextReader reader, bool stringInterning = true)
        {
            // If only whitespace remains, SkipWhitespace empties the input and Peek throws. The
            // end-of-file exception below is reached only when the input is already empty on
            // entry.
            while (!reader.IsEmpty)
            {
                reader.SkipWhitespace();
                switch (reader.Peek())
                {
                    case '"':
                        return new JSONNode(ReadString(reader, stringInterning));
                    case '{':
                        return ReadObject(reader, stringInterning);
                    case '[':
                        return ReadArray(reader, stringInterning);
                    case 't':
                    case 'T':
                        return ReadTrue(reader);
                    case 'f':
                    case 'F':
                        return ReadFalse(reader);
                    case 'n':
                    case 'N':
                        return ReadNull(reader);
                    case '-':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        return ReadNumber(reader);
                    default:
                        throw new Exception("Unexpected chars in .json, expected \", {, [, t, f or n. Got: " + reader.ErrorString);
                }
            }
            throw new Exception("Unexpected end of file, was still reading a node");
        }

        /// <summary>
        /// Consumes the '{' and reads pairs until '}'. Commas are simply skipped, so {"a":1 "b":2}
        /// and {,,} are accepted. Each pair is passed to SetAs in document order, so for a
        /// duplicate key, SetAs decides which value is kept.
        /// </summary>
        private static JSONNode ReadObject(JSONTextReader reader, bool stringInterning = true)
        {
            JSONNode node = new JSONNode(NodeType.Object);
            reader.Increment();
            while (true)
            {
                reader.SkipWhitespace();
                switch (reader.Peek())
                {
                    case '}':
                        reader.Increment();
                        return node;
                    case ',':
                        reader.Increment();
                        break;
                    case '"':
                        string identifier = ReadString(reader, stringInterning);
                        reader.SkipWhitespace();
                        if (reader.Peek() != ':') throw new Exception("Expected ':', got: " + reader.ErrorString);
                        reader.Increment();
                        reader.SkipWhitespace();
                        node.SetAs(identifier, ReadNode(reader, stringInterning));
                        break;
                    default:
                        throw new Exception("Expect '}', ',' or '\"' but got: " + reader.ErrorString);
                }
            }
        }

        /// <summary>
        /// Entered with the reader on the opening quote. It scans forward by offset with PeekAt
        /// without consuming, then consumes everything through the closing quote in one Increment.
        /// For the text a\nb followed by a quote, the offsets run 0 'a', 1-2 the escape, 3 'b', 4
        /// the quote, so 5 chars are consumed.
        /// </summary>
        private static string ReadString(JSONTextReader reader, bool internStrings = true)
        {
            reader.Increment(); // increment past the "
            StringBuilder sb = new StringBuilder();
            int index = 0;
            while (true)
            {
                switch (reader.PeekAt(index))
                {
                    case '\\': // Escape sequences
                        char nextChar = reader.PeekAt(index + 1);
                        switch (nextChar)
                        {
                            case 'b': // backspace
                                sb.Append('\b');
                                break;
                            case 'f': // form feed
                                sb.Append('\f');
                                break;
                            case 'n': // line feed \n
                                sb.Append('\n');
                                break;
                            case 'r': // carriage return \r
                                sb.Append('\r');
                                break;
                            case 't': // tab
                                sb.Append('\t');
                                break;
                            case '\\':
                            case '/':
                                sb.Append(nextChar);
                                break;
                            case '"': // Escape quotations
                                sb.Append('"');
                                break;
                            default:
                                Log.WriteError("Unsupported escape sequence:\\{0}", nextChar);
                                break;
                        }
                        index += 2;
                        break;
                    case '"': // closing quotation; end of string
                        index++;
                        reader.Increment(index);
                        string o = sb.ToString();
                        // With interning on, equal strings share one instance across documents.
                        // With it off, an already-interned instance is still reused, but new
                        // strings are not added to the intern pool.
                        if (internStrings)
                        {
                            return string.Intern(o);
                        }
                        else
                        {
                            string interned = string.IsInterned(o);
                            return interned == null ? o : interned;
                        }
                    default:
                        sb.Append(reader.PeekAt(index));
                        index++;
                        break;
                }
            }
        }

        /// <summary>
        /// Same pattern as ReadObject: consumes '[' and appends values until ']', skipping commas
        /// without checking where they appear.
        /// </summary>
        private static JSONNode ReadArray(JSONTextReader reader, bool stringInterning = true)
        {
            JSONNode node = new JSONNode(NodeType.Array);
            reader.Increment();
            while (true)
            {
                reader.SkipWhitespace();
                switch (reader.Peek())
                {
                    case ']':
                        reader.Increment();
                        return node;
                    case ',':
                        reader.Increment();
                        break;
                    default:
                        node.AddToArray(ReadNode(reader, stringInterning));
                        break;

                }
            }
        }

        /// <summary>
        /// Entered with the reader on the 't'; checks the next three characters by offset, then
        /// consumes all four at once.
        /// </summary>
        private static JSONNode ReadTrue(JSONTextReader reader)
        {
            if (reader.PeekAt(1) != 'r' || reader.PeekAt(2) != 'u' || reader.PeekAt(3) != 'e') throw new Exception("Expected 'rue' after 't', but found: " + reader.ErrorString);
            reader.Increment(4);
            return new JSONNode().SetAs(true);
        }

        private static JSONNode ReadFalse(JSONTextReader reader)
        {
            if (reader.PeekAt(1) != 'a' || reader.PeekAt(2) != 'l' || reader.PeekAt(3) != 's' || reader.PeekAt(4) != 'e') throw new Exception("Expected 'alse' after 'f', but found: " + reader.ErrorString);
            reader.Increment(5);
            return new JSONNode().SetAs<bool>(false);
        }

        private static JSONNode ReadNull(JSONTextReader reader)
        {
            if (reader.PeekAt(1) != 'u' || reader.PeekAt(2) != 'l' || reader.PeekAt(3) != 'l') throw new Exception("Expected 'ull' after 'n', but found: " + reader.ErrorString);
            reader.Increment(4);
            return new JSONNode((object)null);
        }

        /// <summary>
        /// Scans forward over characters allowed in a number, then takes them with one GetString.
        /// Any 'e', 'E' or '.' makes the value a double, otherwise it is a long, so "12" is a long
        /// while "1.5" and "1e3" are doubles. Signs are accepted at any position, and the order of
        /// the characters is not checked here.
        /// </summary>
        private static JSONNode ReadNumber(JSONTextReader reader)
        {
            int index = 0;
            bool ReadInFloatingPart = false;
            // The number ends only at a character outside the allowed set, so some other character
            // must follow it; PeekAt throws if the stream ends first.
            while (!reader.IsEmpty)
            {
                switch (reader.PeekAt(index))
                {
                    case 'e':
                    case 'E':
                    case '.':
                        ReadInFloatingPart = true;
                        index++;
                        break;
                    case '+':
                    case '-':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        index++;
                        break;
                    default:
                        string number = reader.GetString(index);
                        if (ReadInFloatingPart)
                        {
                            return new JSONNode().SetAs(Extensions.ChangeType<double>(number));
                        }
                        else
                        {
                            return new JSONNode().SetAs(Extensions.ChangeType<long>(number));
                        }
                }
            }
            throw new Exception("Unexpected end of file stream while parsing number.");
        }
    }
}
