// Stands in for the HID stream (HidSharp's HidStream) of the machine's controller board: reports
// the host writes go to the board, reports the board sends wait here until the host reads them.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace ControllerBoard
{
    internal class BoardStream : Stream
    {
        private readonly ControllerBoard _board;
        private readonly BlockingCollection<byte[]> _reports = new BlockingCollection<byte[]>();

        public BoardStream(ControllerBoard board)
        {
            _board = board;
        }

        /// <summary>
        /// The device is gone: reads end and writes fail.
        /// </summary>
        public bool IsLost { get; private set; }

        public void Send(byte[] report)
        {
            try
            {
                _reports.Add(report);
            }
            catch (InvalidOperationException)
            {
                // Closed: nobody reads any more.
            }
        }

        public void Lose()
        {
            IsLost = true;
            _reports.CompleteAdding();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] report;
            if (!_reports.TryTake(out report, Timeout.Infinite))
            {
                throw new IOException("The device is not connected.");
            }
            int length = Math.Min(count, report.Length);
            Array.Copy(report, 0, buffer, offset, length);
            return length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (IsLost)
            {
                throw new IOException("The device is not connected.");
            }
            var report = new byte[count];
            Array.Copy(buffer, offset, report, 0, count);
            _board.Receive(report);
        }

        protected override void Dispose(bool disposing)
        {
            _reports.CompleteAdding();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
