using System;
using BelsaRix.Ipc.Comm;

namespace BelsaRix.Ipc.NamedPipes
{
    /// <summary>
    /// What both pipe ends share: the handle, the pipe name, framed reads and writes through
    /// NamedPipeWrapper and the dispose pattern. Subclasses open (Connect) and close the pipe.
    /// </summary>
    public abstract class APipeConnection : IInterProcessConnection
    {
        /// <summary>
        /// Handle of the open pipe; a field so that TryConnect can pass it as an out argument.
        /// </summary>
        protected PipeHandle Handle = new PipeHandle();

        protected string Name;

        /// <summary>
        /// Largest message Read/ReadBytes accept; a longer one fails with NamedPipeIOException.
        /// </summary>
        protected int maxReadBytes;

        protected bool disposed = false;

        public int NativeHandle
        {
            get
            {
                CheckIfDisposed();
                return Handle == null ? -1 : Handle.Handle.ToInt32();
            }
        }

        public abstract void Connect();

        public abstract void Close();

        /// <summary>
        /// Reads one message as UTF-8 text; blocks until the other end has written it.
        /// </summary>
        public string Read()
        {
            CheckIfDisposed();
            return NamedPipeWrapper.Read(Handle, maxReadBytes);
        }

        public byte[] ReadBytes()
        {
            CheckIfDisposed();
            return NamedPipeWrapper.ReadBytes(Handle, maxReadBytes);
        }

        /// <summary>
        /// Writes the text as one message (UTF-8).
        /// </summary>
        public void Write(string text)
        {
            CheckIfDisposed();
            NamedPipeWrapper.Write(Handle, text);
        }

        public void WriteBytes(byte[] bytes)
        {
            CheckIfDisposed();
            NamedPipeWrapper.WriteBytes(Handle, bytes);
        }

        public InterProcessConnectionState GetState()
        {
            CheckIfDisposed();
            return Handle == null ? InterProcessConnectionState.NotSet : Handle.State;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the pipe once; also run from the finalizers (disposing false), since the open
        /// stream is held by NamedPipeWrapper until it is closed.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed)
                return;
            try
            {
                NamedPipeWrapper.Close(Handle);
            }
            catch
            {
            }
            disposed = true;
        }

        protected void CheckIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name, "The pipe connection is disposed.");
        }
    }
}
