/*
 * Fans text output out to several writers at once, so one log line can reach the console and a
 * file together. Each Write and WriteLine overload forwards the same call, with the same
 * arguments, to every writer in array order, and the formatting overloads pass format and
 * arguments on so each inner writer does its own formatting. Flush and Close likewise visit each
 * writer, while Encoding is taken from the first one. The array given to the constructor is kept
 * by reference, not copied, and is the only state the members share.
 */
using System;
using System.IO;
using System.Text;


namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading
{
    public class CustomTextWriter : TextWriter
    {
        /// <summary>
        /// Writers receive calls in array order; a writer that throws stops the call before later
        /// writers in the array receive it.
        /// </summary>
        public TextWriter[] Writers { get; private set; }

        /// <summary>
        /// An empty array is rejected; a null array fails on the Length read with a
        /// NullReferenceException, and null entries are not checked.
        /// </summary>
        public CustomTextWriter(TextWriter[] writers)
        {
            if (writers.Length < 1)
            {
                throw new Exception("Invalid TextWriter Array: Length must be greater or equal than 1");
            }
            Writers = writers;
        }

        public override Encoding Encoding
        {
            // Reports only the first writer's encoding; the other writers may use different
            // encodings.
            get { return Writers[0].Encoding; }
        }

        /// <summary>
        /// Closes every writer, including any also used elsewhere, such as console output passed in
        /// by the caller. Dispose is not overridden, so disposing this writer runs the base Dispose
        /// and never reaches this method, leaving the inner writers open; callers must call Close.
        /// </summary>
        public override void Close()
        {
            foreach (var tw in Writers)
            {
                tw.Close();
            }
        }

        /// <summary>
        /// Buffered inner writers keep text until flushed, so call this when output must be visible
        /// before Close.
        /// </summary>
        public override void Flush()
        {
            foreach (var tw in Writers)
            {
                tw.Flush();
            }
        }

        #region Write
        /// <summary>
        /// Each forwarding overload hands the call to the inner writer unchanged, so the inner
        /// writer's own format provider and settings apply rather than this writer's.
        /// </summary>
        public override void Write(char[] buffer)
        {
            foreach (var tw in Writers)
            {
                tw.Write(buffer);
            }
        }

        public override void Write(char[] buffer, int index, int count)
        {
            foreach (var tw in Writers)
            {
                tw.Write(buffer, index, count);
            }
        }

        public override void Write(ulong value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(bool value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(char value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(uint value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(decimal value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(string value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(double value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(float value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(int value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(long value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        public override void Write(object value)
        {
            foreach (var tw in Writers)
            {
                tw.Write(value);
            }
        }

        /// <summary>
        /// Format and arguments are passed on unformatted, so each inner writer formats them itself
        /// and each argument's ToString runs once per writer.
        /// </summary>
        public override void Write(string format, params object[] arg)
        {
            foreach (var tw in Writers)
            {
                tw.Write(format, arg);
            }
        }

        public override void Write(string format, object arg0)
        {
            foreach (var tw in Writers)
            {
                tw.Write(format, arg0);
            }
        }

        public override void Write(string format, object arg0, object arg1)
        {
            foreach (var tw in Writers)
            {
                tw.Write(format, arg0, arg1);
            }
        }

        public override void Write(string format, object arg0, object arg1, object arg2)
        {
            foreach (var tw in Writers)
            {
                tw.Write(format, arg0, arg1, arg2);
            }
        }
        #endregion

        #region WriteLine
        /// <summary>
        /// WriteLine overloads call the inner writers' WriteLine, so each appends its own NewLine
        /// rather than this writer's.
        /// </summary>
        public override void WriteLine(char[] buffer)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(buffer);
            }
        }

        public override void WriteLine(char[] buffer, int index, int count)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(buffer, index, count);
            }
        }

        public override void WriteLine(ulong value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(bool value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(char value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(uint value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(decimal value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(string value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        /// <summary>
        /// Writes only a line break to every writer.
        /// </summary>
        public override void WriteLine()
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine();
            }
        }

        public override void WriteLine(double value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(float value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(int value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(long value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(object value)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(value);
            }
        }

        public override void WriteLine(string format, params object[] arg)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(format, arg);
            }
        }

        public override void WriteLine(string format, object arg0)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(format, arg0);
            }
        }

        public override void WriteLine(string format, object arg0, object arg1)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(format, arg0, arg1);
            }
        }

        public override void WriteLine(string format, object arg0, object arg1, object arg2)
        {
            foreach (var tw in Writers)
            {
                tw.WriteLine(format, arg0, arg1, arg2);
            }
        }
        #endregion
    }
}
